/*
 * Turns one line of PLC program text into a checked expression tree, then into a linked network of
 * operator objects. The constructor parses the text, replaces each name with the matching Variable
 * from the shared dictionary, and type-checks the tree, converting literal strings into typed
 * values. While checking an IF line it also stores the parsed body in Sequence. Compile walks the
 * checked tree and creates operators, constants, inputs and outputs, registering variables with
 * outputs and inputs with variables. Every constant and input Compile creates is also registered
 * with this equation, so Update reaches all of them in one pass; a static helper strips "(* ...
 * *)" comments from a list of lines.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace PlcSimulator
{
    using LanguageClass;
    using ParserClass;
    using Type;

    /// <summary>
    /// The inherited _expression holds the raw line text and _equationExp the checked tree, which
    /// is written once in the constructor and read through EquationExp by Compile. Compile depends
    /// on work Check has already done: numbers and booleans converted from strings, and Sequence
    /// filled for IF lines.
    /// </summary>
    internal class xEquation : Type.Equation, IObservable<object>
    {
        /// <summary>
        /// Set by Check only when the line is an IF block, to the parsed and resolved body between
        /// THEN and END_IF. It stays null on every other line and is passed to the IF operator in
        /// Compile.
        /// </summary>
        private List<Equation> Sequence;

        /// <summary>
        /// Created on the first Subscribe call and never emptied here. It collects the constants
        /// and inputs built by Compile, so Update has nothing to notify before Compile has run.
        /// </summary>
        private HashSet<IObserver<object>> observers;

        // The program's variables, which the names of the line and of an IF body refer to.
        private readonly Dictionary<string, Variable> variables;

        /// <summary>
        /// The names are resolved, then the tree is checked with no expected type. Check yields a
        /// null value for a comment-only or empty line, and such a line is refused here rather
        /// than kept as an empty equation.
        /// </summary>
        internal xEquation(string expression, Dictionary<string, Variable> variables) : base(expression)
        {
            Sequence = null;
            // Must be stored before Check runs on the next line, because checking an IF line
            // resolves the names of its body against this dictionary.
            this.variables = variables;
            // SetReferences must run before Check, since Check reads each operand's Type from the
            // Variable object that replaced its name. With TypeNull as the expected type,
            // top-level comparisons, logic and arithmetic operators, int and double literals and
            // bare variables are all rejected by TypeCompatibility, because TypeNull matches none
            // of their types.
            this._equationExp = Check(SetReferences(variables, Parse(expression)), TypeEnum.TypeNull);
            if (this.EquationExp.Value == null) throw new SimNullEquationException();
        }

        /// <summary>
        /// Builds a fresh parser on every call and registers this language's token rules: operator
        /// words and symbols as separators, opening and closing pairs such as NOT( ... ) and IF ...
        /// END_IF as framings, prefix words as functions, and boolean, integer and decimal literal
        /// patterns as variables.
        /// </summary>
        protected override KeyValuePair<OperatorEnum, object> Parse(string expression)
        {
            Parser<OperatorEnum> parser = new Parser<OperatorEnum>(OperatorEnum.variable);

            // Separators
            parser.AddSeparator(OperatorEnum.xor, " XOR ");
            parser.AddSeparator(OperatorEnum.xnor, " XNOR ");
            parser.AddSeparator(OperatorEnum.and, " AND ");
            parser.AddSeparator(OperatorEnum.nand, " NAND ");
            parser.AddSeparator(OperatorEnum.or, " OR ");
            parser.AddSeparator(OperatorEnum.nor, " NOR ");
            parser.AddSeparator(OperatorEnum.plus, "+");
            parser.AddSeparator(OperatorEnum.minus, "-");
            parser.AddSeparator(OperatorEnum.equal, "=");
            parser.AddSeparator(OperatorEnum.different, "<>");
            parser.AddSeparator(OperatorEnum.lessThanOrEqual, "<=");
            parser.AddSeparator(OperatorEnum.greaterThanOrEqual, ">=");
            parser.AddSeparator(OperatorEnum.lessThan, "<");
            parser.AddSeparator(OperatorEnum.greaterThan, ">");
            parser.AddSeparator(OperatorEnum.assignment, ":=");
            parser.AddSeparator(OperatorEnum.comma, ",");
            parser.AddSeparator(OperatorEnum.endLine, ";");
            parser.AddSeparator(OperatorEnum.then, "THEN");

            // Framings
            parser.AddFraming(OperatorEnum.commentary, "(*", "*)");
            // The whole IF ... END_IF block is one framing, so an IF line reaches Check as a
            // single ifFunc node whose value holds the THEN separator and its operands.
            parser.AddFraming(OperatorEnum.ifFunc, "IF", "END_IF");
            parser.AddFraming(OperatorEnum.mul, "MUL(", ")");
            parser.AddFraming(OperatorEnum.div, "DIV(", ")");
            parser.AddFraming(OperatorEnum.not, "NOT(", ")");
            parser.AddFraming(OperatorEnum.re, "RE(", ")");
            parser.AddFraming(OperatorEnum.fe, "FE(", ")");
            parser.AddFraming(OperatorEnum.parenthesis, "(", ")");
            parser.AddFraming(OperatorEnum.brackets, "[", "]");

            // Functions
            parser.AddFunction(OperatorEnum.not, "NOT ");
            // A TON_ call reaches SetReferences as a nested pair whose value is still raw text;
            // its parameters are parsed there with a separate parser.
            parser.AddFunction(OperatorEnum.ton, "TON_");
            parser.AddFunction(OperatorEnum.re, "RE ");
            parser.AddFunction(OperatorEnum.fe, "FE ");

            // Variables
            parser.AddVariable(OperatorEnum.booleanNumber, "TRUE");
            parser.AddVariable(OperatorEnum.booleanNumber, "FALSE");
            parser.AddVariable(OperatorEnum.booleanNumber, "True");
            parser.AddVariable(OperatorEnum.booleanNumber, "False");
            parser.AddVariable(OperatorEnum.booleanNumber, "true");
            parser.AddVariable(OperatorEnum.booleanNumber, "false");
            parser.AddVariable(OperatorEnum.booleanNumber, "[0&1]");
            parser.AddVariable(OperatorEnum.intNumber, "+[0-9]");
            parser.AddVariable(OperatorEnum.doubleNumber, "+[0-9]&.&+[0-9]");

            // Blank
            parser.AddBlank(" ");

            // Check reads the result as follows. Separator nodes such as AND, + and = hold a list
            // of operands. Framings such as NOT(, ( and [ hold one nested pair. Leaves hold the
            // matched text as a string.
            return parser.Parse(expression);
        }

        /// <summary>
        /// Works on the caller's list in place, so the caller sees the stripped strings afterwards.
        /// The number of lines never changes, so each key of the returned dictionary is the index
        /// of the source line it stands for.
        /// </summary>
        internal static Dictionary<int, List<Equation>> SetSequence(List<string> lines, Dictionary<string, Variable> variables)
        {
            string error = "";
            KeyValuePair<int, int> curs;
            KeyValuePair<int, int> close;
            int index = 0;
            int line = 0;

            // Each pass removes one comment and restarts the search from where the text was cut.
            // For example, "a (* x *) b" becomes "a  b", and the loop then ends when no further
            // "(*" is found.
            while (true)
            {
                curs = FindNext(lines, "(*", line, index);
                if (curs.Key < 0) break;
                // Starting two characters past the opener means the "*" of "(*" cannot also count
                // as the start of a closing "*)". Without this, "(*)" would be treated as a
                // complete comment.
                index = curs.Value + 2;
                line = curs.Key;
                close = FindNext(lines, "*)", line, index);
                // An opener with no closer anywhere after it, on the same or a later line, throws.
                if (close.Key < 0) throw new System.Exception("XXX");
                // The next opener search resumes on the line that held the closer, since every
                // line in between is blanked.
                line = close.Key;
                if (curs.Key == close.Key)
                {
                    // On a single line the text after the comment shifts left to the opener's
                    // column, so the search restarts there. In "a (* x *) b" the opener is at 2
                    // and the closer at 7, so the line becomes "a " plus the text from index 9 on,
                    // " b".
                    index = curs.Value;
                    lines[curs.Key] = lines[curs.Key].Substring(0, curs.Value) +
                        lines[curs.Key].Substring(close.Value + 2, lines[curs.Key].Length - close.Value - 2);
                    continue;
                }
                // For a comment spanning lines, the opening line keeps only its text before "(*",
                // the closing line keeps only its text after "*)", and the search restarts at
                // column 0 of the closing line.
                index = 0;
                lines[curs.Key] = lines[curs.Key].Substring(0, curs.Value);
                lines[close.Key] = lines[close.Key].Substring(close.Value + 2, lines[close.Key].Length - close.Value - 2);
                // Lines strictly between the opener and the closer are set to empty strings rather
                // than removed, which keeps all line indices stable.
                for (int j = curs.Key + 1; j < close.Key; j++)
                {
                    lines[j] = "";
                }
            }

            Dictionary<int, List<Equation>> sequence = new Dictionary<int, List<Equation>>();
            int start = 0;
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                List<Equation> lineOperations = new List<Equation>();
                if (!string.IsNullOrEmpty(lines[lineIndex]))
                {
                    curs = FindNext(lines, ";", lineIndex, start);
                }
                // An entry is added for every line, blank ones included, so the keys run from 0 to
                // lines.Count - 1 in order.
                sequence.Add(lineIndex, lineOperations);
            }

            if (error != "")
            {
                throw new SimErrorEquationException(error);
            }

            return sequence;
        }

        /// <summary>
        /// Returns (line, column) of the first occurrence of str at or after the given position, or
        /// (-1, -1) if there is none. Only the starting line is searched from index; each later
        /// line is searched from column 0.
        /// </summary>
        private static KeyValuePair<int, int> FindNext(List<string> lines, string str, int line, int index)
        {
            for (int j = line; j < lines.Count; j++)
            {
                // string.IndexOf throws if index is past the end of the string. The callers here
                // pass at most the current line's length: a found opener's column plus two, or a
                // cut point inside the shortened line.
                index = lines[j].IndexOf(str, index);
                if (index < 0)
                {
                    // Resets the start column so that the next line is searched from its
                    // beginning.
                    index = 0;
                    continue;
                }
                return new KeyValuePair<int, int>(j, index);
            }
            return new KeyValuePair<int, int>(-1, -1);
        }

        /// <summary>
        /// Rebuilds the tree with every plain name replaced by its Variable object. Nested pairs
        /// and lists are walked recursively and rebuilt as new pairs and new lists. Leaves that are
        /// literals, comments or TON parameter keywords pass through unchanged.
        /// </summary>
        internal static KeyValuePair<OperatorEnum, object> SetReferences(Dictionary<string, Variable> variables, KeyValuePair<OperatorEnum, object> equation)
        {
            if (equation.Key.Equals(OperatorEnum.commentary))
            {
                return equation;
            }
            // Literal values, and the IN, PT, Q and time tokens produced by the TON parameter
            // parser below, keep their text untouched. Check and Compile convert them later.
            if (equation.Key.Equals(OperatorEnum.booleanNumber) ||
                equation.Key.Equals(OperatorEnum.intNumber) ||
                equation.Key.Equals(OperatorEnum.doubleNumber) ||
                equation.Key.Equals(OperatorEnum.input) ||
                equation.Key.Equals(OperatorEnum.timeInput) ||
                equation.Key.Equals(OperatorEnum.output) ||
                equation.Key.Equals(OperatorEnum.time))
            {
                return equation;
            }
            if (equation.Key.Equals(OperatorEnum.ton))
            {
                // Only a TON_ call whose argument is still raw text is parsed here. Any other TON
                // value falls through to the generic pair and list cases below.
                if (((KeyValuePair<OperatorEnum, object>)equation.Value).Value.GetType().Equals(typeof(string)))
                {
                    string parameters = (string)((KeyValuePair<OperatorEnum, object>)equation.Value).Value;
                    int s = parameters.IndexOf("(");
                    int e = parameters.LastIndexOf(")");
                    // Keeps only the text between the first "(" and the last ")". For "(IN:=a,
                    // PT:=t#5s, Q=>b)", the parser receives "IN:=a, PT:=t#5s, Q=>b".
                    parameters = parameters.Substring(s + 1, (e - s) - 1);
                    Parser<OperatorEnum> parser = new Parser<OperatorEnum>(OperatorEnum.variable);
                    // This parser knows only the argument syntax: => and := bindings separated by
                    // commas, the IN, PT and Q names, and time literals ending in ms or s.
                    parser.AddSeparator(OperatorEnum.affectation, "=>");
                    parser.AddSeparator(OperatorEnum.assignment, ":=");
                    parser.AddSeparator(OperatorEnum.comma, ",");
                    parser.AddVariable(OperatorEnum.input, "IN");
                    parser.AddVariable(OperatorEnum.timeInput, "PT");
                    parser.AddVariable(OperatorEnum.output, "Q");
                    parser.AddVariable(OperatorEnum.time, "t#&+[0-9]&ms");
                    parser.AddVariable(OperatorEnum.time, "t#&+[0-9]&s");
                    parser.AddBlank(" ");
                    KeyValuePair<OperatorEnum, object> ope = parser.Parse(parameters);
                    // The parsed parameter tree replaces the whole nested pair, including its key,
                    // and is itself resolved so that names such as a and b become Variables.
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, SetReferences(variables, ope));
                }
            }
            // A name leaf becomes a pair that keeps the variable key but holds the Variable
            // object. Check and Compile then read its Type directly from that object.
            if (equation.Key.Equals(OperatorEnum.variable))
            {
                Variable variable = SetReferences(variables, (string)equation.Value);
                return new KeyValuePair<OperatorEnum, object>(OperatorEnum.variable, variable);
            }
            // Framing nodes hold one nested pair and separator nodes hold a list; both are rebuilt
            // with the same key.
            if (equation.Value.GetType().Equals(typeof(KeyValuePair<OperatorEnum, object>)))
            {
                return new KeyValuePair<OperatorEnum, object>
                    (equation.Key, SetReferences(variables, (KeyValuePair<OperatorEnum, object>)equation.Value));
            }
            if (equation.Value.GetType().Equals(typeof(List<KeyValuePair<OperatorEnum, object>>)))
            {
                return new KeyValuePair<OperatorEnum, object>
                    (equation.Key, SetReferences(variables, (List<KeyValuePair<OperatorEnum, object>>)equation.Value));
            }
            // Any other shape throws, for example a leaf whose value is a string but whose key is
            // none of those handled above.
            throw new System.Exception();
        }

        static private List<KeyValuePair<OperatorEnum, object>> SetReferences(Dictionary<string, Variable> variables, List<KeyValuePair<OperatorEnum, object>> equation)
        {
            List<KeyValuePair<OperatorEnum, object>> list = new List<KeyValuePair<OperatorEnum, object>>();
            foreach (KeyValuePair<OperatorEnum, object> item in equation)
            {
                list.Add(SetReferences(variables, item));
            }
            return list;
        }

        /// <summary>
        /// Looks the name up in the shared dictionary and returns the stored Variable, so every
        /// reference to one name shares a single object. A missing name throws.
        /// </summary>
        static private Variable SetReferences(Dictionary<string, Variable> variables, string name)
        {
            if (variables.ContainsKey(name))
            {
                return variables[name];
            }
            List<string> paramMessage = new List<string>();
            paramMessage.Add(Language.CurrentLanguage.ToString(LanguageClass.TextEnum.SimUndefinedVar_VarName));
            paramMessage.Add(name);
            throw new System.Exception();
        }

        /// <summary>
        /// Checks a node against the expected type passed down by its parent and returns a rebuilt
        /// node. Literal strings become int, double or bool values, comments become (unknown,
        /// null), and some shapes are rewritten. Any mismatch, unknown key or unexpected shape ends
        /// at the throw after the switch.
        /// </summary>
        private KeyValuePair<OperatorEnum, object> Check(KeyValuePair<OperatorEnum, object> equation, TypeEnum type)
        {
            TypeEnum var1;
            KeyValuePair<OperatorEnum, object> pos;
            List<KeyValuePair<OperatorEnum, object>> posList;

            var1 = TypeEnum.TypeNull;

            switch (equation.Key)
            {
                // A line node is checked item by item with the same expected type. Comments come
                // back with a null value and are dropped, so the line is kept only if exactly one
                // real item remains. Zero or several items give a null value, which the
                // constructor turns into SimNullEquationException.
                case OperatorEnum.lineBreak:
                   
                    posList = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, type);
                    
                    if (posList.Count == 1)
                    {
                        return posList.First();
                    }
                    return new KeyValuePair<OperatorEnum, object>(OperatorEnum.unknown, null);
                case OperatorEnum.assignment:
                    posList = new List<KeyValuePair<OperatorEnum, object>>();
                    // The left operand is kept as it is and is not itself type-checked. Its
                    // Variable type becomes the expected type of the right side, so a double
                    // target checks "y := a + 1" as numeric.
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[0];

                    if (!pos.Key.Equals(OperatorEnum.variable))
                    {
                        List<string> paramMessage = new List<string>();
                        paramMessage.Add(Language.CurrentLanguage.ToString(LanguageClass.TextEnum.SimErrOutputType));
                        paramMessage.Add("XXX");
                    }
                    posList.Add(pos);
                    type = ((Variable)pos.Value).Type;
                    // The right side is the second list element. A bool target therefore requires
                    // a comparison, logic or bool-valued expression there.
                    pos = Check(((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[1], type);
                    posList.Add(pos);
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, posList);

                case OperatorEnum.ifFunc:
                    KeyValuePair<OperatorEnum, object> then = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    then.Key.Equals(OperatorEnum.then);
                    // Only the first element, the condition, is kept and checked as boolean. The
                    // body, the text between THEN and END_IF, becomes the Sequence of the IF block.
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)then.Value)[0];
                    // The body starts just after the first "THEN" in the whole line and ends at
                    // the last "END_IF". For "IF a THEN x := 1; END_IF", the body is " x := 1; ".
                    int body = _expression.IndexOf("THEN") + 4;
                    Sequence = Equation.SetSequence(Equation.SetReferences(variables, Equation.Parse(_expression.Substring(body, _expression.LastIndexOf("END_IF") - body))));
                    // The condition must be boolean. The node's value becomes a single checked
                    // pair rather than a list, which is the shape Compile's ifFunc case casts to.
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, Check(pos, TypeEnum.TypeBool));

                case OperatorEnum.equal:
                case OperatorEnum.different:
                case OperatorEnum.lessThan:
                case OperatorEnum.greaterThan:
                case OperatorEnum.lessThanOrEqual:
                case OperatorEnum.greaterThanOrEqual:
                    var1 = TypeEnum.TypeDouble;
                    // A comparison is accepted only where a bool is expected, since
                    // TypeCompatibility with TypeBool returns false only for TypeBool itself. "x
                    // := a > b" passes when x is bool and throws when x is double.
                    if (!TypeCompatibility(type, TypeEnum.TypeBool))
                    {
                        posList = new List<KeyValuePair<OperatorEnum, object>>();
                        // Each call checks the whole operand list against Double and keeps one
                        // element. Int, long and double operands pass that check, and bool
                        // operands throw.
                        pos = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, var1)[0];
                        posList.Add(pos);
                        pos = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, var1)[1];
                        posList.Add(pos);
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, posList);
                    }
                    break;

                case OperatorEnum.re:
                case OperatorEnum.fe:
                case OperatorEnum.not:
                    var1 = TypeEnum.TypeBool;
                    // The single operand is checked as bool, and only a bool context accepts the
                    // node.
                    if (!TypeCompatibility(type, var1))
                    {
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((KeyValuePair<OperatorEnum, object>)equation.Value, var1));
                    }
                    break;
                case OperatorEnum.xor:
                case OperatorEnum.xnor:
                case OperatorEnum.or:
                case OperatorEnum.nor:
                case OperatorEnum.and:
                case OperatorEnum.nand:
                    var1 = TypeEnum.TypeBool;
                    // All operands in the list are checked as bool, however many the separator
                    // produced.
                    if (!TypeCompatibility(type, var1))
                    {
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, var1));
                    }
                    break;

                case OperatorEnum.plus:
                case OperatorEnum.minus:
                    var1 = TypeEnum.TypeDouble;
                    // Accepted where an int, long or double is expected, because TypeCompatibility
                    // treats all three as interchangeable. Operands are then checked as Double.
                    if (!TypeCompatibility(type, var1))
                    {
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, var1));
                    }
                    break;
                // The value of MUL( and DIV( is a comma node; its arguments are checked as numbers.
                case OperatorEnum.mul:
                case OperatorEnum.div:
                    var1 = TypeEnum.TypeDouble;
                    if (!TypeCompatibility(type, var1))
                    {
                        // The comma wrapper is removed here, so the checked node holds the
                        // argument list directly, which is what Compile's mul and div cases cast
                        // to.
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((List<KeyValuePair<OperatorEnum, object>>)((KeyValuePair<OperatorEnum, object>)equation.Value).Value, var1));
                    }
                    break;

                case OperatorEnum.parenthesis:
                    // A comparison inside round brackets is relabelled as brackets. Its inner
                    // comparison is checked directly with the parent's type, so the brackets case
                    // below is not entered for it.
                    if (((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.equal) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.different) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.lessThan) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.greaterThan) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.lessThanOrEqual) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.greaterThanOrEqual))
                    {
                        return new KeyValuePair<OperatorEnum, object>(OperatorEnum.brackets, Check((KeyValuePair<OperatorEnum, object>)equation.Value, type));
                    }
                    // Any other content keeps the parenthesis key and passes the parent's expected
                    // type straight through. For example, "(a + b)" inside a sum is checked as
                    // numeric.
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((KeyValuePair<OperatorEnum, object>)equation.Value, type));

                case OperatorEnum.brackets:
                    var1 = TypeEnum.TypeBool;
                    // Square brackets are accepted only in a bool context and only around a
                    // comparison. Anything else throws.
                    if (!TypeCompatibility(type, var1))
                    {
                        if (((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.equal) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.different) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.lessThan) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.greaterThan) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.lessThanOrEqual) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.greaterThanOrEqual))
                        {
                            return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((KeyValuePair<OperatorEnum, object>)equation.Value, type));
                        }
                    }
                    throw new System.Exception();

                case OperatorEnum.ton:
                    // The value is the parsed TON parameter list. Its items are bindings whose
                    // element 1 is the bound value.
                    then = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    then.Key.Equals(OperatorEnum.comma);

                    // IN
                    posList = new List<KeyValuePair<OperatorEnum, object>>();
                    // Arguments are taken by position, not by name: IN must be the first binding,
                    // PT the second and Q the third. The bound values are not type-checked here.
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)then.Value)[0];
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)pos.Value)[1];
                    posList.Add(pos);

                    // PT
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)then.Value)[1];
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)pos.Value)[1];
                    posList.Add(pos);

                    // Q
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)then.Value)[2];
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)pos.Value)[1];
                    posList.Add(pos);

                    // The rebuilt node holds just [IN value, PT value, Q value], the order Compile
                    // indexes with 0, 1 and 2.
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, posList);

                case OperatorEnum.intNumber:
                    var1 = TypeEnum.TypeInt;
                    if (!TypeCompatibility(type, var1))
                    {
                        // Accepted in any numeric context. The digits are converted to an int
                        // here, and Compile later widens the value to double.
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Convert.ToInt32((string)equation.Value));
                    }
                    break;

                case OperatorEnum.doubleNumber:
                    var1 = TypeEnum.TypeDouble;
                    if (!TypeCompatibility(type, var1))
                    {
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Convert.ToDouble((string)equation.Value));
                    }
                    break;

                case OperatorEnum.booleanNumber:
                    // In a bool context the value is kept if already a bool. Otherwise "0" gives
                    // false, "1" gives true, any casing of "true" gives true, and every other
                    // string gives false.
                    if (type == TypeEnum.TypeBool)
                    {
                        if (equation.Value.GetType().Equals(typeof(bool)))
                        {
                            return equation;
                        }
                        if (equation.Value.GetType().Equals(typeof(string)))
                        {
                            if ((string)equation.Value == "0")
                            {
                                return new KeyValuePair<OperatorEnum, object>(equation.Key, false);
                            }
                            if ((string)equation.Value == "1")
                            {
                                return new KeyValuePair<OperatorEnum, object>(equation.Key, true);
                            }
                            if (((string)equation.Value).ToLower() == "true")
                            {
                                return new KeyValuePair<OperatorEnum, object>(equation.Key, true);
                            }
                            return new KeyValuePair<OperatorEnum, object>(equation.Key, false);
                        }
                    }
                    else
                    {
                        // In any other context the token is relabelled as an int literal. A "1"
                        // assigned to a double becomes intNumber 1, while text such as "TRUE"
                        // makes Convert.ToInt32 throw a FormatException.
                        return new KeyValuePair<OperatorEnum, object>(OperatorEnum.intNumber, Convert.ToInt32((string)equation.Value));
                    }
                    break;

                case OperatorEnum.variable:
                    var1 = ((Variable)equation.Value).Type;
                    if (!TypeCompatibility(type, var1))
                    {
                        // An int variable is accepted where a double is expected, and a bool
                        // variable there throws. The node keeps its key and Variable object.
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, equation.Value);
                    }
                    break;
                case OperatorEnum.commentary:
                    // A comment yields a null value, which the list overload drops and the
                    // constructor rejects when it is the whole line.
                    return new KeyValuePair<OperatorEnum, object>(OperatorEnum.unknown, null);
            }
            // Reached by every break above, meaning a type mismatch, and by any key the switch
            // does not list.
            throw new System.Exception();
        }

        /// <summary>
        /// Checks each item with the same expected type and leaves out items whose checked value is
        /// null (comments). An empty input returns an empty list.
        /// </summary>
        private List<KeyValuePair<OperatorEnum, object>> Check(List<KeyValuePair<OperatorEnum, object>> equation, TypeEnum type)
        {
            List<KeyValuePair<OperatorEnum, object>> posList = new List<KeyValuePair<OperatorEnum, object>>();
            foreach (KeyValuePair<OperatorEnum, object> var in equation)
            {
                KeyValuePair<OperatorEnum, object> pos = Check(var, type);
                if (pos.Value == null)
                {
                    continue;
                }
                posList.Add(pos);
            }
            return posList;
        }

        /// <summary>
        /// Returns false when the types fit and true when they clash, and callers go ahead only on
        /// false. Equal types fit, and any two of Int, Long and Double fit, so (Double, Int) gives
        /// false. (Double, Bool) and (TypeNull, Bool) give true.
        /// </summary>
        private bool TypeCompatibility(TypeEnum currentType, TypeEnum equationType)
        {
            if (currentType == equationType)
            {
                return false;
            }
            if (currentType == TypeEnum.TypeInt || currentType == TypeEnum.TypeLong || currentType == TypeEnum.TypeDouble)
            {
                if (equationType == TypeEnum.TypeInt || equationType == TypeEnum.TypeLong || equationType == TypeEnum.TypeDouble)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the operator network for the checked tree and keeps nothing but the subscriptions
        /// it creates. It relies on the constructor having run Check, and it uses Sequence when the
        /// line is an IF.
        /// </summary>
        public void Compile()
        {
            Compile(EquationExp);
        }

        /// <summary>
        /// Returns the operator that produces this node's value for its parent. Statement nodes
        /// (assignment and IF) wire themselves up and return null. An unhandled key or variable
        /// type reaches the final throw.
        /// </summary>
        private object Compile(KeyValuePair<OperatorEnum, object> equation)
        {
            OperatorEnum op = equation.Key;
            switch (op)
            {
                case OperatorEnum.assignment:
                    List<KeyValuePair<OperatorEnum, object>> assignment_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    var type = ((Variable)assignment_list[0].Value).Type;

                    KeyValuePair<OperatorEnum, object> assignment_l = assignment_list[0];

                    // A bool target gets a bool Output. Int, long and double targets all share a
                    // double Output, so the right side must compile to a double operator.
                    switch (type)
                    {
                        case TypeEnum.TypeBool:
                            Output<bool> outputBool = new Output<bool>();
                            // The target Variable is registered with the Output, and the compiled
                            // right side becomes the Output's input.
                            outputBool.Subscribe((Variable)assignment_l.Value);
                            outputBool.AddInput((Operator<bool>)Compile(assignment_list[1]));
                            return null;

                        case TypeEnum.TypeDouble:
                        case TypeEnum.TypeLong:
                        case TypeEnum.TypeInt:
                            Output<double> output = new Output<double>();
                            output.Subscribe((Variable)assignment_l.Value);
                            output.AddInput((Operator<double>)Compile(assignment_list[1]));
                            return null;
                    }
                    break;

                case OperatorEnum.ifFunc:
                    // The IF operator receives the body sequence stored during Check, and the
                    // compiled bool condition is added as its input.
                    Operator<bool> operationIf = new IF(Sequence);
                    operationIf.AddInput((Operator<bool>)Compile((KeyValuePair<OperatorEnum, object>)equation.Value));
                    return null;

                case OperatorEnum.equal:
                    List<KeyValuePair<OperatorEnum, object>> equal_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Comparator<double> operationEqual = new Equal();
                    List<Operator<double>> equal_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(equal_list[0]),
                        (Operator<double>)Compile(equal_list[1]),
                    };
                    // Both operands are compiled as double operators first, in list order.
                    // Whatever AddInputs returns becomes this node's operator for the parent. The
                    // other five comparisons follow the same pattern.
                    return ((Equal)operationEqual).AddInputs(equal_operators[0], equal_operators[1]);

                case OperatorEnum.different:
                    List<KeyValuePair<OperatorEnum, object>> different_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Comparator<double> operationDifferent = new Different();
                    List<Operator<double>> differents_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(different_list[0]),
                        (Operator<double>)Compile(different_list[1]),
                    };
                    return ((Different)operationDifferent).AddInputs(differents_operators[0], differents_operators[1]);

                case OperatorEnum.lessThan:
                    List<KeyValuePair<OperatorEnum, object>> lessThan_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Comparator<double> operationLessThan = new LessThan();
                    List<Operator<double>> lessThan_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(lessThan_list[0]),
                        (Operator<double>)Compile(lessThan_list[1]),
                    };
                    return ((LessThan)operationLessThan).AddInputs(lessThan_operators[0], lessThan_operators[1]);

                case OperatorEnum.greaterThan:
                    List<KeyValuePair<OperatorEnum, object>> greaterThan_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Comparator<double> operationGreaterThan = new GreaterThan();
                    List<Operator<double>> greaterThan_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(greaterThan_list[0]),
                        (Operator<double>)Compile(greaterThan_list[1]),
                    };
                    return ((GreaterThan)operationGreaterThan).AddInputs(greaterThan_operators[0], greaterThan_operators[1]);

                case OperatorEnum.lessThanOrEqual:
                    List<KeyValuePair<OperatorEnum, object>> lessThanOrEqual_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Comparator<double> operationLessThanOrEqual = new LessThanOrEqual();
                    List<Operator<double>> lessThanOrEqual_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(lessThanOrEqual_list[0]),
                        (Operator<double>)Compile(lessThanOrEqual_list[1]),
                    };
                    return ((LessThanOrEqual)operationLessThanOrEqual).AddInputs(lessThanOrEqual_operators[0], lessThanOrEqual_operators[1]);

                case OperatorEnum.greaterThanOrEqual:
                    List<KeyValuePair<OperatorEnum, object>> greaterThanOrEqual_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Comparator<double> operationGreaterThanOrEqual = new GreaterThanOrEqual();
                    List<Operator<double>> greaterThanOrEqual_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(greaterThanOrEqual_list[0]),
                        (Operator<double>)Compile(greaterThanOrEqual_list[1]),
                    };
                    return ((GreaterThanOrEqual)operationGreaterThanOrEqual).AddInputs(greaterThanOrEqual_operators[0], greaterThanOrEqual_operators[1]);

                // RE, FE and NOT each wrap exactly one compiled bool operand.
                case OperatorEnum.re:
                    KeyValuePair<OperatorEnum, object> operandRe = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    Operator<bool> operationRe = new Re();
                    operationRe.AddInput((Operator<bool>)Compile(operandRe));
                    return operationRe;

                case OperatorEnum.fe:
                    KeyValuePair<OperatorEnum, object> operandFe = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    Operator<bool> operationFe = new Fe();
                    operationFe.AddInput((Operator<bool>)Compile(operandFe));
                    return operationFe;

                case OperatorEnum.not:
                    KeyValuePair<OperatorEnum, object> operandNot = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    Operator<bool> operationNot = new Not();
                    operationNot.AddInput((Operator<bool>)Compile(operandNot));
                    return operationNot;

                // Every operand is added as an input in list order, so "a OR b OR c" gives one Or
                // with three inputs. AND, NAND, NOR, XOR and XNOR are built the same way.
                case OperatorEnum.or:
                    List<KeyValuePair<OperatorEnum, object>> or_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationOr = new Or();
                    foreach (KeyValuePair<OperatorEnum, object> or_operand in or_list)
                    {
                        operationOr.AddInput((Operator<bool>)Compile(or_operand));
                    }
                    return operationOr;

                case OperatorEnum.nor:
                    List<KeyValuePair<OperatorEnum, object>> nor_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationNor = new Nor();
                    foreach (KeyValuePair<OperatorEnum, object> nor_operand in nor_list)
                    {
                        operationNor.AddInput((Operator<bool>)Compile(nor_operand));
                    }
                    return operationNor;

                case OperatorEnum.and:
                    List<KeyValuePair<OperatorEnum, object>> and_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationAnd = new And();
                    foreach (KeyValuePair<OperatorEnum, object> and_operand in and_list)
                    {
                        operationAnd.AddInput((Operator<bool>)Compile(and_operand));
                    }
                    return operationAnd;

                case OperatorEnum.nand:
                    List<KeyValuePair<OperatorEnum, object>> nand_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationNand = new Nand();
                    foreach (KeyValuePair<OperatorEnum, object> nand_operand in nand_list)
                    {
                        operationNand.AddInput((Operator<bool>)Compile(nand_operand));
                    }
                    return operationNand;

                case OperatorEnum.xor:
                    List<KeyValuePair<OperatorEnum, object>> xor_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationXor = new Xor();
                    foreach (KeyValuePair<OperatorEnum, object> xor_operand in xor_list)
                    {
                        operationXor.AddInput((Operator<bool>)Compile(xor_operand));
                    }
                    return operationXor;

                case OperatorEnum.xnor:
                    List<KeyValuePair<OperatorEnum, object>> xnor_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationXnor = new Xnor();
                    foreach (KeyValuePair<OperatorEnum, object> xnor_operand in xnor_list)
                    {
                        operationXnor.AddInput((Operator<bool>)Compile(xnor_operand));
                    }
                    return operationXnor;

                case OperatorEnum.plus:
                    List<KeyValuePair<OperatorEnum, object>> add_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<double> operationAdd = new Addition();
                    foreach (KeyValuePair<OperatorEnum, object> add_operand in add_list)
                    {
                        operationAdd.AddInput((Operator<double>)Compile(add_operand));
                    }
                    return operationAdd;

                case OperatorEnum.minus:
                    List<KeyValuePair<OperatorEnum, object>> sub_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    // The first operand goes to an Addition. Every later operand goes to a
                    // Subtraction node, which is then added to the same Addition as its last
                    // input. For "a - b - c", the Addition receives a and the Subtraction holding
                    // b and c.
                    Operator<double> operationSubSub = new Subtraction();
                    Operator<double> operationSubAdd = new Addition();
                    int sub_index = 0;
                    foreach (KeyValuePair<OperatorEnum, object> sub_operand in sub_list)
                    {
                        // The first operand is picked out by its position, since a later operand
                        // may equal it.
                        if (sub_index++ == 0)
                        {
                            operationSubAdd.AddInput((Operator<double>)Compile(sub_operand));
                        }
                        else
                        {
                            operationSubSub.AddInput((Operator<double>)Compile(sub_operand));
                        }
                    }
                    operationSubAdd.AddInput(operationSubSub);
                    return operationSubAdd;
                case OperatorEnum.mul:
                    List<KeyValuePair<OperatorEnum, object>> mul_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<double> operationMul = new Multiplication();
                    foreach (KeyValuePair<OperatorEnum, object> mul_operand in mul_list)
                    {
                        operationMul.AddInput((Operator<double>)Compile(mul_operand));
                    }
                    return operationMul;

                case OperatorEnum.div:
                    List<KeyValuePair<OperatorEnum, object>> div_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    // Same layout as minus: the first argument feeds a Multiplication, and the
                    // rest feed a Division node, which becomes that Multiplication's last input.
                    Operator<double> operationDivDiv = new Division();
                    Operator<double> operationDivMul = new Multiplication();
                    int div_index = 0;
                    foreach (KeyValuePair<OperatorEnum, object> div_operand in div_list)
                    {
                        if (div_index++ == 0)
                        {
                            operationDivMul.AddInput((Operator<double>)Compile(div_operand));
                        }
                        else
                        {
                            operationDivDiv.AddInput((Operator<double>)Compile(div_operand));
                        }
                    }
                    operationDivMul.AddInput(operationDivDiv);
                    return operationDivMul;

                // Round and square brackets produce no operator of their own and return the
                // operator of their content.
                case OperatorEnum.parenthesis:
                    return Compile((KeyValuePair<OperatorEnum, object>)equation.Value);

                case OperatorEnum.brackets:
                    return Compile((KeyValuePair<OperatorEnum, object>)equation.Value);

                case OperatorEnum.ton:
                    Operator<bool> operationTon = new Ton();
                    // IN, item 0, is the Ton's first input and must compile to a bool operator.
                    operationTon.AddInput((Operator<bool>)Compile(((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[0]));

                    // Q
                    Output<bool> operationQ = new Output<bool>();
                    // Q, item 2, is a Variable registered with a bool Output that is fed by the
                    // Ton, so the timer's result is written to that variable.
                    KeyValuePair<OperatorEnum, object> Q = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[2];
                    operationQ.Subscribe((Variable)Q.Value);
                    operationQ.AddInput(operationTon);

                    // PT
                    KeyValuePair<OperatorEnum, object> PT = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[1];
                    // PT, item 1, reaches the Ton through a ushort Output, added after IN as its
                    // second input. It is either a time literal, turned into a constant, or a
                    // variable read through an input.
                    Output<ushort> operationPT = new Output<ushort>();
                    if (PT.Key.Equals(OperatorEnum.time))
                    {
                        ushort time = 0;
                        try
                        {
                            // The "ms" test must come first, since "t#5ms" also ends with "s".
                            // Reversed, it would strip only the "s" and leave "5m", which does not
                            // convert.
                            if (((string)PT.Value).EndsWith("ms"))
                            {
                                time = Convert.ToUInt16(((string)PT.Value).Replace("t#", "").Replace("ms", ""));
                            }
                            else if (((string)PT.Value).EndsWith("s"))
                            {
                                // Seconds are scaled to milliseconds: "t#3s" gives 3000. The
                                // product is an int, so "t#70s" gives 70000, which fails the outer
                                // ToUInt16.
                                time = Convert.ToUInt16(Convert.ToUInt16(((string)PT.Value).Replace("t#", "").Replace("s", "")) * 1000);
                            }
                        }
                        catch (OverflowException)
                        {
                            // Only an overflow, that is a value above 65535 ms, is turned into
                            // SimFormatException. Other conversion errors pass up unchanged.
                            throw new SimFormatException(_expression, Language.CurrentLanguage.ToString(TextEnum.SimErrTimer));
                        }
                        Constant<ushort> operationConst = new Constant<ushort>(time);
                        // The constant is registered with this equation like every other constant,
                        // so Update reaches it.
                        this.Subscribe(operationConst);
                        operationPT.AddInput(operationConst);
                    }
                    else
                    {
                        // A variable PT is read through a ushort Input registered with both this
                        // equation and the variable.
                        Variable item = (Variable)PT.Value;
                        Input<ushort> inputPT = new Input<ushort>();
                        this.Subscribe(inputPT);
                        item.Subscribe(inputPT);
                        operationPT.AddInput(inputPT);
                    }

                    ((Ton)operationTon).AddInput(operationPT);

                    return operationTon;

                case OperatorEnum.intNumber:
                case OperatorEnum.doubleNumber:
                    // After Check the value is a boxed int or double, and both widen to a double
                    // constant.
                    Operator<double> operationDoubleVal = new Constant<double>(Convert.ToDouble(equation.Value));
                    this.Subscribe((Constant<double>)operationDoubleVal);
                    return operationDoubleVal;

                case OperatorEnum.booleanNumber:
                    // The cast relies on Check. In a bool context the value is a bool, and
                    // elsewhere the token was relabelled intNumber and handled above.
                    Operator<bool> operationBoolVal = new Constant<bool>((bool)equation.Value);
                    this.Subscribe((Constant<bool>)operationBoolVal);
                    return operationBoolVal;

                case OperatorEnum.variable:
                    Variable variable = (Variable)equation.Value;
                    // A bool variable is read through a bool Input. Int, long and double variables
                    // share a double Input, matching the double operators used for arithmetic and
                    // comparisons.
                    switch (variable.Type)
                    {
                        case TypeEnum.TypeBool:
                            Operator<bool> operationBoolIn = new Input<bool>();
                            this.Subscribe((Input<bool>)operationBoolIn);
                            // The Input is registered with both this equation and the variable, so
                            // it can be reached from either side.
                            variable.Subscribe((Input<bool>)operationBoolIn);
                            return operationBoolIn;
                        case TypeEnum.TypeDouble:
                        case TypeEnum.TypeLong:
                        case TypeEnum.TypeInt:
                            Operator<double> operationDoubleIn = new Input<double>();
                            this.Subscribe((Input<double>)operationDoubleIn);
                            variable.Subscribe((Input<double>)operationDoubleIn);
                            return operationDoubleIn;
                    }
                    // A variable of any other type falls through to the throw below.
                    break;
            }
            throw new Exception("[compilation] ERROR");
        }

        /// <summary>
        /// Passes this equation to every registered observer, meaning the constants and inputs
        /// Compile created. Before the first Subscribe the set is null and nothing happens.
        /// </summary>
        public void Update()
        {
            if (observers != null)
            {
                foreach (IObserver<Object> observer in observers)
                {
                    observer.OnNext(this);
                }
            }
        }

        /// <summary>
        /// The set is created on first use, and an observer already present is not added twice.
        /// </summary>
        public IDisposable Subscribe(IObserver<Object> observer)
        {
            if (observers == null)
            {
                observers = new HashSet<IObserver<object>>();
            }
            if (!observers.Contains(observer))
            {
                observers.Add(observer);
            }
            // The returned Unsubscriber is given the shared set together with the observer.
            return new Unsubscriber<object>(observers, observer);

        }
    }
}
