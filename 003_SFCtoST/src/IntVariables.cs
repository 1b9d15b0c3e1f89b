using LanguageClass;

namespace SFCtoST
{
    class IntVariables<T> : Type.Variable
    {
        internal IntVariables(string nom, Type.TypeEnum type) : base(nom, type, Type.IOEnum.NONE)
        {
        }

        /// <summary>
        /// Only boolean variables are marked as initialisation; other types are left unchanged.
        /// </summary>
        internal void SetInit()
        {
            if (_Type == Type.TypeEnum.BOOL)
            {
                _IO = Type.IOEnum._INIT;
            }
        }
    }
}
