using System;
using System.Collections.Generic;
using System.Linq;
using LanguageClass;
using ParserClass;
using Type;

namespace SFCtoST
{
    /// <summary>
    /// Equation that parses its text with the separators below and renders it as Structured Text,
    /// resolving names through a Variables table.
    /// </summary>
    internal class Equation : Type.Equation
    {

        private static int ReCount;
        private static int FeCount;
        private static bool EdgeFunction;

        public Equation(string equation)
            : base(equation)
        {

        }

        protected override KeyValuePair<OperatorEnum, Object> Parse(string expression)
        {
            // Unmatched text falls back to OperatorEnum.Variable, so any token that is not an
            // operator, framing, function or literal is treated as a variable name.
            Parser1<OperatorEnum> Message = new Parser1<OperatorEnum>(OperatorEnum.Variable);

            // Word operators carry surrounding spaces so they only match as separate words, never
            // inside a name such as "band".
            Message.AddSeparator(OperatorEnum.ExclusiveNoOr, " xnor ");
            Message.AddSeparator(OperatorEnum.ExclusiveNoOr, " Xnor ");
            Message.AddSeparator(OperatorEnum.ExclusiveNoOr, " XNOR ");
            Message.AddSeparator(OperatorEnum.ExclusiveOr, " xor ");
            Message.AddSeparator(OperatorEnum.ExclusiveOr, " Xor ");
            Message.AddSeparator(OperatorEnum.ExclusiveOr, " XOR ");
            Message.AddSeparator(OperatorEnum.NoAnd, " nand ");
            Message.AddSeparator(OperatorEnum.NoAnd, " Nand ");
            Message.AddSeparator(OperatorEnum.NoAnd, " NAND ");
            // A dot is read as AND, so "a.b" renders as "a AND b".
            Message.AddSeparator(OperatorEnum.And, ".");
            Message.AddSeparator(OperatorEnum.And, "&&");
            Message.AddSeparator(OperatorEnum.And, " and ");
            Message.AddSeparator(OperatorEnum.And, " And ");
            Message.AddSeparator(OperatorEnum.And, " AND ");
            // The French keywords "et", "ou" and "non" are accepted alongside the English ones.
            Message.AddSeparator(OperatorEnum.And, " et ");
            Message.AddSeparator(OperatorEnum.And, " Et ");
            Message.AddSeparator(OperatorEnum.And, " ET ");
            Message.AddSeparator(OperatorEnum.Mul, "*");
            Message.AddSeparator(OperatorEnum.Div, "/");
            Message.AddSeparator(OperatorEnum.NoOr, " nor ");
            Message.AddSeparator(OperatorEnum.NoOr, " Nor ");
            Message.AddSeparator(OperatorEnum.NoOr, " NOR ");
            Message.AddSeparator(OperatorEnum.Or, "||");
            Message.AddSeparator(OperatorEnum.Or, " or ");
            Message.AddSeparator(OperatorEnum.Or, " Or ");
            Message.AddSeparator(OperatorEnum.Or, " OR ");
            Message.AddSeparator(OperatorEnum.Or, " ou ");
            Message.AddSeparator(OperatorEnum.Or, " Ou ");
            Message.AddSeparator(OperatorEnum.Or, " OU ");
            Message.AddSeparator(OperatorEnum.Add, "+");
            Message.AddSeparator(OperatorEnum.Sous, "-");
            Message.AddSeparator(OperatorEnum.Less, "<");
            Message.AddSeparator(OperatorEnum.Greater, ">");
            Message.AddSeparator(OperatorEnum.Different, "!=");
            Message.AddSeparator(OperatorEnum.Different, "<>");
            Message.AddSeparator(OperatorEnum.Equal, "==");
            Message.AddSeparator(OperatorEnum.Equal, "=");
            Message.AddSeparator(OperatorEnum.Affect, ":=");
            Message.AddSeparator(OperatorEnum.Inf, "<=");
            Message.AddSeparator(OperatorEnum.Sup, ">=");

            Message.AddFraming(OperatorEnum.Parenthesis, "(", ")");
            Message.AddFraming(OperatorEnum.Crochet, "[", "]");
            Message.AddFraming(OperatorEnum.Cplt, "<cpl>", "</cpl>");

            // Rising and falling edges arrive as the tags "<re />" and "<fe />" and are rendered
            // as RE and FE.
            Message.AddFunction(OperatorEnum.Re, "<re />");
            Message.AddFunction(OperatorEnum.Fe, "<fe />");

            Message.AddFunction(OperatorEnum.Cplt, "not ");
            Message.AddFunction(OperatorEnum.Cplt, "Not ");
            Message.AddFunction(OperatorEnum.Cplt, "NOT ");
            Message.AddFunction(OperatorEnum.Cplt, "non ");
            Message.AddFunction(OperatorEnum.Cplt, "Non ");
            Message.AddFunction(OperatorEnum.Cplt, "NON ");
            Message.AddBlank(" ");

            Message.AddVariable(OperatorEnum.Boolean, "TRUE");
            Message.AddVariable(OperatorEnum.Boolean, "FALSE");
            Message.AddVariable(OperatorEnum.Boolean, "True");
            Message.AddVariable(OperatorEnum.Boolean, "False");
            Message.AddVariable(OperatorEnum.Boolean, "true");
            Message.AddVariable(OperatorEnum.Boolean, "false");
            Message.AddVariable(OperatorEnum.Boolean, "[0&1]");
            Message.AddVariable(OperatorEnum.Real, "+[0-9]");
            Message.AddVariable(OperatorEnum.Hours, "+[0-9]&,&+[0-9]");
            // A timer is a name, a slash and an X followed by a name, with an optional third
            // slash-separated part; spaces around the slashes are allowed and are removed before
            // the timer is looked up.
            Message.AddVariable(OperatorEnum.Timer, "+[a-z&A-Z&0-9]&? &/&? &X&+[a-z&A-Z&0-9]");
            Message.AddVariable(OperatorEnum.Timer, "+[a-z&A-Z&0-9]&? &/&? &X&+[a-z&A-Z&0-9]&? &/&? &+[a-z&A-Z&0-9]");

            return Message.Parse(expression);
        }

