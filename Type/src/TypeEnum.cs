using System;

namespace Type
{
    /// <summary>
    /// Перечисление типов переменных
    /// </summary>
    public enum TypeEnum
    {
        /// <summary>
        /// Every member must keep its entry in TypeEnumProcessing.toString.
        /// </summary>
        TypeBool, TypeByte, TypeShort, TypeInt, TypeLong, TypeFloat, TypeDouble, TypeDecimal, TypeTime, TypeNull
    }
}
