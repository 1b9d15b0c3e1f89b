/*
 * Holds one value of a TypeEnum kind in the CLR type that kind maps to, and converts all input
 * through GetValue. GetValue accepts the native type, convertible objects, and strings in decimal,
 * 0b binary, 0x hex or t# time form. ValueWithProperties also records whether the text was written
 * in binary or hex, and StringValue prints the value back in that form, so a value set from '0x1F'
 * reads back as '0X1F'. Assigning through Value keeps whatever form was recorded last, and input
 * that fails conversion is dropped so the previous value stays.
 */
using System;

namespace Type
{
    public class NumberFormat
    {
        /// <summary>
        /// Display form for int, short and double values; set by ValueWithProperties and read by
        /// StringValue.
        /// </summary>
        private enum ViewFormat
        {
            Default, Bit, Hexa
        }

        /// <summary>
        /// Fixed at construction; it selects the conversion in GetValue, the default in InitValue
        /// and the branch taken in StringValue.
        /// </summary>
        private readonly TypeEnum _Type;
        private ViewFormat _Format;
        /// <summary>
        /// Boxed bool, int, short, double, or ushort milliseconds for TypeTime; for any other
        /// TypeEnum it stays null, because GetValue and InitValue return null for those.
        /// </summary>
        private object _Value;
        public object Value
        {
            get { return _Value; }
            set
            {
                // A null result means conversion failed or the type has no case in GetValue; the
                // old value is kept, so assigning 'abc' to a TypeInt leaves it unchanged and
                // raises no error.
                object a = GetValue(value, _Type);
                if (a != null) _Value = a;
            }
        }
        public string StringValue
        {
            get
            {
                switch (_Type)
                {
                    case TypeEnum.TypeBool:
                        return _Value.ToString();
                    case TypeEnum.TypeShort:
                    case TypeEnum.TypeInt:
                    case TypeEnum.TypeDouble:
                        // Bit and Hexa forms go through a truncated long for doubles, so 2.7 shown
                        // in Hexa form prints as '0X2'.
                        switch (_Format)
                        {
                            case ViewFormat.Default:
                                return _Value.ToString();
                            case ViewFormat.Bit:
                                return BitToString();
                            case ViewFormat.Hexa:
                                return HexaToString();
                        }
                        break;
                    // Time values are milliseconds: 5000 ends in '000' and prints as 't#5s', 1500
                    // prints as 't#1500ms', and 0 prints as 't#0ms' because '0' does not end in
                    // '000'.
                    case TypeEnum.TypeTime:
                        string time = _Value.ToString();
                        if (time.EndsWith("000")) return "t#" + time.Substring(0, time.Length - 3) + "s";
                        return "t#" + time + "ms";
                }
                return _Value.ToString();
            }
        }

        public NumberFormat(TypeEnum type)
        {
            _Type = type;
            // For types GetValue does not handle, the setter drops the null default, so _Value
            // stays null.
            Value = InitValue(type);
        }
        public NumberFormat(object value, TypeEnum type)
        {
            _Type = type;
            ValueWithProperties(value);
            // If value was null or could not be converted, _Value is still null here, so the
            // type's default is stored instead; '0xZZ' for TypeInt ends up as 0.
            if (Value == null) Value = InitValue(type);
        }

        public void ValueWithProperties(object value)
        {
            // The form is reset before each assignment, so a plain decimal string, or text that
            // fails to convert such as 'abc', switches the display back to Default; only a
            // prefixed string whose digits all parse sets Bit or Hexa.
            _Format = ViewFormat.Default;
            switch (_Type)
            {
                case TypeEnum.TypeInt:
                case TypeEnum.TypeShort:
                case TypeEnum.TypeDouble:
                    if (value != null && value.GetType().Equals(typeof(string)))
                    {
                        if (((string)value).StartsWith("0b") || ((string)value).StartsWith("0B"))
                        {
                            if (BitProcess((string)value) >= 0) _Format = ViewFormat.Bit;
                        }
                        else if (((string)value).StartsWith("0x") || ((string)value).StartsWith("0X"))
                        {
                            if (HexaProcess((string)value) >= 0) _Format = ViewFormat.Hexa;
                        }
                    }
                    break;
            }
            Value = value;
        }
        
