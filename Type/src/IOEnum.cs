using System;

namespace Type
{
    /// <summary>
    /// Тип изменяемости переменной
    /// </summary>
    public enum IOEnum
    {
        /// <summary>
        /// Memory means the variable is neither an input nor an output.
        /// </summary>
        Memory,
        Input,
        Output,
        Initial,
        /// <summary>
        /// Kinds of the BESS solver's symbols, read back from its solution.
        /// </summary>
        Knows,
        Unknown,
        Bound
    }
}
