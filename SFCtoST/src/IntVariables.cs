/*
 * An internal memory variable; it starts with Memory IO, and SetInit marks it Initial only when
 * its type is boolean.
 */
using Type;
using LanguageClass;

namespace SFCtoST
{
    class IntVariables<T> : Type.Variable
    {
        internal IntVariables(string nom, Type.TypeEnum type) : base(nom, type, IOEnum.Memory)
        {
        }

        internal void SetInit()
        {
            if (_Type == TypeEnum.TypeBool)
            {
                _IO = IOEnum.Initial;
            }
        }
    }
}
