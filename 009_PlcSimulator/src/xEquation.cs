using System;
using System.Linq;
using System.Collections.Generic;

namespace PlcSimulator
{
    using LanguageClass;
    using ParserClass;
    using Type;

    /// <summary>
    /// Holds one parsed, name-resolved and type-checked logic line and turns it into a network of
    /// live blocks. Every constant and input block it creates subscribes to this equation, so
    /// Update() reaches all of them.
    /// </summary>
    internal class xEquation : Equation, IObservable<object>
    {
        private List<Equation> Sequence;

        private HashSet<IObserver<object>> observers;

        /// <summary>
        /// The tree is checked with no expected type. Check yields a null value for a comment-only
        /// or empty line, and such a line is refused here rather than kept as an empty equation.
        /// </summary>
        internal xEquation(string expression) : base(expression)
        {
            Sequence = null;
            this._equationExp = Check(Parse(expression), TypeEnum.Undefined);
            // A Block whose checked contents did not reduce to exactly one element comes back as
            // EOF with a null value, so it ends up here as well.
            if (((KeyValuePair<OperatorEnum, object>)this.EquationExp).Value == null) throw new SimNullEquationException();
            return;
        }

        /// <summary>
        /// Builds the grammar for one line. Word operators carry surrounding spaces so that a name
        /// such as "ANDY" is not split on "AND".
        /// </summary>
        protected override KeyValuePair<OperatorEnum, object> Parse(string expression)
        {
            Parser1<Equation.OperatorEnum> parser = new Parser1<OperatorEnum>(Equation.OperatorEnum.Constr_var);

            // Separators
            parser.AddSeparator(Equation.OperatorEnum.Xor, " XOR ");
            parser.AddSeparator(Equation.OperatorEnum.Xnor, " XNOR ");
            parser.AddSeparator(Equation.OperatorEnum.AND, " AND ");
            parser.AddSeparator(Equation.OperatorEnum.Nand, " NAND ");
            parser.AddSeparator(Equation.OperatorEnum.OR, " OR ");
            parser.AddSeparator(Equation.OperatorEnum.Nor, " NOR ");
            parser.AddSeparator(Equation.OperatorEnum.Addition, "+");
            parser.AddSeparator(Equation.OperatorEnum.Subtraction, "-");
            parser.AddSeparator(Equation.OperatorEnum.Equal, "=");
            parser.AddSeparator(Equation.OperatorEnum.Different, "<>");
            parser.AddSeparator(Equation.OperatorEnum.Lt_Eq, "<=");
            parser.AddSeparator(Equation.OperatorEnum.Gt_Eq, ">=");
            parser.AddSeparator(Equation.OperatorEnum.Lt, "<");
            parser.AddSeparator(Equation.OperatorEnum.Gt, ">");
            parser.AddSeparator(Equation.OperatorEnum.Assignement, ":=");
            parser.AddSeparator(Equation.OperatorEnum.Line, ";");
            parser.AddSeparator(Equation.OperatorEnum.Then, "THEN");

            // Framings
            parser.AddFraming(Equation.OperatorEnum.Comment, "(*", "*)");
            // IF is a framing up to END_IF, and THEN is a separator inside it. Check expects the
            // IF body to be a Then node whose first element is the condition.
            parser.AddFraming(Equation.OperatorEnum.IF, "IF", "END_IF");
            parser.AddFraming(Equation.OperatorEnum.Multiplication, "MUL(", ")");
            parser.AddFraming(Equation.OperatorEnum.Division, "DIV(", ")");
            parser.AddFraming(Equation.OperatorEnum.NOT, "NOT(", ")");
            parser.AddFraming(Equation.OperatorEnum.RE, "RE(", ")");
            parser.AddFraming(Equation.OperatorEnum.FE, "FE(", ")");
            // Plain brackets are registered after the named framings that also end in ")", such as
            // MUL(, DIV(, NOT(, RE( and FE(.
            parser.AddFraming(Equation.OperatorEnum.Brackets, "(", ")");
            parser.AddFraming(Equation.OperatorEnum.Square, "[", "]");

            // Functions
            parser.AddFunction(Equation.OperatorEnum.NOT, "NOT ");
            // The timer is written as "TON_" followed by its parameter text. That text stays a
            // string here and is parsed by SetReferences with its own grammar.
            parser.AddFunction(Equation.OperatorEnum.TON, "TON_");
            parser.AddFunction(Equation.OperatorEnum.RE, "RE ");
            parser.AddFunction(Equation.OperatorEnum.FE, "FE ");

            // Variables
            parser.AddVariable(Equation.OperatorEnum.bool_ConstrVar, "TRUE");
            parser.AddVariable(Equation.OperatorEnum.bool_ConstrVar, "FALSE");
            parser.AddVariable(Equation.OperatorEnum.bool_ConstrVar, "True");
            parser.AddVariable(Equation.OperatorEnum.bool_ConstrVar, "False");
            parser.AddVariable(Equation.OperatorEnum.bool_ConstrVar, "true");
            parser.AddVariable(Equation.OperatorEnum.bool_ConstrVar, "false");
            // A lone 0 or 1 is also read as a boolean literal. Check turns it into false or true,
            // or into an int when the target is not boolean.
            parser.AddVariable(Equation.OperatorEnum.bool_ConstrVar, "[0&1]");
            parser.AddVariable(Equation.OperatorEnum.int_ConstrVar, "+[0-9]");
            // Decimals are digits, a dot, then digits, so ".5" and "5." do not match this pattern.
            parser.AddVariable(Equation.OperatorEnum.dbl_ConstrVar, "+[0-9]&.&+[0-9]");

            // Blank
            parser.AddBlank(" ");

            return parser.Parse(expression);
        }

