/*
 * An input or output variable. It re-declares IO and Type over the base members, and setting Type
 * also replaces the stored value with a NumberFormat for that type.
 */
using System;
using System.Windows.Forms;
using Type;
using LanguageClass;

namespace SFCtoST
{
    class IOVariables : Type.Variable
    {
        /// <summary>
        /// Declared with new, so code that holds the base Variable type uses the base members, not
        /// these.
        /// </summary>
        public new IOEnum IO
        {
            get { return _IO; }
            set { _IO = value; }
        }
        public new TypeEnum Type
        {
            get { return _Type; }
            set
            {
                _Type = value;
                _Value = new NumberFormat(value);
            }
        }

        public IOVariables(string _name, TypeEnum _type, IOEnum _IO)
            : base(_name, _type, _IO)
        {
        }
    }
}