        internal string ToSt(Variables oVariables)
        {
            // The whole equation starts in a Boolean context; an assignment then replaces the type
            // with the type of its right-hand side.
            return EquationToString(_equationExp, TypeEnum.Boolean, oVariables);
        }

        /// <summary>
        /// Recursively renders a parse node; the type decides how overloaded operators are written
        /// and which operators are rejected.
        /// </summary>
        private string EquationToString(KeyValuePair<OperatorEnum, Object> equation, TypeEnum type, Variables oVariables)
        {
            switch (equation.Key)
            {
                case OperatorEnum.Affect:
                    // An assignment and each comparison must have exactly two operands, otherwise
                    // a format error is raised.
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Affect = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Result = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    // The type comes from the right-hand side and is applied to both sides, so an
                    // integer result also renders the target in integer context.
                    type = GetOutputType(Result);
                    return EquationToString(Affect, type, oVariables) + " := " + EquationToString(Result, type, oVariables);

                case OperatorEnum.Equal:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Equal1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Equal2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Equal1, type, oVariables) + " = " + EquationToString(Equal2, type, oVariables);

                case OperatorEnum.Different:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Different1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Different2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Different1, type, oVariables) + " <> " + EquationToString(Different2, type, oVariables);

                case OperatorEnum.Less:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Less1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Less2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Less1, type, oVariables) + " < " + EquationToString(Less2, type, oVariables);