        /// <summary>
        /// Strips block comments in place, since the caller's list is modified, and then returns
        /// one entry per input line, keyed by its index. Line indices are kept so that positions
        /// still match the source after stripping.
        /// </summary>
        internal static Dictionary<int, List<Equation>> SetSequence(List<string> lines, Dictionary<string, Variable> variables)
        {
            string error = "";
            KeyValuePair<int, int> curs;
            KeyValuePair<int, int> close;
            int index = 0;
            int line = 0;

            // Each pass removes one "(* ... *)" pair. Nesting is not tracked: the first "*)" after
            // an opening closes it.
            while (true)
            {
                curs = FindNext(lines, "(*", line, index);
                if (curs.Key < 0) break;
                // The closing search starts two characters past the opener, so the "*" of "(*"
                // cannot pair with a following ")" to form "(*)".
                index = curs.Value + 2;
                line = curs.Key;
                close = FindNext(lines, "*)", line, index);
                // An opener with no closer anywhere after it stops the whole load.
                if (close.Key < 0) throw new System.Exception("XXX");
                line = close.Key;
                if (curs.Key == close.Key)
                {
                    // On a single line the text after the comment slides back to the opener's
                    // column, so the next search restarts there and catches a comment that follows
                    // straight after. For example, "a(*x*)b(*y*)" first becomes "ab(*y*)" and the
                    // search resumes at column 1.
                    index = curs.Value;
                    lines[curs.Key] = lines[curs.Key].Substring(0, curs.Value) +
                        lines[curs.Key].Substring(close.Value + 2, lines[curs.Key].Length - close.Value - 2);
                    continue;
                }
                // A comment that spans lines keeps the text before the opener and the text after
                // the closer. The lines in between become empty but stay in the list, so the
                // indices do not shift.
                index = 0;
                lines[curs.Key] = lines[curs.Key].Substring(0, curs.Value);
                lines[close.Key] = lines[close.Key].Substring(close.Value + 2, lines[close.Key].Length - close.Value - 2);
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
                // Empty lines, including lines blanked by comment stripping, still get an entry
                // with an empty operation list.
                if (!string.IsNullOrEmpty(lines[lineIndex]))
                {
                    curs = FindNext(lines, ";", lineIndex, start);
                }
                sequence.Add(lineIndex, lineOperations);
            }

            if (error != "")
            {
                throw new SimErrorEquationException(error);
            }

            return sequence;
        }

        /// <summary>
        /// Returns (line, column) of the first occurrence at or after the given position, or (-1,
        /// -1) if there is none. The start column applies only to the first line searched; later
        /// lines are searched from column 0.
        /// </summary>
        private static KeyValuePair<int, int> FindNext(List<string> lines, string str, int line, int index)
        {
            for (int j = line; j < lines.Count; j++)
            {
                index = lines[j].IndexOf(str, index);
                if (index < 0)
                {
                    index = 0;
                    continue;
                }
                return new KeyValuePair<int, int>(j, index);
            }
            return new KeyValuePair<int, int>(-1, -1);
        }

