/*
 * Describes a named program variable: its TypeEnum, its IOEnum kind, an IO port that defaults to
 * -1, and a value kept in a NumberFormat built for that type. Value writes are converted and
 * ignored while Forcing is set; StringValue writes also record a binary or hex display form and do
 * not check Forcing. Every constructor stores its value through the Value setter.
 */
using System;

namespace Type
{
    public class Variable
    {
        #region variableProprities
        protected string _Name;
        /// <summary>
        /// Имя переменной
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set
            {
                // AlternativeName follows renames only while it still equals Name: with both 'a',
                // setting Name to 'b' changes both, but once AlternativeName is set to something
                // else, renames leave it alone.
                if (_Name == _AlternativeName) _AlternativeName = value;
                _Name = value;
            }
        }

        protected string _AlternativeName;
        /// <summary>
        /// Имя переменной из которого Name имело начальное значение
        /// </summary>
        public string AlternativeName
        {
            get { return _AlternativeName; }
            set
            {
                _AlternativeName = value;
            }
        }

        /// <summary>
        /// No setter: the type is fixed at construction, and the NumberFormat built from it keeps
        /// that type too.
        /// </summary>
        protected TypeEnum _Type;
        /// <summary>
        /// Тип переменной
        /// </summary>
        public TypeEnum Type
        {
            get { return _Type; }
        }

        protected IOEnum _IO;
        /// <summary>
        /// Манявость переменной
        /// </summary>
        public IOEnum IO
        {
            get {  return _IO; }
            set {  _IO = value; }
        }

        protected int _IOPort;
        /// <summary>
        /// Порт переменной, либо -1
        /// </summary>
        public int IOPort
        {
            get {  return _IOPort;  }
            set {  _IOPort = value; }
        }

        protected NumberFormat _Value;
        /// <summary>
        /// Значение переменной
        /// </summary>
        public object Value
        {
            get { if (_Value == null) return null; return _Value.Value; }
            set
            {
                // The first write creates the NumberFormat even while Forcing is set, and a null
                // or unconvertible value then becomes the type's default; later writes are dropped
                // while Forcing is true, and also, through NumberFormat, when conversion fails.
                if (_Value == null) _Value = new NumberFormat(value, _Type);
                else
                {
                    if (!Forcing) _Value.Value = value;
                }
            }
        }
        public string StringValue
        {
            get { if (_Value == null) return null; return _Value.StringValue; }
            set {
                // Unlike Value, this path does not check Forcing, and it resets the display form,
                // so '0x1F' on an int is shown as '0X1F' until a plain string is written.
                if (_Value == null) _Value = new NumberFormat(value, _Type);
                else _Value.ValueWithProperties(value);
            }
        }

        protected bool _Forcing;
        /// <summary>
        /// Флаг управления принудительным выставлением значения
        /// </summary>
        public bool Forcing
        {
            get { return _Forcing; }
            set { _Forcing = value; }
        }
        #endregion

        public Variable(string _Name, TypeEnum _Type, IOEnum _IO)
        {
            this._Name = _Name;
            this._AlternativeName = _Name;
            this._Type = _Type;
            this._IO = _IO;
            this._IOPort = -1;
            // Passing null through the setter creates the NumberFormat with the type's default,
            // such as 0 for TypeInt or false for TypeBool.
            Value = null;
        }
        public Variable(string _Name, TypeEnum _Type, IOEnum _IO, object _Value)
        {
            this._Name = _Name;
            this._AlternativeName = _Name;
            this._Type = _Type;
            this._IO = _IO;
            this._IOPort = -1;
            Value = _Value;
        }
        public Variable(string _Name, TypeEnum _Type, IOEnum _IO, int _IOPort)
        {
            this._Name = _Name;
            this._AlternativeName = _Name;
            this._Type = _Type;
            this._IO = _IO;
            this._IOPort = _IOPort;
            Value = null;
        }
        public Variable(string _Name, TypeEnum _Type, IOEnum _IO, int _IOPort, object _Value)
        {
            this._Name = _Name;
            this._AlternativeName = _Name;
            this._Type = _Type;
            this._IO = _IO;
            this._IOPort = _IOPort;
            Value = _Value;
        }
    }
}
