/*
 * Defines the exceptions raised while generating code from an SFC model. The forcing-order
 * exceptions all go through SFCGenException's three-argument constructor to prefix their message
 * with a localized tag.
 */
using System;
using System.Collections.Generic;
using LanguageClass;

namespace SFCtoST
{
    public class SFCGenException : Exception
    {
        public SFCGenException(String message) : base(message) { }
        /// <summary>
        /// Builds "[&lt;localized source&gt; : &lt;name&gt;] &lt;message&gt;", the same bracketed
        /// prefix GetVariable uses for duplicate step names.
        /// </summary>
        public SFCGenException(TextEnum sourceObject, string nameObject, string message) : base("[" + Language.CurrentLanguage.ToString(sourceObject) + " : " + nameObject + "] " + message) { }
    }

    public class SFCForcingOrderBracketException : SFCGenException
    {
        public SFCForcingOrderBracketException(string action) : base(TextEnum.Action, action, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrForcingOrderBracket)) { }
    }
    public class SFCForcingOrderUnknownGrafcetException : SFCGenException
    {
        /// <summary>
        /// The message is the localized unknown-name template, filled with the localized object
        /// kind and the offending name.
        /// </summary>
        public SFCForcingOrderUnknownGrafcetException(string action, string grafcet) : base(TextEnum.Action, action, Language.CurrentLanguage.ToString(TextEnum.ErrUnknown_theTypeUnknown_NameUnknown, new List<string> { Language.CurrentLanguage.ToString(TextEnum.theGrafcet), grafcet })) { }
    }
    
    public class SFCForcingOrderUnknownStepException : SFCGenException
    {
        public SFCForcingOrderUnknownStepException(string action, string steps) : base(TextEnum.Action, action, Language.CurrentLanguage.ToString(TextEnum.ErrUnknown_theTypeUnknown_NameUnknown, new List<string> { Language.CurrentLanguage.ToString(TextEnum.theStep), steps })) { }
    }
}