        /// <summary>
        /// Replaces every variable name in the parse tree with its Variable object. Literals and
        /// timer keywords pass through unchanged. Any node shape not handled here throws.
        /// </summary>
        internal static KeyValuePair<OperatorEnum, object> SetReferences(Dictionary<string, Variable> variables, KeyValuePair<OperatorEnum, object> equation)
        {
            if (equation.Key.Equals(Equation.OperatorEnum.Comment))
            {
                return equation;
            }
            if (equation.Key.Equals(Equation.OperatorEnum.bool_ConstrVar) ||
                equation.Key.Equals(Equation.OperatorEnum.int_ConstrVar) ||
                equation.Key.Equals(Equation.OperatorEnum.dbl_ConstrVar) ||
                equation.Key.Equals(OperatorEnum.IN) ||
                equation.Key.Equals(OperatorEnum.PT) ||
                equation.Key.Equals(OperatorEnum.Q) ||
                equation.Key.Equals(OperatorEnum.Time))
            {
                return equation;
            }
            if (equation.Key.Equals(Equation.OperatorEnum.TON))
            {
                // A timer still holding raw text has it parsed here. Only the part between the
                // first "(" and the last ")" is kept, for example "TON_(IN := a, PT := t#5s, Q :=
                // b)" gives "IN := a, PT := t#5s, Q := b".
                if (((KeyValuePair<Equation.OperatorEnum, object>)equation.Value).Value.GetType().Equals(typeof(string)))
                {
                    string parameters = (string)((KeyValuePair<Equation.OperatorEnum, object>)equation.Value).Value;
                    int s = parameters.IndexOf("(");
                    int e = parameters.LastIndexOf(")");
                    parameters = parameters.Substring(s + 1, (e - s) - 1);
                    Parser1<OperatorEnum> parser = new Parser1<OperatorEnum>(OperatorEnum.Constr_var);
                    parser.AddSeparator(OperatorEnum.Arrow, "=>");
                    parser.AddSeparator(OperatorEnum.Assignement, ":=");
                    parser.AddSeparator(OperatorEnum.Comma, ",");
                    parser.AddVariable(OperatorEnum.IN, "IN");
                    parser.AddVariable(OperatorEnum.PT, "PT");
                    parser.AddVariable(OperatorEnum.Q, "Q");
                    // Preset times are "t#" followed by digits and "ms" or "s". The matched text
                    // is kept as a string and converted only in Compile.
                    parser.AddVariable(OperatorEnum.Time, "t#&+[0-9]&ms");
                    parser.AddVariable(OperatorEnum.Time, "t#&+[0-9]&s");
                    parser.AddBlank(" ");
                    KeyValuePair<OperatorEnum, object> ope = parser.Parse(parameters);
                    // The parameter tree is resolved in turn, so the names on the right of each
                    // ":=" become Variables.
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, SetReferences(variables, ope));
                }
            }
            if (equation.Key.Equals(OperatorEnum.Constr_var))
            {
                Variable variable = SetReferences(variables, (string)equation.Value);
                return new KeyValuePair<OperatorEnum, object>(OperatorEnum.Constr_var, variable);
            }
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
        /// An unknown name always throws, so no node reaches Check with an unresolved name.
        /// </summary>
        static private Variable SetReferences(Dictionary<string, Variable> variables, string name)
        {
            if (variables.ContainsKey(name))
            {
                return variables[name];
            }
            List<string> paramMessage = new List<string>();
            paramMessage.Add(Language.CurrentLanguage.ToString(LanguageClass.TextEnum.SimulObj_VarNotFound));
            paramMessage.Add(name);
            throw new System.Exception();
        }

