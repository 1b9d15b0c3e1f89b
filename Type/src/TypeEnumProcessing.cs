/*
 * Turns a TypeEnum member into its name as text by looking it up in a table whose entries come
 * from LanguageClass.Language.CurrentLanguage, keyed by the matching LanguageClass.TextEnum
 * member.
 */
using System;
using System.Collections.Generic;

namespace Type
{
    public static class TypeEnumProcessing
    {
        /// <summary>
        /// Получение текста ключа перечисления TypeEnum
        /// </summary>
        /// <param name="type">Ключ перечисления TypeEnum</param>
        /// <returns>Текст ключа переменной</returns>
        public static string toString(TypeEnum type)
        {
            // The table is built anew on each call, so every call reads from the CurrentLanguage
            // in place at that moment; all ten TypeEnum members have an entry.
            Dictionary<TypeEnum, string> pairs = new Dictionary<TypeEnum, string>
            {
                { TypeEnum.TypeBool, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeBool) },
                { TypeEnum.TypeByte, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeByte) },
                { TypeEnum.TypeShort, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeShort) },
                { TypeEnum.TypeInt, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeInt) },
                { TypeEnum.TypeLong, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeLong) },
                { TypeEnum.TypeFloat, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeFloat) },
                { TypeEnum.TypeDouble, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeDouble) },
                { TypeEnum.TypeDecimal, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeDecimal) },
                { TypeEnum.TypeTime, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeTime) },
                { TypeEnum.TypeNull, LanguageClass.Language.CurrentLanguage.ToString(LanguageClass.TextEnum.TypeNull) }
            };
            // Indexing throws KeyNotFoundException for a value outside the table, such as an
            // integer cast to TypeEnum that names no member.
            return pairs[type];
        }
    }
}