                case OperatorEnum.Greater:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Greater1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Greater2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Greater1, type, oVariables) + " > " + EquationToString(Greater2, type, oVariables);

                case OperatorEnum.Inf:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Inf1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Inf2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Inf1, type, oVariables) + " <= " + EquationToString(Inf2, type, oVariables);

                case OperatorEnum.Sup:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Sup1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Sup2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Sup1, type, oVariables) + " >= " + EquationToString(Sup2, type, oVariables);

                case OperatorEnum.Add:
                    // In a Boolean context "+" means OR, so "a + b" renders as "a OR b"; otherwise
                    // it stays an arithmetic addition.
                    if (type == TypeEnum.Boolean) { return OperatorToString(" OR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables); }
                    else { return OperatorToString(" + ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables); }

                case OperatorEnum.Sous:
                    if (type == TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.BooleanLower, TextEnum.Subtract); }
                    return OperatorToString(" - ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.Or:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.Or); }
                    return OperatorToString(" OR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.NoOr:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.NoOr); }
                    // NOR is written with NOT on each following operand, so "a nor b" renders as
                    // "a OR NOT b".
                    return OperatorToString(" OR NOT ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.Mul:
                    if (type == TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.BooleanLower, TextEnum.Multiply); }
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count < 2) { throw new SFCFormatException(_expression); }
                    List<KeyValuePair<OperatorEnum, Object>> outMul = new List<KeyValuePair<OperatorEnum, Object>>((List<KeyValuePair<OperatorEnum, Object>>)equation.Value);
                    string Mul = "";
                    // Renders all operands into one call: "a * b * c" becomes "MUL(a, b, c)".
                    while (outMul.Count > 0)
                    {
                        KeyValuePair<OperatorEnum, Object> m = outMul.ElementAt(0);
                        outMul.RemoveAt(0);
                        Mul = Mul + EquationToString(m, type, oVariables) + ", ";
                    }
                    return "MUL(" + Mul.Substring(0, Mul.Length - 2) + ")";

                case OperatorEnum.Div:
                    if (type == TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.BooleanLower, TextEnum.Divide); }
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count < 2) { throw new SFCFormatException(_expression); }
                    List<KeyValuePair<OperatorEnum, Object>> outDiv = new List<KeyValuePair<OperatorEnum, Object>>((List<KeyValuePair<OperatorEnum, Object>>)equation.Value);
                    string Div = EquationToString(outDiv.ElementAt(0), type, oVariables);
                    outDiv.RemoveAt(0);
                    // Division nests from the left: "a / b / c" becomes "DIV(DIV(a, b), c)".
                    while (outDiv.Count > 0)
                    {
                        string d = EquationToString(outDiv.ElementAt(0), type, oVariables);
                        outDiv.RemoveAt(0);
                        Div = "DIV(" + Div + ", " + d + ")";
                    }
                    return Div;


                case OperatorEnum.And:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.And); }
                    return OperatorToString(" AND ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.NoAnd:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.NoAnd); }
                    return OperatorToString(" AND NOT ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.ExclusiveOr:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.ExclusiveOr); }
                    return OperatorToString(" XOR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.ExclusiveNoOr:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.ExclusiveNoOr); }
                    return OperatorToString(" XNOR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.Parenthesis:
                    string[] Parenthesis = { "(", ")" };
                    return OperatorToString(Parenthesis, (KeyValuePair<OperatorEnum, Object>)equation.Value, type, oVariables);

                case OperatorEnum.Crochet:
                    // Square brackets are only accepted in a Boolean context. They hold a numeric
                    // comparison, so their content is rendered as Real and written with round
                    // parentheses.
                    if (type != TypeEnum.Boolean) { throw new SFCGenException(TextEnum.Equation, _expression, Language.CurrentLanguage.ToString(TextEnum.CrochetError)); }
                    string[] Crochet = { "(", ")" };
                    return OperatorToString(Crochet, (KeyValuePair<OperatorEnum, Object>)equation.Value, TypeEnum.Real, oVariables);

                case OperatorEnum.Cplt:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.NotOperat); }
                    // NOT, RE and FE always put their operand in parentheses; the overload below
                    // avoids doubling them when the operand is already parenthesised.
                    return OperatorToString("NOT ", OperatorEnum.Parenthesis, (KeyValuePair<OperatorEnum, Object>)equation.Value, type, oVariables);

                case OperatorEnum.Re:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.Functions); }
                    return OperatorToString("RE", OperatorEnum.Parenthesis, (KeyValuePair<OperatorEnum, Object>)equation.Value, type, oVariables);

                case OperatorEnum.Fe:
                    if (type != TypeEnum.Boolean) { throw new SFCTypeOperatorException(_expression, TextEnum.Integer, TextEnum.FallingEdge); }
                    return OperatorToString("FE", OperatorEnum.Parenthesis, (KeyValuePair<OperatorEnum, Object>)equation.Value, type, oVariables);

                case OperatorEnum.Timer:
                    // Outside a Boolean context the timer text is parsed again by a parser with no
                    // separators, so the whole text comes back as a single Variable node.
                    if (type != TypeEnum.Boolean)
                    {
                        Parser1<OperatorEnum> Temporisations = new Parser1<OperatorEnum>(OperatorEnum.Variable);

                        equation = Temporisations.Parse((string)equation.Value);
                        return EquationToString(equation, type, oVariables);
                    }
                    else { return Language.CurrentLanguage.ToString(TextEnum.TmrTab) + "_" + oVariables.dctTimers[((string)equation.Value).Replace(" ", "")].Numero.ToString(); }

                case OperatorEnum.Variable:
                    // Names are looked up first in booleans, then inputs, then outputs; the first
                    // match wins, and an unknown name throws.
                    if (oVariables.dctBooleans.ContainsKey((string)equation.Value)) return oVariables.dctBooleans[(string)equation.Value].AlternativeName;
                    else if (oVariables.dctInputs.ContainsKey((string)equation.Value)) return oVariables.dctInputs[(string)equation.Value].AlternativeName;
                    else if (oVariables.dctOutputs.ContainsKey((string)equation.Value)) return oVariables.dctOutputs[(string)equation.Value].AlternativeName;
                    else throw new Exception();

                case OperatorEnum.Boolean: // [0-1]
                    return (string)equation.Value;

                case OperatorEnum.Real: // [0-9]
                    return (string)equation.Value;

                case OperatorEnum.Hours: // [0-9]+,[0-9]+
                    return (string)equation.Value;

                default: throw new Exception();
            }
        }


        /// <summary>
        /// Joins the rendered operands with the operator and removes the trailing copy. An empty
        /// operand list gives a negative Substring length and throws ArgumentOutOfRangeException.
        /// </summary>
        private string OperatorToString(string stringOperator, List<KeyValuePair<OperatorEnum, Object>> equation, TypeEnum type, Variables oVariables)
        {
            string outOperator = "";

            foreach (KeyValuePair<OperatorEnum, Object> operande in equation) { outOperator = outOperator + EquationToString(operande, type, oVariables) + stringOperator; }

            return outOperator.Substring(0, outOperator.Length - stringOperator.Length); ;
        }

        /// <summary>
        /// Wraps one rendered operand between an opening and a closing string.
        /// </summary>
        private string OperatorToString(string[] stringOperator, KeyValuePair<OperatorEnum, Object> equation, TypeEnum type, Variables oVariables)
        {
            return stringOperator[0] + EquationToString(equation, type, oVariables) + stringOperator[1];
        }

        /// <summary>
        /// Writes a prefix function before its operand and adds the framing node only when the
        /// operand is not already framed that way.
        /// </summary>
        private string OperatorToString(string stringOperator, OperatorEnum framing, KeyValuePair<OperatorEnum, Object> equation, TypeEnum type, Variables oVariables)
        {
            if (equation.Key.Equals(framing))
            {  // si la fonction commence par le parametre framing
                return stringOperator + EquationToString(equation, type, oVariables);
            }
            else
            {  // sinon il faut parenthèser
                return stringOperator + EquationToString(new KeyValuePair<OperatorEnum, Object>(framing, (object)equation), type, oVariables);
            }
        }

        /// <summary>
        /// Méthode public, permet de récupérer toutes les entrées de l'equation 
        /// Exemple :  retourne exp1, exp2, exp3 puis exp4,  la variable exp1 ou exp2 ou exp3 = exp4
        /// </summary>
        internal Dictionary<string, IOVariables> GetInputs()
        {
            // définit la partie droite de l'affectation si elle existe sinon, toute l'équation.
            HashSet<Object> outEqAffect = ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Affect, EquationExp);
            // When there is an assignment, only its right-hand side is searched for inputs;
            // otherwise the whole equation is searched.
            KeyValuePair<OperatorEnum, Object> expAffect;
            if (outEqAffect.Count > 0) { expAffect = ((List<KeyValuePair<OperatorEnum, Object>>)outEqAffect.First())[1]; }
            else { expAffect = EquationExp; }

            Dictionary<string, IOVariables> inputs = new Dictionary<string, IOVariables>();

            // récupère les variables entre parenthèse + récupère les variables en les parcourent
            HashSet<Object> outDummy;
            // Variables inside square brackets are added first and typed Integer. Because later
            // additions skip existing keys, a name that also appears outside the brackets stays
            // Integer.
            HashSet<Object> outEqParent = ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Crochet, expAffect);
            foreach (Object expParent in outEqParent)
            {
                outDummy = ParserClass.Parser1<string>.GetCategory<OperatorEnum>(OperatorEnum.Variable, new KeyValuePair<OperatorEnum, Object>(OperatorEnum.Crochet, expParent));
                foreach (string variable in outDummy) { if (!inputs.ContainsKey(variable)) { inputs.Add(variable, new IOVariables(variable, TypeEnum.Integer, IOEnum.Input)); } }
            }

            // récupère les variables sur le premier niveau de parsage -> ie <> entre parenthèse
            outDummy = ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Variable, expAffect);
            // Names not already found inside brackets are typed Boolean.
            foreach (string variable in outDummy) { if (!inputs.ContainsKey(variable)) { inputs.Add(variable, new IOVariables(variable, TypeEnum.Boolean, IOEnum.Input)); } }

            return inputs;
        }

        /// <summary>
        /// Méthode public, permet de récupérer la sortie de l'equation.
        /// </summary>
        /// <returns>Lun IOVariable</returns>
        internal IOVariables GetOutput()
        {
            HashSet<Object> outEqAffect = ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Affect, EquationExp);
            // Without an assignment, the equation must name exactly one variable, which then
            // serves as the output; zero or several names raise a format error.
            if (outEqAffect.Count == 0)
            {
                Dictionary<string, IOVariables> colectionIOVariable = GetInputs();

                if (colectionIOVariable.Count == 0) { throw new SFCFormatException("[" + Language.CurrentLanguage.ToString(TextEnum.Equation) + " : " + _expression + "] " + Language.CurrentLanguage.ToString(TextEnum.NoVariableFound)); }
                else if (colectionIOVariable.Count > 1) { throw new SFCFormatException("[" + Language.CurrentLanguage.ToString(TextEnum.Equation) + " : " + _expression + "] " + Language.CurrentLanguage.ToString(TextEnum.SeveralVariableFound)); }
                else { return colectionIOVariable.First().Value; }
            }
            else
            {

                KeyValuePair<OperatorEnum, Object> name = ((List<KeyValuePair<OperatorEnum, Object>>)outEqAffect.First())[0];
                KeyValuePair<OperatorEnum, Object> exprs = ((List<KeyValuePair<OperatorEnum, Object>>)outEqAffect.First())[1];
                // The output type follows the same rules used when rendering the assignment.
                return new IOVariables((string)name.Value, GetOutputType(exprs), IOEnum.Output);
            }

        }

        /// <summary>
        /// Collects every timer in the equation, keyed by its text with spaces removed, which is
        /// the same key used by ToSt.
        /// </summary>
        internal Dictionary<string, PTimer> GetTimers()
        {
            Dictionary<string, PTimer> temporisations = new Dictionary<string, PTimer>();

            HashSet<Object> outTimers = ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Timer, EquationExp);

            foreach (string tempo in outTimers)
            {
                string name = tempo.Replace(" ", "");
                // Two slash-separated parts give a two-argument PTimer and three parts a
                // three-argument one. Dictionary.Add throws if two timers reduce to the same key.
                if (name.Split('/').Length == 2)
                {
                    temporisations.Add(name, new PTimer(name.Split('/')[0], name.Split('/')[1]));
                }
                else
                {
                    temporisations.Add(name, new PTimer(name.Split('/')[0], name.Split('/')[1], name.Split('/')[2]));
                }
            }

            return temporisations;
        }

        /// <summary>
        /// Checks run in a fixed priority: brackets give Boolean, a time literal gives Time, a
        /// number or a subtraction gives Integer, and an addition with a Boolean literal also gives
        /// Integer; anything else is Boolean.
        /// </summary>
        private TypeEnum GetOutputType(KeyValuePair<OperatorEnum, Object> equation)
        {
            if (ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Crochet, equation).Count > 0) { return TypeEnum.Boolean; }
            else if (ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Hours, equation).Count > 0) { return TypeEnum.Time; }
            else if (ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Real, equation).Count > 0) { return TypeEnum.Integer; }
            else if (ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Sous, equation).Count > 0) { return TypeEnum.Integer; }
            else if (ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Add, equation).Count > 0 && ParserClass.Parser1<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.Boolean, equation).Count > 0) { return TypeEnum.Integer; }
            else { return TypeEnum.Boolean; }
        }

        /// <summary>
        /// Clears the static edge counters and sets the edge mode; because they are static, they
        /// are shared by every Equation instance until the next call.
        /// </summary>
        internal static void Reset(bool edgeFunction)
        {
            ReCount = 0;
            FeCount = 0;
            EdgeFunction = edgeFunction;
        }
    }

    public class SFCFormatException : SFCGenException
    {
        public SFCFormatException(string equation)
            : base(TextEnum.Equation, equation, Language.CurrentLanguage.ToString(TextEnum.FormatError)) { }
    }

    public class SFCTypeOperatorException : SFCGenException
    {
        public SFCTypeOperatorException(string equation, TextEnum type, TextEnum oper)
            : base(TextEnum.Equation, equation, Language.CurrentLanguage.ToString(TextEnum.TypeOperatError, new List<string>() { Language.CurrentLanguage.ToString(type), Language.CurrentLanguage.ToString(oper) })) { }

    }
}
