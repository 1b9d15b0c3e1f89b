namespace PlcSimulator {
  /// <summary>
  /// Parser exception érvénytelen bemenet(formátum) esetén
  /// </summary>
  internal class SimFormatException : SimErrorEquationException {

    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="equation">Egyenlet szövege string</param>
    /// <param name="message">Üzenet szövege string</param>
    public SimFormatException(string equation, string message) :
      base(equation, message) { }
  }
}
