/*
 * Parses an equation string into a tree of operator/operand pairs and renders that tree as
 * Structured Text. It also pulls out the variables the equation reads, the variable it writes and
 * the timers it uses. Parse sets up a Parser with operator spellings, framings, functions and
 * literal patterns, and ToSt, GetInputs, GetOutput and GetTimers walk the tree read through
 * _equationExp and EquationExp. Rendering depends on a TypeEnum passed down the recursion, which
 * decides what '+' means and which operators are allowed; a violation raises
 * SFCTypeOperatorException or SFCFormatException. ToSt looks up names and timer numbers in a
 * Variables object, and timers are found there under the same space-stripped key that GetTimers
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanguageClass;
using ParserClass;
using Type;

namespace SFCtoST
{
    /// <summary>
    /// Specializes Type.Equation by supplying the grammar through Parse and adding the Structured
    /// Text rendering and the input, output and timer extraction.
    /// </summary>
    internal class Equation : Type.Equation
    {

        /// <summary>
        /// Static, so it is shared by every Equation instance; Reset sets it back to zero.
        /// </summary>
        private static int ReCount;
        /// <summary>
        /// Static counter shared by every instance; Reset sets it back to zero.
        /// </summary>
        private static int FeCount;
        /// <summary>
        /// Static flag shared by every instance; it holds the value most recently passed to Reset.
        /// </summary>
        private static bool EdgeFunction;

        /// <summary>
        /// Passes the raw text to the base class, which keeps it as _expression; the error messages
        /// below quote that field.
        /// </summary>
        public Equation(string equation)
            : base(equation)
        {

        }

        /// <summary>
        /// Builds a fresh Parser on each call and returns its tree, in which a key names the node
        /// kind and the value is a child list, a single child pair or the token string.
        /// </summary>
        protected override KeyValuePair<OperatorEnum, Object> Parse(string expression)
        {
            // Unmatched text falls back to OperatorEnum.variable, so any token that is not an
            // operator, framing, function or literal is treated as a variable name.
            Parser<OperatorEnum> Message = new Parser<OperatorEnum>(OperatorEnum.variable);

            // Word operators are registered with surrounding spaces, once for each spelling:
            // lowercase, capitalized and all uppercase.
            Message.AddSeparator(OperatorEnum.xnor, " xnor ");
            Message.AddSeparator(OperatorEnum.xnor, " Xnor ");
            Message.AddSeparator(OperatorEnum.xnor, " XNOR ");
            Message.AddSeparator(OperatorEnum.xor, " xor ");
            Message.AddSeparator(OperatorEnum.xor, " Xor ");
            Message.AddSeparator(OperatorEnum.xor, " XOR ");
            Message.AddSeparator(OperatorEnum.nand, " nand ");
            Message.AddSeparator(OperatorEnum.nand, " Nand ");
            Message.AddSeparator(OperatorEnum.nand, " NAND ");
            // A bare "." is also read as AND, alongside "&&" and the spelled-out words.
            Message.AddSeparator(OperatorEnum.and, ".");
            Message.AddSeparator(OperatorEnum.and, "&&");
            Message.AddSeparator(OperatorEnum.and, " and ");
            Message.AddSeparator(OperatorEnum.and, " And ");
            Message.AddSeparator(OperatorEnum.and, " AND ");
            // "et", "ou" and "non" are accepted as alternate spellings of and, or and not.
            Message.AddSeparator(OperatorEnum.and, " et ");
            Message.AddSeparator(OperatorEnum.and, " Et ");
            Message.AddSeparator(OperatorEnum.and, " ET ");
            // '*' and '/' become mul and div nodes; EquationToString renders them as MUL(...) and
            // nested DIV(...) calls instead of infix operators.
            Message.AddSeparator(OperatorEnum.mul, "*");
            Message.AddSeparator(OperatorEnum.div, "/");
            Message.AddSeparator(OperatorEnum.nor, " nor ");
            Message.AddSeparator(OperatorEnum.nor, " Nor ");
            Message.AddSeparator(OperatorEnum.nor, " NOR ");
            Message.AddSeparator(OperatorEnum.or, "||");
            Message.AddSeparator(OperatorEnum.or, " or ");
            Message.AddSeparator(OperatorEnum.or, " Or ");
            Message.AddSeparator(OperatorEnum.or, " OR ");
            Message.AddSeparator(OperatorEnum.or, " ou ");
            Message.AddSeparator(OperatorEnum.or, " Ou ");
            Message.AddSeparator(OperatorEnum.or, " OU ");
            Message.AddSeparator(OperatorEnum.plus, "+");
            Message.AddSeparator(OperatorEnum.minus, "-");
            Message.AddSeparator(OperatorEnum.lessThan, "<");
            Message.AddSeparator(OperatorEnum.greaterThan, ">");
            // Both "!=" and "<>" map to different, which is always written out as "<>".
            Message.AddSeparator(OperatorEnum.different, "!=");
            Message.AddSeparator(OperatorEnum.different, "<>");
            Message.AddSeparator(OperatorEnum.equal, "==");
            // Both "==" and "=" map to equal, which is always written out as " = "; assignment has
            // its own ":=" entry.
            Message.AddSeparator(OperatorEnum.equal, "=");
            Message.AddSeparator(OperatorEnum.assignment, ":=");
            Message.AddSeparator(OperatorEnum.lessThanOrEqual, "<=");
            Message.AddSeparator(OperatorEnum.greaterThanOrEqual, ">=");

            // Round brackets stay plain grouping, while square brackets become a separate brackets
            // node that the renderer evaluates numerically.
            Message.AddFraming(OperatorEnum.parenthesis, "(", ")");
            Message.AddFraming(OperatorEnum.brackets, "[", "]");
            // A "<cpl>...</cpl>" pair is a framed complement, so it yields the same not node as
            // the prefix "not " forms below.
            Message.AddFraming(OperatorEnum.not, "<cpl>", "</cpl>");

            // The "<re />" and "<fe />" markers become re and fe nodes, which render as RE(...)
            // and FE(...).
            Message.AddFunction(OperatorEnum.re, "<re />");
            Message.AddFunction(OperatorEnum.fe, "<fe />");

            Message.AddFunction(OperatorEnum.not, "not ");
            Message.AddFunction(OperatorEnum.not, "Not ");
            Message.AddFunction(OperatorEnum.not, "NOT ");
            Message.AddFunction(OperatorEnum.not, "non ");
            Message.AddFunction(OperatorEnum.not, "Non ");
            Message.AddFunction(OperatorEnum.not, "NON ");
            // Spaces are declared as blanks to the parser.
            Message.AddBlank(" ");

            // Boolean literals are recognized in three capitalizations and copied into the output
            // unchanged.
            Message.AddVariable(OperatorEnum.booleanNumber, "TRUE");
            Message.AddVariable(OperatorEnum.booleanNumber, "FALSE");
            Message.AddVariable(OperatorEnum.booleanNumber, "True");
            Message.AddVariable(OperatorEnum.booleanNumber, "False");
            Message.AddVariable(OperatorEnum.booleanNumber, "true");
            Message.AddVariable(OperatorEnum.booleanNumber, "false");
            Message.AddVariable(OperatorEnum.booleanNumber, "[0&1]");
            // Integer, time and timer literals are described in the Parser's own pattern syntax;
            // the time form is the one that makes GetOutputType choose TypeTime.
            Message.AddVariable(OperatorEnum.intNumber, "+[0-9]");
            Message.AddVariable(OperatorEnum.time, "+[0-9]&,&+[0-9]");
            Message.AddVariable(OperatorEnum.timer, "+[a-z&A-Z&0-9]&? &/&? &X&+[a-z&A-Z&0-9]");
            // The second timer pattern adds one more '/'-separated part to the first, which
            // matches the three-part case handled in GetTimers.
            Message.AddVariable(OperatorEnum.timer, "+[a-z&A-Z&0-9]&? &/&? &X&+[a-z&A-Z&0-9]&? &/&? &+[a-z&A-Z&0-9]");

            return Message.Parse(expression);
        }

        /// <summary>
        /// Renders the whole parsed equation as Structured Text, starting in boolean context, so
        /// '+' means OR unless an assignment or bracket changes the type.
        /// </summary>
        internal string ToSt(Variables oVariables)
        {
            return EquationToString(_equationExp, TypeEnum.TypeBool, oVariables);
        }

        /// <summary>
        /// Renders one node recursively; type is the context inherited from the parent and decides
        /// how '+' is written and which operators throw.
        /// </summary>
        private string EquationToString(KeyValuePair<OperatorEnum, Object> equation, TypeEnum type, Variables oVariables)
        {
            switch (equation.Key)
            {
                // An assignment must have exactly two operands: the target and the expression.
                case OperatorEnum.assignment:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Affect = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Result = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    // The type is chosen from the right-hand side alone and then used for both
                    // sides; for example "x := a + 1" picks TypeInt and renders "x := a + 1",
                    // while "x := a + b" stays boolean and renders "x := a OR b".
                    type = GetOutputType(Result);
                    return EquationToString(Affect, type, oVariables) + " := " + EquationToString(Result, type, oVariables);

                // Comparison nodes check for exactly two operands and pass the current type down
                // unchanged; they never switch to a numeric context themselves.
                case OperatorEnum.equal:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Equal1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Equal2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Equal1, type, oVariables) + " = " + EquationToString(Equal2, type, oVariables);

                case OperatorEnum.different:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Different1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Different2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Different1, type, oVariables) + " <> " + EquationToString(Different2, type, oVariables);

                case OperatorEnum.lessThan:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Less1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Less2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Less1, type, oVariables) + " < " + EquationToString(Less2, type, oVariables);

                case OperatorEnum.greaterThan:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Greater1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Greater2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Greater1, type, oVariables) + " > " + EquationToString(Greater2, type, oVariables);

                case OperatorEnum.lessThanOrEqual:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Inf1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Inf2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Inf1, type, oVariables) + " <= " + EquationToString(Inf2, type, oVariables);

                case OperatorEnum.greaterThanOrEqual:
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count != 2) { throw new SFCFormatException(_expression); }
                    KeyValuePair<OperatorEnum, Object> Sup1 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[0];
                    KeyValuePair<OperatorEnum, Object> Sup2 = ((List<KeyValuePair<OperatorEnum, Object>>)equation.Value)[1];
                    return EquationToString(Sup1, type, oVariables) + " >= " + EquationToString(Sup2, type, oVariables);

                // '+' is overloaded: in boolean context it joins operands with OR, and in any
                // other context it joins them with '+'.
                case OperatorEnum.plus:
                    if (type == TypeEnum.TypeBool) { return OperatorToString(" OR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables); }
                    else { return OperatorToString(" + ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables); }

                case OperatorEnum.minus:
                    // Subtraction is refused in boolean context, so a boolean expression
                    // containing '-' fails here unless it sits inside brackets or an assignment
                    // whose type GetOutputType makes numeric.
                    if (type == TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeBool, TextEnum.OperMinus); }
                    return OperatorToString(" - ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.or:
                    // The logical operators accept only boolean context; the error message always
                    // names TypeInt, whatever non-boolean type is actually in effect.
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperOr); }
                    return OperatorToString(" OR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.nor:
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperNor); }
                    // NOR is written as the negated disjunction, so "a nor b" renders as
                    // "NOT (a OR b)".
                    return "NOT (" + OperatorToString(" OR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables) + ")";

                // Multiplication needs at least two operands and is written as a single flat call,
                // so "a*b*c" becomes "MUL(a, b, c)".
                case OperatorEnum.mul:
                    if (type == TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeBool, TextEnum.OperMultiply); }
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count < 2) { throw new SFCFormatException(_expression); }
                    // Works on a copy so that removing operands leaves the parsed tree untouched.
                    List<KeyValuePair<OperatorEnum, Object>> outMul = new List<KeyValuePair<OperatorEnum, Object>>((List<KeyValuePair<OperatorEnum, Object>>)equation.Value);
                    string Mul = "";
                    while (outMul.Count > 0)
                    {
                        KeyValuePair<OperatorEnum, Object> m = outMul.ElementAt(0);
                        outMul.RemoveAt(0);
                        Mul = Mul + EquationToString(m, type, oVariables) + ", ";
                    }
                    // Drops the trailing ", " left after the last operand.
                    return "MUL(" + Mul.Substring(0, Mul.Length - 2) + ")";

                // Division is folded from the left into nested calls, so "a/b/c" becomes
                // "DIV(DIV(a, b), c)".
                case OperatorEnum.div:
                    if (type == TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeBool, TextEnum.OperDivide); }
                    if (((List<KeyValuePair<OperatorEnum, Object>>)equation.Value).Count < 2) { throw new SFCFormatException(_expression); }
                    List<KeyValuePair<OperatorEnum, Object>> outDiv = new List<KeyValuePair<OperatorEnum, Object>>((List<KeyValuePair<OperatorEnum, Object>>)equation.Value);
                    string Div = EquationToString(outDiv.ElementAt(0), type, oVariables);
                    outDiv.RemoveAt(0);
                    while (outDiv.Count > 0)
                    {
                        string d = EquationToString(outDiv.ElementAt(0), type, oVariables);
                        outDiv.RemoveAt(0);
                        Div = "DIV(" + Div + ", " + d + ")";
                    }
                    return Div;


                case OperatorEnum.and:
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperAnd); }
                    return OperatorToString(" AND ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.nand:
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperNand); }
                    // NAND is written as "NOT (" around an AND chain and XNOR as "NOT (" around an
                    // XOR chain, in the same way as NOR above.
                    return "NOT (" + OperatorToString(" AND ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables) + ")";

                case OperatorEnum.xor:
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperXor); }
                    return OperatorToString(" XOR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables);

                case OperatorEnum.xnor:
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperXnor); }
                    return "NOT (" + OperatorToString(" XOR ", (List<KeyValuePair<OperatorEnum, Object>>)equation.Value, type, oVariables) + ")";

                // A parenthesis node holds one child pair, not a list, and keeps the current type
                // inside the brackets.
                case OperatorEnum.parenthesis:
                    string[] Parenthesis = { "(", ")" };
                    return OperatorToString(Parenthesis, (KeyValuePair<OperatorEnum, Object>)equation.Value, type, oVariables);

                // Square brackets may only appear in boolean context; their contents are printed
                // in round brackets and rendered as TypeDouble, so '+' inside is addition and
                // AND/OR inside throw.
                case OperatorEnum.brackets:
                    if (type != TypeEnum.TypeBool) { throw new SFCGenException(TextEnum.Equation, _expression, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrBracket)); }
                    string[] Crochet = { "(", ")" };
                    return OperatorToString(Crochet, (KeyValuePair<OperatorEnum, Object>)equation.Value, TypeEnum.TypeDouble, oVariables);

                // Not, re and fe take one child pair and go through the framing overload, which
                // always puts the operand in parentheses: "not a" and "not (a)" both give "NOT
                // (a)", and "<re /> a" gives "RE(a)".
                case OperatorEnum.not:
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperNot); }
                    return OperatorToString("NOT ", OperatorEnum.parenthesis, (KeyValuePair<OperatorEnum, Object>)equation.Value, type, oVariables);

                case OperatorEnum.re:
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperRe); }
                    return OperatorToString("RE", OperatorEnum.parenthesis, (KeyValuePair<OperatorEnum, Object>)equation.Value, type, oVariables);

                case OperatorEnum.fe:
                    if (type != TypeEnum.TypeBool) { throw new SFCTypeOperatorException(_expression, TextEnum.TypeInt, TextEnum.OperFe); }
                    return OperatorToString("FE", OperatorEnum.parenthesis, (KeyValuePair<OperatorEnum, Object>)equation.Value, type, oVariables);

                // A timer token is rendered one of two ways depending on context.
                case OperatorEnum.timer:
                    if (type != TypeEnum.TypeBool)
                    {
                        // In numeric context the timer text is parsed again by a parser with
                        // nothing registered except the variable fallback, and the result is
                        // rendered in the same type.
                        Parser<OperatorEnum> Temporisations = new Parser<OperatorEnum>(OperatorEnum.variable);

                        equation = Temporisations.Parse((string)equation.Value);
                        return EquationToString(equation, type, oVariables);
                    }
                    else { return Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + oVariables.dctTimers[((string)equation.Value).Replace(" ", "")].Numero.ToString(); }

                // A name is resolved against booleans, then inputs, then outputs, and the first
                // table that has it supplies the AlternativeName; a name found in none of them
                // throws.
                case OperatorEnum.variable:
                    if (oVariables.dctBooleans.ContainsKey((string)equation.Value)) return oVariables.dctBooleans[(string)equation.Value].AlternativeName;
                    else if (oVariables.dctInputs.ContainsKey((string)equation.Value)) return oVariables.dctInputs[(string)equation.Value].AlternativeName;
                    else if (oVariables.dctOutputs.ContainsKey((string)equation.Value)) return oVariables.dctOutputs[(string)equation.Value].AlternativeName;
                    else throw new Exception();

                // Literals are copied into the output exactly as they were written.
                case OperatorEnum.booleanNumber: // [0-1]
                    return (string)equation.Value;

                case OperatorEnum.intNumber: // [0-9]
                    return (string)equation.Value;

                case OperatorEnum.time: // [0-9]+,[0-9]+
                    return (string)equation.Value;

                // Any other node kind is not handled in this rendering and throws.
                default: throw new Exception();
            }
        }


        /// <summary>
        /// Renders each operand with the same type and joins them with the operator text, so [a, b,
        /// c] with " AND " gives "a AND b AND c".
        /// </summary>
        private string OperatorToString(string stringOperator, List<KeyValuePair<OperatorEnum, Object>> equation, TypeEnum type, Variables oVariables)
        {
            string outOperator = "";

            // Every operand is followed by the operator, including the last one.
            foreach (KeyValuePair<OperatorEnum, Object> operande in equation) { outOperator = outOperator + EquationToString(operande, type, oVariables) + stringOperator; }

            // Cuts the trailing copy of the operator; with an empty operand list the length would
            // go negative and Substring would throw.
            return outOperator.Substring(0, outOperator.Length - stringOperator.Length); ;
        }

        /// <summary>
        /// Wraps the rendering of a single child in the given opening and closing strings.
        /// </summary>
        private string OperatorToString(string[] stringOperator, KeyValuePair<OperatorEnum, Object> equation, TypeEnum type, Variables oVariables)
        {
            return stringOperator[0] + EquationToString(equation, type, oVariables) + stringOperator[1];
        }

        /// <summary>
        /// Writes a prefix such as "NOT " or "RE" followed by the operand, making sure the operand
        /// is wrapped in the framing node so it always prints inside parentheses.
        /// </summary>
        private string OperatorToString(string stringOperator, OperatorEnum framing, KeyValuePair<OperatorEnum, Object> equation, TypeEnum type, Variables oVariables)
        {
            if (equation.Key.Equals(framing))
            {  // si la fonction commence par le parametre framing
                return stringOperator + EquationToString(equation, type, oVariables);
            }
            else
            {  // sinon il faut parenthèser
                // The new node stores the original pair as its value, which matches the
                // parenthesis case: it casts Value back to a single pair.
                return stringOperator + EquationToString(new KeyValuePair<OperatorEnum, Object>(framing, equation), type, oVariables);
            }
        }

        /// <summary>
        /// Méthode public, permet de récupérer toutes les entrées de l'equation 
        /// Exemple :  retourne exp1, exp2, exp3 puis exp4,  la variable exp1 ou exp2 ou exp3 = exp4
        /// </summary>
        internal Dictionary<string, IOVariables> GetInputs()
        {
            // définit la partie droite de l'affectation si elle existe sinon, toute l'équation.
            HashSet<Object> outEqAffect = ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.assignment, EquationExp);
            // If an assignment exists, only its right-hand side (index 1) is searched, so the
            // target is never reported as an input.
            KeyValuePair<OperatorEnum, Object> expAffect;
            if (outEqAffect.Count > 0) { expAffect = ((List<KeyValuePair<OperatorEnum, Object>>)outEqAffect.First())[1]; }
            else { expAffect = EquationExp; }

            Dictionary<string, IOVariables> inputs = new Dictionary<string, IOVariables>();

            // récupère les variables entre parenthèse + récupère les variables en les parcourent
            HashSet<Object> outDummy;
            // Names inside square brackets are collected first and typed TypeInt, to match the
            // numeric rendering of bracket contents.
            HashSet<Object> outEqParent = ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.brackets, expAffect);
            foreach (Object expParent in outEqParent)
            {
                // The bracket content is wrapped again in a brackets node so GetCategory can
                // search it as a tree.
                outDummy = ParserClass.Parser<string>.GetCategory<OperatorEnum>(OperatorEnum.variable, new KeyValuePair<OperatorEnum, Object>(OperatorEnum.brackets, expParent));
                foreach (string variable in outDummy) { if (!inputs.ContainsKey(variable)) { inputs.Add(variable, new IOVariables(variable, TypeEnum.TypeInt, IOEnum.Input)); } }
            }

            // récupère les variables sur le premier niveau de parsage -> ie <> entre parenthèse
            outDummy = ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.variable, expAffect);
            // The remaining names are typed TypeBool; because existing keys are skipped, a name
            // already found inside brackets keeps TypeInt.
            foreach (string variable in outDummy) { if (!inputs.ContainsKey(variable)) { inputs.Add(variable, new IOVariables(variable, TypeEnum.TypeBool, IOEnum.Input)); } }

            return inputs;
        }

        /// <summary>
        /// Méthode public, permet de récupérer la sortie de l'equation.
        /// </summary>
        /// <returns>Lun IOVariable</returns>
        internal IOVariables GetOutput()
        {
            // An equation with no assignment is treated as a bare output name, as in a step action
            // that names a single variable.
            HashSet<Object> outEqAffect = ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.assignment, EquationExp);
            if (outEqAffect.Count == 0)
            {
                // GetInputs is reused here, so the one variable found is returned as it was built
                // there, still with IOEnum.Input and the type chosen there.
                Dictionary<string, IOVariables> colectionIOVariable = GetInputs();

                // Zero names and several names are reported as different errors, each quoting the
                // equation text and the localized "Equation" label.
                if (colectionIOVariable.Count == 0) { throw new SFCFormatException("[" + Language.CurrentLanguage.ToString(TextEnum.Equation) + " : " + _expression + "] " + Language.CurrentLanguage.ToString(TextEnum.GenSFCErrNoOutput)); }
                else if (colectionIOVariable.Count > 1) { throw new SFCFormatException("[" + Language.CurrentLanguage.ToString(TextEnum.Equation) + " : " + _expression + "] " + Language.CurrentLanguage.ToString(TextEnum.GenSFCErrMultipleOutput)); }
                else { return colectionIOVariable.First().Value; }
            }
            else
            {

                // The assignment target is read as a plain string token, and its type comes from
                // GetOutputType on the right-hand side, the same rule ToSt uses.
                KeyValuePair<OperatorEnum, Object> name = ((List<KeyValuePair<OperatorEnum, Object>>)outEqAffect.First())[0];
                KeyValuePair<OperatorEnum, Object> exprs = ((List<KeyValuePair<OperatorEnum, Object>>)outEqAffect.First())[1];
                return new IOVariables((string)name.Value, GetOutputType(exprs), IOEnum.Output);
            }

        }

        /// <summary>
        /// Collects each timer used in the equation, keyed by its text with spaces removed; for
        /// example "a / b" becomes key "a/b" with PTimer("a", "b").
        /// </summary>
        internal Dictionary<string, PTimer> GetTimers()
        {
            Dictionary<string, PTimer> temporisations = new Dictionary<string, PTimer>();

            // Searches the whole equation, including an assignment's target side.
            HashSet<Object> outTimers = ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.timer, EquationExp);

            foreach (string tempo in outTimers)
            {
                // Stripping spaces makes differently spaced writings of one timer share a key, the
                // same key ToSt uses in dctTimers.
                string name = tempo.Replace(" ", "");
                // Two slash-separated parts give a two-argument PTimer and three parts a
                // three-argument one. Two timers that reduce to the same key are the same timer.
                if (name.Split('/').Length == 2)
                {
                    temporisations[name] = new PTimer(name.Split('/')[0], name.Split('/')[1]);
                }
                else
                {
                    temporisations[name] = new PTimer(name.Split('/')[0], name.Split('/')[1], name.Split('/')[2]);
                }
            }

            return temporisations;
        }

        /// <summary>
        /// Picks the value type of an expression by testing for node kinds in a fixed order, and
        /// the first match wins.
        /// </summary>
        private TypeEnum GetOutputType(KeyValuePair<OperatorEnum, Object> equation)
        {
            // Brackets win over everything, so "[x > 3]" is boolean even though it holds an
            // integer; a time literal then gives TypeTime, and an integer or '-' gives TypeInt.
            if (ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.brackets, equation).Count > 0) { return TypeEnum.TypeBool; }
            else if (ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.time, equation).Count > 0) { return TypeEnum.TypeTime; }
            else if (ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.intNumber, equation).Count > 0) { return TypeEnum.TypeInt; }
            else if (ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.minus, equation).Count > 0) { return TypeEnum.TypeInt; }
            else if (ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.plus, equation).Count > 0 && ParserClass.Parser<OperatorEnum>.GetCategory<OperatorEnum>(OperatorEnum.booleanNumber, equation).Count > 0) { return TypeEnum.TypeInt; }
            else { return TypeEnum.TypeBool; }
        }

        /// <summary>
        /// Sets up the static state shared by every Equation: both counters go back to zero and the
        /// edge flag takes the given value.
        /// </summary>
        internal static void Reset(bool edgeFunction)
        {
            ReCount = 0;
            FeCount = 0;
            EdgeFunction = edgeFunction;
        }
    }

    /// <summary>
    /// Raised when an equation's structure is wrong, for example an operator with the wrong number
    /// of operands; the message is the localized format error for the given text.
    /// </summary>
    public class SFCFormatException : SFCGenException
    {
        public SFCFormatException(string equation)
            : base(TextEnum.Equation, equation, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat)) { }
    }

    /// <summary>
    /// Raised when an operator appears in a context type that does not allow it.
    /// </summary>
    public class SFCTypeOperatorException : SFCGenException
    {
        /// <summary>
        /// The localized template is filled with the localized type name and operator name, in that
        /// order.
        /// </summary>
        public SFCTypeOperatorException(string equation, TextEnum type, TextEnum oper)
            : base(TextEnum.Equation, equation, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrTypeOperator_Type_Operator, new List<string>() { Language.CurrentLanguage.ToString(type), Language.CurrentLanguage.ToString(oper) })) { }

    }
}