        /// <summary>
        /// Runs the same conversion as the Value setter without storing anything, so it tells
        /// whether an assignment would take effect.
        /// </summary>
        public static bool CheckValue(object value, TypeEnum type)
        {
            if (GetValue(value, type) != null) return true;
            return false;
        }
        /// <summary>
        /// Returns the value boxed as the CLR type for type, or null when value is null, the type
        /// has no case here, or any conversion throws; the catch turns every exception into null.
        /// </summary>
        public static object GetValue(object value, TypeEnum type)
        {
            try
            {
                if(value != null)
                switch (type)
                {
                    case TypeEnum.TypeBool:
                        if (value.GetType().Equals(typeof(bool))) return value;
                        else if (value.GetType().Equals(typeof(string)))
                        {
                            // Strings '0' and '1' map directly; anything else goes to
                            // Convert.ToBoolean, which accepts 'True' or 'false' in any letter
                            // case and throws on other text.
                            if (((string)value).Equals("0")) return false;
                            else if (((string)value).Equals("1")) return true;
                            else return Convert.ToBoolean(value);
                        }
                        else
                        {
                            // Other objects go through Convert.ToInt32 first, so 0 and 1 map
                            // directly, another number such as 2 becomes true, and an object with
                            // no integer conversion throws and yields null.
                            int i = Convert.ToInt32(value);
                            if (i == 0) return false;
                            else if (i == 1) return true;
                            else return Convert.ToBoolean(value);
                        }
                    case TypeEnum.TypeInt:
                        if (value.GetType().Equals(typeof(int))) return value;
                        else if (value.GetType().Equals(typeof(string)))
                        {
                            // A prefix with valid digits returns the parsed number; with a bad
                            // digit such as '0xZZ' the helper returns -1, the string falls through
                            // to Convert.ToInt32, which throws, and the result is null. The short
                            // and double cases below follow the same pattern.
                            if (((string)value).StartsWith("0b") || ((string)value).StartsWith("0B"))
                            {
                                long i = BitProcess((string)value);
                                if (i >= 0) return (int)i;
                            }
                            else if (((string)value).StartsWith("0x") || ((string)value).StartsWith("0X"))
                            {
                                long i = HexaProcess((string)value);
                                if (i >= 0) return (int)i;
                            }
                        }
                        return Convert.ToInt32(value);
                    case TypeEnum.TypeShort:
                        if (value.GetType().Equals(typeof(short))) return value;
                        else if (value.GetType().Equals(typeof(string)))
                        {
                            if (((string)value).StartsWith("0b") || ((string)value).StartsWith("0B"))
                            {
                                long i = BitProcess((string)value);
                                if (i >= 0) return (short)i;
                            }
                            else if (((string)value).StartsWith("0x") || ((string)value).StartsWith("0X"))
                            {
                                long i = HexaProcess((string)value);
                                if (i >= 0) return (short)i;
                            }
                        }
                        return Convert.ToInt16(value);
                    case TypeEnum.TypeDouble:
                        if (value.GetType().Equals(typeof(double))) return value;
                        else if (value.GetType().Equals(typeof(string)))
                        {
                            if (((string)value).StartsWith("0b") || ((string)value).StartsWith("0B"))
                            {
                                long i = BitProcess((string)value);
                                if (i >= 0) return (double)i;
                            }
                            else if (((string)value).StartsWith("0x") || ((string)value).StartsWith("0X"))
                            {
                                long i = HexaProcess((string)value);
                                if (i >= 0) return (double)i;
                            }
                        }
                        return Convert.ToDouble(value);
                    case TypeEnum.TypeTime:
                        // Strings in t# form are parsed to milliseconds; other input, such as the
                        // string '250' or the int 250, goes to Convert.ToUInt16 and is read as 250
                        // milliseconds, while negative values or values above 65535 throw and
                        // yield null.
                        if (value.GetType().Equals(typeof(string)))
                        {
                            int i = TimeProcess((string)value);
                            if (i >= 0) return (ushort)i;
                        }
                        return Convert.ToUInt16(value);
                }
            }
            catch { return null; }
            return null;
        }
        /// <summary>
        /// Zero or false in the same CLR type GetValue produces for each handled type, so a default
        /// reads back like a converted value.
        /// </summary>
        public static object InitValue(TypeEnum type)
        {
            switch (type)
            {
                case TypeEnum.TypeBool:
                    return false ;
                case TypeEnum.TypeInt:
                    return 0;
                case TypeEnum.TypeShort:
                    return (short)0;
                case TypeEnum.TypeDouble:
                    return 0.0;
                case TypeEnum.TypeTime:
                    return (ushort)0;
                default:
                    return null;
            }
        }

