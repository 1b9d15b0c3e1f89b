/*
 * Exceptions for errors found in equations, each holding a localized message prefixed with the
 * offending equation text.
 */
using System;
using System.Collections.Generic;
using LanguageClass;

namespace PlcSimulator
{
    public class SimErrorEquationException : Exception
    {
        public string Message;

        public SimErrorEquationException(string equation, string message) : base()
        {
            // E.g. equation "x := y" gives "[" + the localized Equation label + " : x := y ] "
            // followed by the message.
            Message = "[" + Language.CurrentLanguage.ToString(TextEnum.Equation) + " : " + equation + " ] " + message;
        }

        public SimErrorEquationException(string message) : base()
        { Message = message; }

        /// <summary>
        /// Leaves Message at null, as SimNullEquationException does.
        /// </summary>
        public SimErrorEquationException() : base()
        { }
    }

    public class SimNullEquationException : SimErrorEquationException
    {
        public SimNullEquationException() : base()
        { }
    }

    class SimUnknownVariableException : SimErrorEquationException
    {
        /// <summary>
        /// Fills the two-argument unknown-item template with the localized word for a variable and
        /// the variable's name; SimUnknownOutputException does the same for an output.
        /// </summary>
        public SimUnknownVariableException(string equation, string variable)
            : base(equation.ToString(), Language.CurrentLanguage.ToString(TextEnum.ErrUnknown_theTypeUnknown_NameUnknown, new List<string>() { Language.CurrentLanguage.ToString(TextEnum.theVariable), variable }))
        { }
    }

    class SimUnknownOutputException : SimErrorEquationException
    {
        public SimUnknownOutputException(string equation, string output)
            : base(equation.ToString(), Language.CurrentLanguage.ToString(TextEnum.ErrUnknown_theTypeUnknown_NameUnknown, new List<string>() { Language.CurrentLanguage.ToString(TextEnum.theOutput), output }))
        { }
    }

    class SimIOException : SimErrorEquationException
    {
        /// <summary>
        /// Fills the IO template with the variable's name and the localized text for io.
        /// </summary>
        public SimIOException(string equation, Variable variable, TextEnum io)
            : base(equation.ToString(), Language.CurrentLanguage.ToString(TextEnum.SimErrIO_VarName_aIO, new List<string>() { variable.Name, Language.CurrentLanguage.ToString(io) }))
        { }
    }
}
