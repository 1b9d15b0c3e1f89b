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
        Initial
    }
}
