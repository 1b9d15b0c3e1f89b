namespace PlcSimulator {
  /// <summary>
  /// Parser exception egyenlet típus hiba esetén
  /// </summary>
  internal class SimTypeException : SimErrorEquationException {

    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="equation">Egyenlet szövege string</param>
    /// <param name="message">Üzenet szövege string</param>
    public SimTypeException(string equation, string message) :
      base(equation, message) { }
  }
}
