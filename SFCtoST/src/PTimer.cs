/*
 * Represents a timer built from a duration and an activation condition, optionally with a second
 * duration, and renders it as Structured Text. Both constructors convert each duration to
 * milliseconds through one lazily built parser shared by all instances. A duration that does not
 * parse as a literal time keeps -1 and is treated as a variable name. ToSt emits one TON call, or
 * two TON calls combined with AND NOT when a second duration exists, and GetTimeVar lists the
 * durations needing time variables.
 */
using System.Collections.Generic;
using ParserClass;
using LanguageClass;
using Type;

namespace SFCtoST
{
    public class PTimer
    {
        /// <summary>
        /// Built on the first TimeToInt call and reused by every instance afterwards.
        /// </summary>
        private static Parser<string> parser;
        public string Name { get; set; }
        public int Numero { get; set; }
        public KeyValuePair<string, long> T1 { get; set; }
        public KeyValuePair<string, long> T2 { get; set; }
        internal Equation EqActivation { get; set; }
        public string TxtActivation { get; set; }

        internal PTimer(string t1, string activation)
        {
            Name = t1 + "/" + activation;
            T1 = new KeyValuePair<string, long>(t1, TimeToInt(t1));
            TxtActivation = activation;
            EqActivation = new Equation(activation);
            // The key "inf" with value -1 marks a single-duration timer; ToSt and GetTimeVar test
            // this key to choose the one-TON form.
            T2 = new KeyValuePair<string, long>("inf", -1);
        }
         
        internal PTimer(string t1, string activation, string t2)
        {
            Name = t1 + "/" + activation + "/" + t2;
            T1 = new KeyValuePair<string, long>(t1, TimeToInt(t1));
            TxtActivation = activation;
            EqActivation = new Equation(activation);
            T2 = new KeyValuePair<string, long>(t2, TimeToInt(t2));
        }

        /// <summary>
        /// Returns milliseconds, for example "5 s" matches seconde and becomes 5 * 1000 = 5000,
        /// while "200ms" becomes 200; any other parse result leaves -1.
        /// </summary>
        private long TimeToInt(string time)
        {
            long timeInt = -1;
            if (parser is null)
            {
                parser = new Parser<string>("variable");
                parser.AddBlank(" ");
                parser.AddVariable("seconde", "+0-9&? &s");
                parser.AddVariable("milliseconde", "+0-9&? &ms");
            }
            KeyValuePair<string, object> pair = parser.Parse(time);

            switch (pair.Key)
            {
                case "seconde":
                    time = time.Replace("s", "").Replace(" ", "");
                    timeInt = long.Parse(time) * 1000;
                    break;
                case "milliseconde":
                    time = time.Replace("ms", "").Replace(" ", "");
                    timeInt = long.Parse(time);
                    break;
            }

            return timeInt;
        }

        internal Dictionary<string, IOVariables> GetInputs()
        {
            return EqActivation.GetInputs();
        }

        internal string ToSt(Variables oVariables)
        {
            string output;

            if (T2.Key == "inf")
                output = "TON_" + Numero.ToString() + " (IN := " + EqActivation.ToSt(oVariables) + ", PT := ";
            else
                output = "TON_" + Numero.ToString() + "_1 (IN := " + EqActivation.ToSt(oVariables) + ", PT := ";
            // A negative value means T1 is a variable name, passed as PT unchanged; a literal gets
            // the t# prefix with spaces removed, so "5 s" becomes t#5s.
            if (T1.Value < 0)
                output += T1.Key;
            else
                output += "t#" + T1.Key.Replace(" ", "");
            if (T2.Key == "inf")
                output += ", Q => " + Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + Numero.ToString() + ");\r\n";
            else
            {
                // With two durations, the timer output is true once the first TON has elapsed and
                // stays true only until the second one elapses.
                output += ", Q => " + Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + Numero.ToString() + "_1);\r\n";
                output += "TON_" + Numero.ToString() + "_2 (IN := " + EqActivation.ToSt(oVariables) + ", PT := ";
                if (T2.Value < 0)
                    output += T2.Key;
                else
                    output += "t#" + T2.Key.Replace(" ", "");
                output += ", Q => " + Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + Numero.ToString() + "_2);\r\n";
                output += Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + Numero.ToString() + " := ";
                output += Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + Numero.ToString() + "_1 AND NOT ";
                output += Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + Numero.ToString() + "_2;\r\n";
            }

            return output;
        }

        internal Dictionary<string, IntVariables<uint>> GetTimeVar()
        {
            Dictionary<string, IntVariables<uint>> result = new Dictionary<string, IntVariables<uint>>();
            if (T1.Value < 0)
                result.Add(T1.Key, new IntVariables<uint>(T1.Key, TypeEnum.TypeTime));
            // The "inf" check keeps the placeholder of a single-duration timer out of the result,
            // since its value is also -1.
            if (T2.Key != "inf" && T2.Value < 0)
                result.Add(T2.Key, new IntVariables<uint>(T2.Key, TypeEnum.TypeTime));

            return result;
        }
    }
}