        private string BitToString()
        {
            // Builds the binary form from the hex form, four bits per hex digit after the '0X'
            // prefix, so output pads to whole digits: 5 gives '0X5' and then '0b0101', and an int
            // -1 gives 32 ones.
            string value = HexaToString();
            string result = "";
            for (int i = 2; i < value.Length; i++)
            {
                switch (value[i])
                {
                    case '0': result += "0000"; break;
                    case '1': result += "0001"; break;
                    case '2': result += "0010"; break;
                    case '3': result += "0011"; break;
                    case '4': result += "0100"; break;
                    case '5': result += "0101"; break;
                    case '6': result += "0110"; break;
                    case '7': result += "0111"; break;
                    case '8': result += "1000"; break;
                    case '9': result += "1001"; break;
                    case 'A': result += "1010"; break;
                    case 'B': result += "1011"; break;
                    case 'C': result += "1100"; break;
                    case 'D': result += "1101"; break;
                    case 'E': result += "1110"; break;
                    case 'F': result += "1111"; break;
                }
            }
            return "0b" + result;
        }
        private string HexaToString()
        {
            // The 'X' format gives upper-case digits and, for negative ints and shorts, their
            // two's complement: -1 prints as '0XFFFFFFFF' for int and '0XFFFF' for short; doubles
            // are truncated toward zero to a long first.
            switch (_Type)
            {
                case TypeEnum.TypeInt:
                    return "0X" + ((int)_Value).ToString("X");
                case TypeEnum.TypeShort:
                    return "0X" + ((short)_Value).ToString("X");
                case TypeEnum.TypeDouble:
                    return "0X" + ((long)(double)_Value).ToString("X");
            }
            return null;
        }

        /// <summary>
        /// Returns the value of a '0b' string, or -1 when the prefix is missing or any character
        /// after it is not 0 or 1; '0b' alone gives 0.
        /// </summary>
        private static long BitProcess(string value)
        {
            try
            {
                if (value.StartsWith("0b") || value.StartsWith("0B"))
                {
                    long result = 0;
                    for (int i = 2; i < value.Length; i++)
                    {
                        // Doubles the total before each digit after the first: '0b101' gives 1,
                        // then 2, then 4 + 1 = 5.
                        if (i != 2) result *= 2;
                        switch (value[i])
                        {
                            case '0': break;
                            case '1':  result += 1; break; 
                            default: throw new FormatException();
                        }
                    }
                    return result;
                }
            }
            catch { }
            return -1;
        }
        /// <summary>
        /// Returns the value of a '0x' string, or -1 when the prefix is missing or any character
        /// after it is not a hex digit; '0x' alone gives 0.
        /// </summary>
        private static long HexaProcess(string value)
        {
            try {
                if (value.StartsWith("0x") || value.StartsWith("0X")) {
                    long result = 0;
                    for (short i = 2; i < value.Length; i++) {
                        if (i != 2) result *= 16;
                        // Upper-casing lets 'a' to 'f' match the letter cases, while digits are
                        // read from the original character: '0x1f' gives 1, then 16 + 15 = 31.
                        switch (value.ToUpper()[i]) {
                            case '0': result += long.Parse(value[i].ToString()); break;
                            case '1': result += long.Parse(value[i].ToString()); break;
                            case '2': result += long.Parse(value[i].ToString()); break;
                            case '3': result += long.Parse(value[i].ToString()); break;
                            case '4': result += long.Parse(value[i].ToString()); break;
                            case '5': result += long.Parse(value[i].ToString()); break;
                            case '6': result += long.Parse(value[i].ToString()); break;
                            case '7': result += long.Parse(value[i].ToString()); break;
                            case '8': result += long.Parse(value[i].ToString()); break;
                            case '9': result += long.Parse(value[i].ToString()); break;
                            case 'A': result += 10; break;
                            case 'B': result += 11; break;
                            case 'C': result += 12; break;
                            case 'D': result += 13; break;
                            case 'E': result += 14; break;
                            case 'F': result += 15; break;
                            default: throw new FormatException();
                        }
                    }
                    return result;
                }
            }
            catch { }
            return -1;
        }
        /// <summary>
        /// Returns milliseconds for 't#&lt;n&gt;ms' or 't#&lt;n&gt;s', or -1 for other text or a
        /// result outside the ushort range.
        /// </summary>
        private static int TimeProcess(string value)
        {
            try {
                // The 'ms' test comes first because 'ms' also ends in 's'; in the seconds branch
                // 't#250ms' would leave '250m', which fails to parse.
                if (value.StartsWith("t#") && value.EndsWith("ms"))
                {
                    value = value.Substring(2, value.Length - 4);
                    return Convert.ToInt32(ushort.Parse(value));
                }else if (value.StartsWith("t#") && value.EndsWith("s"))
                {
                    value = value.Substring(2, value.Length - 3);
                    // Seconds are multiplied by 1000 in int arithmetic and then checked by
                    // Convert.ToUInt16, so 't#65s' gives 65000, while 't#66s' gives 66000, throws
                    // and returns -1.
                    return Convert.ToInt32(Convert.ToUInt16(ushort.Parse(value) * 1000));
                }
            }
            catch { }
            return -1;
        }

    }
}