        /// <summary>
        /// Validates the node against the type its context expects and rewrites literals into typed
        /// values. A null value in the result marks a node to drop, and any combination not
        /// accepted throws.
        /// </summary>
        private KeyValuePair<OperatorEnum, object> Check(KeyValuePair<OperatorEnum, object> equation, TypeEnum type)
        {
            TypeEnum var1;
            KeyValuePair<OperatorEnum, object> pos;
            List<KeyValuePair<OperatorEnum, object>> posList;

            var1 = TypeEnum.Undefined;

            switch (equation.Key)
            {
                // A block is accepted only when exactly one child survives once null-valued
                // children, such as comments, are dropped.
                case OperatorEnum.Block:
                   
                    posList = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, type);
                    
                    if (posList.Count == 1)
                    {
                        return posList.First();
                    }
                    return new KeyValuePair<OperatorEnum, object>(OperatorEnum.EOF, null);
                case OperatorEnum.Assignement:
                    posList = new List<KeyValuePair<OperatorEnum, object>>();
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[0];

                    if (!pos.Key.Equals(Equation.OperatorEnum.Constr_var))
                    {
                        List<string> paramMessage = new List<string>();
                        paramMessage.Add(Language.CurrentLanguage.ToString(LanguageClass.TextEnum.SimulObj_ExpectedVar));
                        paramMessage.Add("XXX");
                    }
                    posList.Add(pos);
                    // The target variable's type becomes the expected type of the right-hand side.
                    // An int target therefore accepts double or dint expressions, because numeric
                    // types are interchangeable.
                    type = ((Variable)pos.Value).Type;
                    pos = Check(((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[1], type);
                    posList.Add(pos);
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, posList);

                case OperatorEnum.IF:
                    KeyValuePair<OperatorEnum, object> then = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    then.Key.Equals(OperatorEnum.Then);
                    // Only the first element after THEN, the condition, is kept and checked as
                    // boolean. The rest of the IF body is not carried into the checked tree.
                    pos = ((List<KeyValuePair<OperatorEnum, object>>)then.Value)[0];
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, Check(pos, TypeEnum.Bool));

                case OperatorEnum.Equal:
                case OperatorEnum.Different:
                case OperatorEnum.Lt:
                case OperatorEnum.Gt:
                case OperatorEnum.Lt_Eq:
                case OperatorEnum.Gt_Eq:
                    // Operands of a comparison are always checked as numbers, while the comparison
                    // itself must sit where a boolean is expected.
                    var1 = TypeEnum.Double;
                    if (!TypeCompatibility(type, TypeEnum.Bool))
                    {
                        posList = new List<KeyValuePair<OperatorEnum, object>>();
                        // The operand list is checked in full twice, once for each side kept.
                        pos = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, var1)[0];
                        posList.Add(pos);
                        pos = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, var1)[1];
                        posList.Add(pos);
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, posList);
                    }
                    break;

                case OperatorEnum.RE:
                case OperatorEnum.FE:
                case OperatorEnum.NOT:
                    var1 = TypeEnum.Bool;
                    if (!TypeCompatibility(type, var1))
                    {
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((KeyValuePair<OperatorEnum, object>)equation.Value, var1));
                    }
                    break;
                case OperatorEnum.Xor:
                case OperatorEnum.Xnor:
                case OperatorEnum.OR:
                case OperatorEnum.Nor:
                case OperatorEnum.AND:
                case OperatorEnum.Nand:
                    var1 = TypeEnum.Bool;
                    if (!TypeCompatibility(type, var1))
                    {
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, var1));
                    }
                    break;

                case OperatorEnum.Addition:
                case OperatorEnum.Subtraction:
                    var1 = TypeEnum.Double;
                    if (!TypeCompatibility(type, var1))
                    {
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, var1));
                    }
                    break;
                // MUL( and DIV( set a type but return nothing here, so they reach the throw at the
                // end of Check.
                case OperatorEnum.Multiplication:
                case OperatorEnum.Division:
                    var1 = TypeEnum.Double;
                    break;

                case OperatorEnum.Brackets:
                    // A bracket around a comparison is rewritten as Square, so that comparisons
                    // inside boolean expressions go through the Square rule.
                    if (((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Equal) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Different) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Lt) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Gt) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Lt_Eq) ||
                        ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Gt_Eq))
                    {
                        return new KeyValuePair<OperatorEnum, object>(OperatorEnum.Square, Check((KeyValuePair<OperatorEnum, object>)equation.Value, type));
                    }
                    return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((KeyValuePair<OperatorEnum, object>)equation.Value, type));

                case OperatorEnum.Square:
                    var1 = TypeEnum.Bool;
                    if (!TypeCompatibility(type, var1))
                    {
                        if (((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Equal) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Different) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Lt) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Gt) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Lt_Eq) ||
                            ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.Gt_Eq))
                        {
                            return new KeyValuePair<OperatorEnum, object>(equation.Key, Check((KeyValuePair<OperatorEnum, object>)equation.Value, type));
                        }
                    }
                    // Square is accepted only around a comparison and only in a boolean context.
                    // Anything else throws.
                    throw new System.Exception();

                case OperatorEnum.TON:
                    then = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    // Timer parameters must be in the fixed order IN, PT, Q. Each one is an
                    // assignment, and element [1] takes its right-hand side, so the names written
                    // on the left are never looked at. The right-hand sides are not type-checked.
                    then.Key.Equals(OperatorEnum.Comma);

                    // IN
                    posList = new List<KeyValuePair<OperatorEnum, object>>();
                    pos = (KeyValuePair<OperatorEnum, object>)((List<KeyValuePair<OperatorEnum, object>>)then.Value)[0];
                    pos = (KeyValuePair<OperatorEnum, object>)((List<KeyValuePair<OperatorEnum, object>>)pos.Value)[1];
                    posList.Add(pos);

                    // PT
                    pos = (KeyValuePair<OperatorEnum, object>)((List<KeyValuePair<OperatorEnum, object>>)then.Value)[1];
                    pos = (KeyValuePair<OperatorEnum, object>)((List<KeyValuePair<OperatorEnum, object>>)pos.Value)[1];
                    posList.Add(pos);

                    // Q
                    pos = (KeyValuePair<OperatorEnum, object>)((List<KeyValuePair<OperatorEnum, object>>)then.Value)[2];
                    pos = (KeyValuePair<OperatorEnum, object>)((List<KeyValuePair<OperatorEnum, object>>)pos.Value)[1];
                    posList.Add(pos);

                    return new KeyValuePair<OperatorEnum, object>(equation.Key, posList);

                case OperatorEnum.int_ConstrVar:
                    var1 = TypeEnum.Int;
                    if (!TypeCompatibility(type, var1))
                    {
                        // An integer literal in a numeric context is converted to int here. In a
                        // boolean context it throws at the end.
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Convert.ToInt32((string)equation.Value));
                    }
                    break;

                case OperatorEnum.dbl_ConstrVar:
                    var1 = TypeEnum.Double;
                    if (!TypeCompatibility(type, var1))
                    {
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, Convert.ToDouble((string)equation.Value));
                    }
                    break;

                case OperatorEnum.bool_ConstrVar:
                    // In a boolean context "0"/"1" and any casing of "true" map to bool, and any
                    // other text becomes false. In a non-boolean context the text is read as an
                    // int, so "TRUE" there throws a FormatException.
                    if (type == TypeEnum.Bool)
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
                        return new KeyValuePair<OperatorEnum, object>(OperatorEnum.int_ConstrVar, Convert.ToInt32((string)equation.Value));
                    }
                    break;

                case OperatorEnum.Constr_var:
                    var1 = ((Variable)equation.Value).Type;
                    if (!TypeCompatibility(type, var1))
                    {
                        // A variable is accepted when its type matches the expected type, or when
                        // both types are numeric. It is never converted.
                        return new KeyValuePair<OperatorEnum, object>(equation.Key, equation.Value);
                    }
                    break;
                case OperatorEnum.Comment:
                    return new KeyValuePair<OperatorEnum, object>(Equation.OperatorEnum.EOF, null);
            }
            throw new System.Exception();
        }

        /// <summary>
        /// Checks every item against the same type and drops the items whose result carries a null
        /// value, which are comments and empty blocks.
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
        /// Returns false when the types fit and true when they do not, so every caller proceeds on
        /// false. Int, Dint and Double all fit each other, and Bool fits only Bool.
        /// </summary>
        private bool TypeCompatibility(TypeEnum currentType, TypeEnum equationType)
        {
            if (currentType == equationType)
            {
                return false;
            }
            if (currentType == TypeEnum.Int || currentType == TypeEnum.Dint || currentType == TypeEnum.Double)
            {
                if (equationType == TypeEnum.Int || equationType == TypeEnum.Dint || equationType == TypeEnum.Double)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the live block network for this line. Output, IF and assignment nodes attach
        /// themselves to their targets and return null. Expression nodes return their block to the
        /// parent.
        /// </summary>
        public void Compile()
        {
            Compile((KeyValuePair<OperatorEnum, object>)EquationExp);
        }

        private object Compile(KeyValuePair<OperatorEnum, object> equation)
        {
            OperatorEnum op = equation.Key;
            switch (op)
            {
                case OperatorEnum.Assignement:
                    List<KeyValuePair<OperatorEnum, object>> assignment_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    var type = ((Variable)assignment_list[0].Value).Type;

                    KeyValuePair<OperatorEnum, object> assignment_l = assignment_list[0];

                    switch (type)
                    {
                        case TypeEnum.Bool:
                            // A boolean target drives a bool output. All numeric targets share a
                            // double output.
                            Output<bool> outputBool = new Output<bool>();
                            outputBool.Subscribe((Variable)assignment_l.Value);
                            outputBool.AddInput((Operator<bool>)Compile(assignment_list[1]));
                            return null;

                        case TypeEnum.Double:
                        case TypeEnum.Dint:
                        case TypeEnum.Int:
                            Output<double> output = new Output<double>();
                            output.Subscribe((Variable)assignment_l.Value);
                            output.AddInput((Operator<double>)Compile(assignment_list[1]));
                            return null;
                    }
                    break;

                case OperatorEnum.IF:
                    // The IF block is given the Sequence field and the compiled condition.
                    Operator<bool> operationIf = new IF(Sequence);
                    operationIf.AddInput((Operator<bool>)Compile((KeyValuePair<OperatorEnum, object>)equation.Value));
                    return null;

                case OperatorEnum.Equal:
                    List<KeyValuePair<OperatorEnum, object>> equal_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationEqual = new Equal();
                    List<Operator<double>> equal_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(equal_list[0]),
                        (Operator<double>)Compile(equal_list[1]),
                    };
                    return ((Equal)operationEqual).AddInputs(equal_operators[0], equal_operators[1]);

                case OperatorEnum.Different:
                    List<KeyValuePair<OperatorEnum, object>> different_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationDifferent = new Different();
                    List<Operator<double>> differents_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(different_list[0]),
                        (Operator<double>)Compile(different_list[1]),
                    };
                    return ((Different)operationDifferent).AddInputs(differents_operators[0], differents_operators[1]);

                case OperatorEnum.Lt:
                    List<KeyValuePair<OperatorEnum, object>> lessThan_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationLessThan = new LessThan();
                    List<Operator<double>> lessThan_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(lessThan_list[0]),
                        (Operator<double>)Compile(lessThan_list[1]),
                    };
                    return ((LessThan)operationLessThan).AddInputs(lessThan_operators[0], lessThan_operators[1]);

                case OperatorEnum.Gt:
                    List<KeyValuePair<OperatorEnum, object>> greaterThan_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationGreaterThan = new GreaterThan();
                    List<Operator<double>> greaterThan_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(greaterThan_list[0]),
                        (Operator<double>)Compile(greaterThan_list[1]),
                    };
                    return ((GreaterThan)operationGreaterThan).AddInputs(greaterThan_operators[0], greaterThan_operators[1]);

                case OperatorEnum.Lt_Eq:
                    List<KeyValuePair<OperatorEnum, object>> lessThanOrEqual_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationLessThanOrEqual = new LessThanOrEqual();
                    List<Operator<double>> lessThanOrEqual_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(lessThanOrEqual_list[0]),
                        (Operator<double>)Compile(lessThanOrEqual_list[1]),
                    };
                    return ((LessThanOrEqual)operationLessThanOrEqual).AddInputs(lessThanOrEqual_operators[0], lessThanOrEqual_operators[1]);

                case OperatorEnum.Gt_Eq:
                    List<KeyValuePair<OperatorEnum, object>> greaterThanOrEqual_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationGreaterThanOrEqual = new GreaterThanOrEqual();
                    List<Operator<double>> greaterThanOrEqual_operators = new List<Operator<double>>()
                    { 
                        (Operator<double>)Compile(greaterThanOrEqual_list[0]),
                        (Operator<double>)Compile(greaterThanOrEqual_list[1]),
                    };
                    return ((GreaterThanOrEqual)operationGreaterThanOrEqual).AddInputs(greaterThanOrEqual_operators[0], greaterThanOrEqual_operators[1]);

                case OperatorEnum.RE:
                    KeyValuePair<OperatorEnum, object> operandRe = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    Operator<bool> operationRe = new Re();
                    operationRe.AddInput((Operator<bool>)Compile(operandRe));
                    return operationRe;

                case OperatorEnum.FE:
                    KeyValuePair<OperatorEnum, object> operandFe = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    Operator<bool> operationFe = new Fe();
                    operationFe.AddInput((Operator<bool>)Compile(operandFe));
                    return operationFe;

                case OperatorEnum.NOT:
                    KeyValuePair<OperatorEnum, object> operandNot = (KeyValuePair<OperatorEnum, object>)equation.Value;
                    Operator<bool> operationNot = new Not();
                    operationNot.AddInput((Operator<bool>)Compile(operandNot));
                    return operationNot;

                case OperatorEnum.OR:
                    List<KeyValuePair<OperatorEnum, object>> or_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationOr = new Or();
                    foreach (KeyValuePair<OperatorEnum, object> or_operand in or_list)
                    {
                        operationOr.AddInput((Operator<bool>)Compile(or_operand));
                    }
                    return operationOr;

                case OperatorEnum.Nor:
                    List<KeyValuePair<OperatorEnum, object>> nor_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationNor = new Nor();
                    foreach (KeyValuePair<OperatorEnum, object> nor_operand in nor_list)
                    {
                        operationNor.AddInput((Operator<bool>)Compile(nor_operand));
                    }
                    return operationNor;

                case OperatorEnum.AND:
                    List<KeyValuePair<OperatorEnum, object>> and_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationAnd = new And();
                    foreach (KeyValuePair<OperatorEnum, object> and_operand in and_list)
                    {
                        operationAnd.AddInput((Operator<bool>)Compile(and_operand));
                    }
                    return operationAnd;

                case OperatorEnum.Nand:
                    List<KeyValuePair<OperatorEnum, object>> nand_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationNand = new Nand();
                    foreach (KeyValuePair<OperatorEnum, object> nand_operand in nand_list)
                    {
                        operationNand.AddInput((Operator<bool>)Compile(nand_operand));
                    }
                    return operationNand;

                case OperatorEnum.Xor:
                    List<KeyValuePair<OperatorEnum, object>> xor_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationXor = new Xor();
                    foreach (KeyValuePair<OperatorEnum, object> xor_operand in xor_list)
                    {
                        operationXor.AddInput((Operator<bool>)Compile(xor_operand));
                    }
                    return operationXor;

                case OperatorEnum.Xnor:
                    List<KeyValuePair<OperatorEnum, object>> xnor_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<bool> operationXnor = new Xnor();
                    foreach (KeyValuePair<OperatorEnum, object> xnor_operand in xnor_list)
                    {
                        operationXnor.AddInput((Operator<bool>)Compile(xnor_operand));
                    }
                    return operationXnor;

                case OperatorEnum.Addition:
                    List<KeyValuePair<OperatorEnum, object>> add_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<double> operationAdd = new Addition();
                    foreach (KeyValuePair<OperatorEnum, object> add_operand in add_list)
                    {
                        operationAdd.AddInput((Operator<double>)Compile(add_operand));
                    }
                    return operationAdd;

                case OperatorEnum.Subtraction:
                    List<KeyValuePair<OperatorEnum, object>> sub_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    // For "a - b - c" the result is an Addition block fed with a and with a
                    // Subtraction block, and that Subtraction block is fed with b and c. Only the
                    // first operand goes to the Addition directly.
                    Operator<double> operationSubSub = new Subtraction();
                    Operator<double> operationSubAdd = new Addition();
                    foreach (KeyValuePair<OperatorEnum, object> sub_operand in sub_list)
                    {
                        // The first operand is picked out by value equality with the first list
                        // entry.
                        if (sub_operand.Equals(sub_list.First()))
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
                case OperatorEnum.Multiplication:
                    List<KeyValuePair<OperatorEnum, object>> mul_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    Operator<double> operationMul = new Multiplication();
                    foreach (KeyValuePair<OperatorEnum, object> mul_operand in mul_list)
                    {
                        operationMul.AddInput((Operator<double>)Compile(mul_operand));
                    }
                    return operationMul;

                case OperatorEnum.Division:
                    List<KeyValuePair<OperatorEnum, object>> div_list = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
                    // Built the same way as subtraction: the first operand feeds a Multiplication,
                    // and the remaining operands feed a Division block that is itself an input of
                    // that Multiplication.
                    Operator<double> operationDivDiv = new Division();
                    Operator<double> operationDivMul = new Multiplication();
                    foreach (KeyValuePair<OperatorEnum, object> div_operand in div_list)
                    {
                        if (div_operand.Equals(div_list.First()))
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

                // Brackets and Square add no block of their own; they compile to their content.
                case OperatorEnum.Brackets:
                    return Compile((KeyValuePair<OperatorEnum, object>)equation.Value);

                case OperatorEnum.Square:
                    return Compile((KeyValuePair<OperatorEnum, object>)equation.Value);

                case OperatorEnum.TON:
                    Operator<bool> operationTon = new Ton();
                    // Element [0] is IN, [1] is PT and [2] is Q, in the order fixed by Check.
                    operationTon.AddInput((Operator<bool>)Compile(((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[0]));

                    // Q
                    Output<bool> operationQ = new Output<bool>();
                    KeyValuePair<OperatorEnum, object> Q = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[2];
                    operationQ.Subscribe((Variable)Q.Value);
                    operationQ.AddInput(operationTon);

                    // PT
                    KeyValuePair<OperatorEnum, object> PT = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[1];
                    Output<ushort> operationPT = new Output<ushort>();
                    if (PT.Key.Equals(OperatorEnum.Time))
                    {
                        ushort time = 0;
                        try
                        {
                            // "ms" has to be tested before "s", because "ms" also ends in "s". For
                            // example, "t#500ms" gives 500 and "t#5s" gives 5 * 1000 = 5000.
                            if (((string)PT.Value).EndsWith("ms"))
                            {
                                time = Convert.ToUInt16(((string)PT.Value).Replace("t#", "").Replace("ms", ""));
                            }
                            else if (((string)PT.Value).EndsWith("s"))
                            {
                                time = (ushort)(Convert.ToUInt16(((string)PT.Value).Replace("t#", "").Replace("s", "")) * 1000);
                            }
                        }
                        catch (OverflowException)
                        {
                        }
                        // A literal preset becomes a constant block subscribed to this equation. A
                        // variable preset is fed through an input block that listens to both the
                        // equation and the variable.
                        Constant<ushort> operationConst = new Constant<ushort>(time);
                        this.Subscribe(operationConst);
                        operationPT.AddInput(operationConst);
                    }
                    else
                    {
                        Variable item = (Variable)PT.Value;
                        Input<ushort> inputPT = new Input<ushort>();
                        this.Subscribe(inputPT);
                        item.Subscribe(inputPT);
                        operationPT.AddInput(inputPT);
                    }

                    ((Ton)operationTon).AddInput(operationPT);

                    return operationTon;

                case OperatorEnum.int_ConstrVar:
                case OperatorEnum.dbl_ConstrVar:
                    // Integer and double literals both become double constants, which matches the
                    // double outputs used for all numeric types.
                    Operator<double> operationDoubleVal = new Constant<double>(Convert.ToDouble(equation.Value));
                    this.Subscribe((Constant<double>)operationDoubleVal);
                    return operationDoubleVal;

                case OperatorEnum.bool_ConstrVar:
                    Operator<bool> operationBoolVal = new Constant<bool>((bool)equation.Value);
                    this.Subscribe((Constant<bool>)operationBoolVal);
                    return operationBoolVal;

                case OperatorEnum.Constr_var:
                    Variable item2 = (Variable)equation.Value;
                    switch (item2.Type)
                    {
                        case TypeEnum.Bool:
                            // Each use of a variable gets its own input block. That block listens
                            // to the variable for value changes and to this equation for Update().
                            Operator<bool> operationBoolIn = new Input<bool>();
                            this.Subscribe((Input<bool>)operationBoolIn);
                            item2.Subscribe((Input<bool>)operationBoolIn);
                            return operationBoolIn;
                        case TypeEnum.Double:
                        case TypeEnum.Dint:
                        case TypeEnum.Int:
                            Operator<double> operationDoubleIn = new Input<double>();
                            this.Subscribe((Input<double>)operationDoubleIn);
                            item2.Subscribe((Input<double>)operationDoubleIn);
                            return operationDoubleIn;
                    }
                    break;
            }
            // Reached by node kinds Compile does not build, and by variable types other than Bool,
            // Int, Dint and Double.
            throw new Exception("[compilation] ERROR");
        }

        /// <summary>
        /// Pushes this equation to every subscribed block. Nothing happens before the first
        /// Subscribe.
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
        /// Adding the same observer twice has no effect. The returned handle removes the observer
        /// from this equation's set.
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
            return new Unsubscriber<object>(observers, observer);

        }
    }
}
