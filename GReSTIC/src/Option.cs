/*
 * Holds the program's language choice and a small set of user options with defaults. The
 * constructor sets Language.CurrentLanguage from the Windows culture when none is set yet, then
 * fills Configuration. Callers can compare proposed values with ShowUpdate and apply them with
 * Update, both limited to keys already present.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using LanguageClass;

namespace GReSTIC
{

    public class Option
    {
        public static readonly string Version = "V2.4.5";
        public static readonly bool Debug = true;

        /// <summary>
        /// Keys of Configuration; the defaults store a bool for SplitGrafcet and EdgeFunctions and
        /// a string-to-string map for CharacterReplacement.
        /// </summary>
        public enum OptionList
        {
            SplitGrafcet,
            CharacterReplacement,
            EdgeFunctions
        }

        public Dictionary<OptionList, object> Configuration { get; }


        public Option()
        {
            // A language already chosen is kept, so another Option does not reset it; only a FRA
            // culture gives French, every other culture English.
            if (Language.CurrentLanguage == null)
                switch (CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName)
                {
                    case "ENG":
                        Language.CurrentLanguage = new English();
                        break;
                    case "FRA":
                        Language.CurrentLanguage = new French();
                        break;
                    default:
                        Language.CurrentLanguage = new English();
                        break;
                }

            // Most symbols become X, - becomes M, + becomes P, parentheses vanish, accented
            // letters lose their accent and a space becomes an underscore. No replacement value is
            // itself a key, so the order the pairs are applied in does not matter; Valve-1 (open)
            // becomes ValveM1_open.
            Configuration = new Dictionary<OptionList, object>
        {
            { OptionList.SplitGrafcet, false },
            {OptionList.CharacterReplacement, new Dictionary<string,string>
                    {
                        { "&", "X" },
                        { "\"","X"},
                        { "'","X"},
                        { "(","" },
                        { "-", "M"},
                        { ")","" },
                        { "=","X"},
                        { "^","X"},
                        { "*","X"},
                        { "<","X"},
                        { ">","X"},
                        { ",","X"},
                        { ";", "X"},
                        { ":","X"},
                        { "+","P"},
                        { "%","X"},
                        { ".","X"},
                        { "/","X"},
                        { "#","X"},
                        { "{","X"},
                        { "[","X"},
                        { "\\","X"},
                        { "]","X"},
                        { "}","X"},
                        { "$","X"},
                        { "!","X"},
                        { "°","X"},
                        { "¨","X"},
                        { "£","X"},
                        { "µ","X"},
                        { "?","X"},
                        { "§","X"},
                        { "~","X"},
                        { "|","X"},
                        { "`","X"},
                        { "@","X"},
                        { "¤","X"},
                        { "à","a"},
                        { "â","a"},
                        { "ä","a"},
                        { "é","e"},
                        { "è","e"},
                        { "ê","e"},
                        { "ë","e"},
                        { "ç","c"},
                        { "î","i"},
                        { "ï","i"},
                        { "ô","o"},
                        { "ö","o"},
                        { "ù","u"},
                        { "û","u"},
                        { "ü","u"},
                        { " ","_"}
                    }
            },
            { OptionList.EdgeFunctions,true},
        };

        }
        /// <summary>
        /// Hands out the live dictionary, so changes made through it act on this Option directly.
        /// </summary>
        internal Dictionary<OptionList, object> GetConfiguration()
        {
            return Configuration;
        }
        /// <summary>
        /// Keys outside the defaults are ignored, so the option set never grows.
        /// </summary>
        internal void Update(Dictionary<OptionList, object> dct)
        {
            foreach (KeyValuePair<OptionList, object> kp in dct)
                if (Configuration.ContainsKey(kp.Key))
                    Configuration[kp.Key] = kp.Value;
        }
        /// <summary>
        /// Changes nothing, so call it before Update to see what will change. Dictionary compares
        /// by reference, so any other CharacterReplacement instance counts as changed even with
        /// equal content.
        /// </summary>
        internal HashSet<OptionList> ShowUpdate(Dictionary<OptionList, object> dct)
        {
            var hs = new HashSet<OptionList>();
            foreach (KeyValuePair<OptionList, object> kp in dct)
                if (Configuration.ContainsKey(kp.Key) && !Configuration[kp.Key].Equals(kp.Value))
                    hs.Add(kp.Key);
            return hs;
        }
    }
}
