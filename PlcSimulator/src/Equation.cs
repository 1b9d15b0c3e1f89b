/*
 * Turns Structured Text into a network of simulator operators. Parse builds a tree of KeyValuePair
 * nodes tagged with OperatorEnum, SetReferences swaps declared variable names for their Variable
 * objects, and SetSequence splits the tree at ';' and builds one Equation per statement. Each
 * constructor type-checks and normalizes its statement through Check, and Compile then wires the
 * checked tree into operators, inputs, outputs and constants. Names must be resolved before
 * Equations are built, because Check rejects any name still held as text. Every constant and input
 * made by Compile subscribes to its Equation, so a later Update call reaches all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ParserClass;
using LanguageClass;
using Type;

namespace PlcSimulator
{
  /// <summary>
  /// Each instance holds one statement: its rebuilt source text for error messages, its checked
  /// tree, and, for an IF, the Equations of its body. It is also the source that Update uses to
  /// notify the constant and input nodes made by Compile.
  /// </summary>
  internal class Equation : IObservable<Object>
  {
    /// <summary>
    /// Tags every node of an expression tree. Parse produces most of them. Only the timer-argument
    /// grammar in SetReferences produces affectation, input, timeInput, output and time. Check
    /// produces unknown with a null value for nodes that are to be dropped.
    /// </summary>
    internal enum OperatorEnum
    {
      endLine,
      lineBreak,
      ifFunc,
      then,
      assignment,
      equal,
      different,
      lessThan,
      greaterThan,
      lessThanOrEqual,
      greaterThanOrEqual,
      not,
      or,
      nor,
      and,
      nand,
      xor,
      xnor,
      re,
      fe,
      plus,
      minus,
      mul,
      div,
      parenthesis,
      brackets,
      ton,
      doubleNumber,
      intNumber,
      booleanNumber,
      variable,
      comma,
      /// <summary>
      /// The "=&gt;" binding in a timer's argument list, as in Q =&gt; b.
      /// </summary>
      affectation,
      input,
      timeInput,
      output,
      time,
      commentary,
      unknown
    }

    /// <summary>
    /// The tree as Check returned it. A null Value marks a comment or a line that did not reduce to
    /// one part, and Compile skips it.
    /// </summary>
    private KeyValuePair<OperatorEnum, object> EquationExp;
    /// <summary>
    /// Source text rebuilt by ToString from the unchecked tree, used to label the exceptions thrown
    /// by Check and Compile.
    /// </summary>
    private readonly string equation;
    /// <summary>
    /// Equations of an IF body, assigned by Check. It stays null for any other statement.
    /// </summary>
    private List<Equation> Sequence;
    /// <summary>
    /// Created on the first Subscribe call. It holds the constants and inputs built by Compile, so
    /// Update can reach them.
    /// </summary>
    private HashSet<IObserver<Object>> observers;
    /// <summary>
    /// The text is rendered before Check runs, so any exception Check throws can quote the
    /// statement. Check starts with TypeNull as the expected type. Assignments, IF, timers and
    /// comments ignore that type, while a bare expression such as a AND b at top level fails,
    /// because no operator or literal accepts a TypeNull context.
    /// </summary>
    internal Equation(KeyValuePair<OperatorEnum, object> equation)
    {
      // Reset before Check, which assigns it when the statement is an IF.
      Sequence = null;
      this.equation = ToString(equation);
      this.EquationExp = this.Check(equation, TypeEnum.TypeNull);
    }

    /// <summary>
    /// Parses a whole program with the simulator's grammar, the Structured Text that the chart's
    /// translation writes: statements end with ';', IF ... THEN ... END_IF holds statements, MUL
    /// and DIV take their arguments separated by commas, TON_ takes its parameter text, and (* *)
    /// is a comment. The separator added last splits first.
    /// </summary>
    internal static KeyValuePair<OperatorEnum, object> Parse(string code)
    {
      Parser<OperatorEnum> parser = new Parser<OperatorEnum>(OperatorEnum.variable);
      // The logical keywords are registered with a space on each side, so they only match as
      // separate words and not inside a longer name.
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
      // Added after '=', so by the rule above an assignment splits before any equality inside its
      // right side.
      parser.AddSeparator(OperatorEnum.assignment, ":=");
      parser.AddSeparator(OperatorEnum.comma, ",");
      parser.AddSeparator(OperatorEnum.lineBreak, "\n");
      // Registered next to last, so a program splits into statements at ';' before any operator
      // inside a statement is considered.
      parser.AddSeparator(OperatorEnum.endLine, ";");
      parser.AddSeparator(OperatorEnum.then, "THEN");

      parser.AddFraming(OperatorEnum.commentary, "(*", "*)");
      parser.AddFraming(OperatorEnum.ifFunc, "IF", "END_IF");
      parser.AddFraming(OperatorEnum.mul, "MUL(", ")");
      parser.AddFraming(OperatorEnum.div, "DIV(", ")");
      // NOT, RE and FE are accepted both framed, as NOT(x), and as prefix functions, as NOT x.
      // Both spellings give the same tag, so later stages handle them alike.
      parser.AddFraming(OperatorEnum.not, "NOT(", ")");
      parser.AddFraming(OperatorEnum.re, "RE(", ")");
      parser.AddFraming(OperatorEnum.fe, "FE(", ")");
      parser.AddFraming(OperatorEnum.parenthesis, "(", ")");
      parser.AddFraming(OperatorEnum.brackets, "[", "]");

      parser.AddFunction(OperatorEnum.not, "NOT ");
      // TON_ is a function, so its parameter text is kept raw here. SetReferences parses it later
      // with the timer grammar.
      parser.AddFunction(OperatorEnum.ton, "TON_");
      parser.AddFunction(OperatorEnum.re, "RE ");
      parser.AddFunction(OperatorEnum.fe, "FE ");

      // Boolean words are accepted in three letter cases. The digit form arrives under the same
      // tag, and Check decides from the context whether it becomes a bool or an intNumber.
      foreach (string boolean in new[] { "TRUE", "FALSE", "True", "False", "true", "false", "[0&1]" })
        parser.AddVariable(OperatorEnum.booleanNumber, boolean);
      parser.AddVariable(OperatorEnum.intNumber, "+[0-9]");
      parser.AddVariable(OperatorEnum.doubleNumber, "+[0-9]&.&+[0-9]");

      // Spaces, carriage returns and tabs are registered as blanks, while the newline is a
      // separator, so line structure survives in the tree as lineBreak nodes.
      parser.AddBlank(" ");
      parser.AddBlank("\r");
      parser.AddBlank("\t");

      return parser.Parse(code);
    }

    /// <summary>
    /// Builds one Equation per statement, and is also called by Check for IF bodies. Every
    /// statement is attempted before anything is thrown. Errors from several statements are joined,
    /// one per line, into a single SimErrorEquationException. Statements that raise
    /// SimNullEquationException are left out without error.
    /// </summary>
    internal static List<Equation> SetSequence(KeyValuePair<OperatorEnum, object> code)
    {
      List<Equation> Sequence = new List<Equation>();
      // Each element of the returned set is a list of statement nodes. A tree with no ';' gives an
      // empty set, and the whole tree is then treated as a list holding one statement.
      HashSet<object> STs = Parser<OperatorEnum>.GetFirstsCategory(OperatorEnum.endLine, code);
      if (STs.Count == 0)
        STs.Add(new List<KeyValuePair<OperatorEnum, object>>() { code });

      string error = "";

      foreach (object equations in STs)
      {
        foreach (var equation in (List<KeyValuePair<OperatorEnum, object>>)equations)
        {
          try
          {
            Sequence.Add(new Equation(equation));
          }
          catch (SimNullEquationException) { }
          catch (SimErrorEquationException e)
          {
            error += e.Message + "\n";
          }
        }
      }

      if (error != "")
        throw new SimErrorEquationException(error);

      return Sequence;
    }

    /// <summary>
    /// Returns a copy of the tree in which each variable name found in the dictionary is replaced
    /// by its Variable object. A name that is not found keeps its text, which Check later reports
    /// as an unknown variable. Literals, comments and timer argument names are returned as they
    /// are. The input tree is not modified.
    /// </summary>
    internal static KeyValuePair<OperatorEnum, object> SetReferences(Dictionary<string, Variable> variables, KeyValuePair<OperatorEnum, object> equation)
    {

      if (equation.Key.Equals(OperatorEnum.commentary) ||
          equation.Key.Equals(OperatorEnum.booleanNumber) ||
          equation.Key.Equals(OperatorEnum.intNumber) ||
          equation.Key.Equals(OperatorEnum.doubleNumber) ||
          equation.Key.Equals(OperatorEnum.input) ||
          equation.Key.Equals(OperatorEnum.timeInput) ||
          equation.Key.Equals(OperatorEnum.output) ||
          equation.Key.Equals(OperatorEnum.time))
      {
        return equation;
      }

      // A timer whose argument is still raw text is parsed here with its own grammar. Only the
      // text between the first '(' and the last ')' is kept, e.g. "(IN := a, PT := t#5s, Q => b)"
      // keeps "IN := a, PT := t#5s, Q => b". That text splits at ',' into three arguments, and
      // each argument splits at ':=' or '=>'. The result then goes through the same name lookup.
      if (equation.Key.Equals(OperatorEnum.ton))
      {
        if (((KeyValuePair<OperatorEnum, object>)equation.Value).Value.GetType().Equals(typeof(string)))
        {
          string text = (string)((KeyValuePair<OperatorEnum, object>)equation.Value).Value;
          int parenthesis = text.IndexOf("(");
          int lastParenthesis = text.LastIndexOf(")");
          text = text.Substring(parenthesis + 1, lastParenthesis - parenthesis - 1);
          Parser<OperatorEnum> parser = new Parser<OperatorEnum>(OperatorEnum.variable);
          parser.AddSeparator(OperatorEnum.affectation, "=>");
          parser.AddSeparator(OperatorEnum.assignment, ":=");
          parser.AddSeparator(OperatorEnum.comma, ",");
          parser.AddVariable(OperatorEnum.input, "IN");
          parser.AddVariable(OperatorEnum.timeInput, "PT");
          parser.AddVariable(OperatorEnum.output, "Q");
          // Durations carry a t# prefix and an s or ms unit, as in t#5s or t#250ms. Compile
          // converts them to milliseconds.
          parser.AddVariable(OperatorEnum.time, "t&#&+[0-9]&s");
          parser.AddVariable(OperatorEnum.time, "t&#&+[0-9]&ms");
          parser.AddBlank(" ");
          var equ = parser.Parse(text);
          return new KeyValuePair<OperatorEnum, object>(equation.Key, SetReferences(variables, equ));
        }
      }

      if (equation.Key.Equals(OperatorEnum.variable))
      {
        Variable variable = SetReferences(variables, (string)equation.Value);
        if (variable != null)
          return new KeyValuePair<OperatorEnum, object>(OperatorEnum.variable, variable);
        else
          return equation;
      }

      // Any other node is rebuilt around its child, which is either one pair or a list of pairs
      // handled by the list overload. A value of any other type ends in a plain Exception.
      if (equation.Value.GetType().Equals(typeof(KeyValuePair<OperatorEnum, object>)))
      {
        return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                      SetReferences(variables, ((KeyValuePair<OperatorEnum, object>)equation.Value)));
      }

      if (equation.Value.GetType().Equals(typeof(List<KeyValuePair<OperatorEnum, object>>)))
      {
        return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                      SetReferences(variables, (List<KeyValuePair<OperatorEnum, object>>)equation.Value));
      }

      throw new Exception();
    }

    /// <summary>
    /// Resolves each child in order into a new list.
    /// </summary>
    private static List<KeyValuePair<OperatorEnum, object>> SetReferences(Dictionary<string, Variable> variables,
                                                                          List<KeyValuePair<OperatorEnum, object>> equation)
    {
      List<KeyValuePair<OperatorEnum, object>> list = new List<KeyValuePair<OperatorEnum, object>>();
      foreach (var iterator in equation)
      {
        list.Add(SetReferences(variables, iterator));
      }
      return list;
    }

    /// <summary>
    /// Null means the name is not declared.
    /// </summary>
    private static Variable SetReferences(Dictionary<string, Variable> variables, string name)
    {
      if (variables.ContainsKey(name))
        return variables[name];
      else
        return null;
    }

    /// <summary>
    /// Validates one node against the type its context expects and returns a normalized copy.
    /// Literal text becomes numbers or bools, comments become null-valued unknown nodes, framed
    /// comparisons become brackets, and MUL and DIV lose their comma wrapper. An operator that
    /// accepts the context checks its children with the type it needs. Any mismatch, and any tag
    /// with no case here, ends in a single SimTypeException that names the operator, the expected
    /// type and the type found.
    /// </summary>
    private KeyValuePair<OperatorEnum, object> Check(KeyValuePair<OperatorEnum, object> equation, TypeEnum type)
    {
      TypeEnum currentType = TypeEnum.TypeNull;

      switch (equation.Key)
      {
        // A line holds its parts as a list, and comments drop out in the list overload, so a
        // comment followed by one statement yields that statement. Zero or several remaining parts
        // give a null-valued unknown node, which Compile skips.
        case OperatorEnum.lineBreak:
          List<KeyValuePair<OperatorEnum, object>> lequations = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, type);
          if (lequations.Count == 1)
            return lequations.First();
          else
            return new KeyValuePair<OperatorEnum, object>(OperatorEnum.unknown, null);
        // The target must resolve to a Variable or InitVariable, and its declared type becomes the
        // expected type for the right side. For example, x := a + 1 with x of TypeDouble checks a
        // + 1 in a double context.
        case OperatorEnum.assignment:
          lequations = new List<KeyValuePair<OperatorEnum, object>>();
          KeyValuePair<OperatorEnum, object> variable = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[0];
          if (!variable.Key.Equals(OperatorEnum.variable))
            throw new SimUnknownOutputException(this.equation, ToString(variable));
          if (!variable.Value.GetType().Equals(typeof(Variable)) && !variable.Value.GetType().Equals(typeof(InitVariable)))
            throw new SimTypeException(this.equation, Language.CurrentLanguage.ToString(TextEnum.SimErrOutputType));
          lequations.Add(variable);
          type = ((Variable)variable.Value).Type;
          variable = Check(((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[1], type);
          lequations.Add(variable);
          return new KeyValuePair<OperatorEnum, object>(equation.Key, lequations);
        // The node must hold THEN, with the condition at index 0 and the body at index 1. The body
        // becomes this Equation's Sequence through SetSequence before the condition is checked, so
        // errors in the body are thrown first.
        case OperatorEnum.ifFunc:
          if (!((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.then))
            throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.SimErrThen));
          variable = ((List<KeyValuePair<OperatorEnum, object>>)((KeyValuePair<OperatorEnum, object>)equation.Value).Value)[0];
          this.Sequence = SetSequence(((List<KeyValuePair<OperatorEnum, object>>)((KeyValuePair<OperatorEnum, object>)equation.Value).Value)[1]);
          return new KeyValuePair<OperatorEnum, object>(OperatorEnum.ifFunc, Check(variable, TypeEnum.TypeBool));

        // A comparison is valid only where a Boolean is expected, and both of its sides are then
        // checked as doubles. Numeric types fit one another, so an int variable compared with 2.5
        // passes.
        case OperatorEnum.equal:
        case OperatorEnum.different:
        case OperatorEnum.lessThan:
        case OperatorEnum.greaterThan:
        case OperatorEnum.lessThanOrEqual:
        case OperatorEnum.greaterThanOrEqual:
          currentType = TypeEnum.TypeDouble;
          if (!TypeCompatibility(type, TypeEnum.TypeBool))
          {
            lequations = new List<KeyValuePair<OperatorEnum, object>>();
            variable = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, currentType)[0];
            lequations.Add(variable);
            variable = Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, currentType)[1];
            lequations.Add(variable);
            return new KeyValuePair<OperatorEnum, object>(equation.Key, lequations);
          }
          break;
        // Unary Boolean operators keep a single child, checked as a Boolean.
        case OperatorEnum.not:
        case OperatorEnum.re:
        case OperatorEnum.fe:
          currentType = TypeEnum.TypeBool;
          if (!TypeCompatibility(type, currentType))
            return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                          Check((KeyValuePair<OperatorEnum, object>)equation.Value, currentType));
          break;

        // Each operand of a logical operator is checked as a Boolean. A number or a
        // comparison-free numeric expression among them raises a type error.
        case OperatorEnum.or:
        case OperatorEnum.nor:
        case OperatorEnum.and:
        case OperatorEnum.nand:
        case OperatorEnum.xor:
        case OperatorEnum.xnor:
          currentType = TypeEnum.TypeBool;
          if (!TypeCompatibility(type, currentType))
            return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                          Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, currentType));
          break;

        // Any numeric context accepts + and -, and their operands are checked as doubles.
        case OperatorEnum.plus:
        case OperatorEnum.minus:
          currentType = TypeEnum.TypeDouble;
          if (!TypeCompatibility(type, currentType))
            return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                          Check((List<KeyValuePair<OperatorEnum, object>>)equation.Value, currentType));
          break;

        // The framed text holds its arguments under a comma node. MUL needs at least two arguments
        // and DIV exactly two, so DIV(a, b, c) fails. The arguments are checked against the outer
        // expected type, and the returned node keeps the argument list directly, without the comma
        // node.
        case OperatorEnum.mul:
        case OperatorEnum.div:
          currentType = TypeEnum.TypeDouble;
          if (!TypeCompatibility(type, currentType))
          {

            if (((List<KeyValuePair<OperatorEnum, object>>)((KeyValuePair<OperatorEnum, object>)equation.Value).Value).Count < 2)
              throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat));

            if (((List<KeyValuePair<OperatorEnum, object>>)((KeyValuePair<OperatorEnum, object>)equation.Value).Value).Count != 2 &&
                equation.Key == OperatorEnum.div)
              throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat));

            lequations = Check((List<KeyValuePair<OperatorEnum, object>>)((KeyValuePair<OperatorEnum, object>)equation.Value).Value, type);

            return new KeyValuePair<OperatorEnum, object>(equation.Key, lequations); ;
          }
          break;

        // Parentheses pass the expected type on to their content. A comparison inside is retagged
        // as brackets, so (a > 1) and [a > 1] reach Compile as the same kind of node.
        case OperatorEnum.parenthesis:
          if (((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.equal)            ||
              ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.different)        ||
              ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.lessThan)         ||
              ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.greaterThan)      ||
              ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.lessThanOrEqual)  ||
              ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.greaterThanOrEqual))
            return new KeyValuePair<OperatorEnum, object>(OperatorEnum.brackets,
                                                          Check((KeyValuePair<OperatorEnum, object>)equation.Value,type));
          else
            return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                          Check((KeyValuePair<OperatorEnum, object>)equation.Value,type));

        // Square brackets are allowed only in a Boolean context and only around a comparison.
        // Anything else inside raises the square-bracket format error.
        case OperatorEnum.brackets:
          currentType = TypeEnum.TypeBool;
          if (!TypeCompatibility(type, currentType))
          {
            if (((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.equal) ||
                 ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.different) ||
                 ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.lessThan) ||
                 ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.greaterThan) ||
                 ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.lessThanOrEqual) ||
                 ((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.greaterThanOrEqual))

              return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                            Check((KeyValuePair<OperatorEnum, object>)equation.Value, type));
            else
              throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.SimErrSqrBracket));
          }
          break;

        // A timer needs exactly three named arguments in the fixed order IN, PT, Q. Each argument
        // is a pair whose index 0 is the name and index 1 is the bound value. Only the bound
        // values are kept, in that same order, for Compile: IN and Q checked as Booleans, PT as a
        // time when it names a variable.
        case OperatorEnum.ton:
          if (!((KeyValuePair<OperatorEnum, object>)equation.Value).Key.Equals(OperatorEnum.comma))
            throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.SimErrTimer));

          if (((List<KeyValuePair<OperatorEnum, object>>)((KeyValuePair<OperatorEnum, object>)equation.Value).Value).Count != 3)
            throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat));

          lequations = new List<KeyValuePair<OperatorEnum, object>>();

          variable = ((List<KeyValuePair<OperatorEnum, object>>)
                      ((KeyValuePair<OperatorEnum, object>)equation.Value).Value)[0];
          if (((List<KeyValuePair<OperatorEnum, object>>)variable.Value)[0].Key != OperatorEnum.input)
            throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat));
          variable = ((List<KeyValuePair<OperatorEnum, object>>)variable.Value)[1];
          lequations.Add(Check(variable, TypeEnum.TypeBool));

          variable = ((List<KeyValuePair<OperatorEnum, object>>)
                      ((KeyValuePair<OperatorEnum, object>)equation.Value).Value)[1];
          if (((List<KeyValuePair<OperatorEnum, object>>)variable.Value)[0].Key != OperatorEnum.timeInput)
            throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat));
          variable = ((List<KeyValuePair<OperatorEnum, object>>)variable.Value)[1];
          lequations.Add(variable.Key.Equals(OperatorEnum.variable) ? Check(variable, TypeEnum.TypeTime) : variable);

          variable = ((List<KeyValuePair<OperatorEnum, object>>)
                      ((KeyValuePair<OperatorEnum, object>)equation.Value).Value)[2];
          if (((List<KeyValuePair<OperatorEnum, object>>)variable.Value)[0].Key != OperatorEnum.output)
            throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat));
          variable = ((List<KeyValuePair<OperatorEnum, object>>)variable.Value)[1];
          lequations.Add(Check(variable, TypeEnum.TypeBool));

          return new KeyValuePair<OperatorEnum, object>(equation.Key, lequations);

        // Numeric literals arrive as text and are converted here. A decimal literal is read with
        // the invariant culture, so its separator is the dot on every machine.
        case OperatorEnum.doubleNumber:
          currentType = TypeEnum.TypeDouble;
          if (!TypeCompatibility(type, currentType))
            return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                          Convert.ToDouble((string)equation.Value, System.Globalization.CultureInfo.InvariantCulture));
          break;

        // Integer text is converted to an int in any numeric context. Text beyond the int range
        // makes Convert.ToInt32 throw OverflowException.
        case OperatorEnum.intNumber:
          currentType = TypeEnum.TypeInt;
          if (!TypeCompatibility(type, currentType))
            return new KeyValuePair<OperatorEnum, object>(equation.Key,
                                                          Convert.ToInt32((string)equation.Value));
          break;

        // In a boolean context, "0" gives false and "1" gives true. "true" in any letter case also
        // gives true, and every other text gives false. A value that is already a bool passes
        // through unchanged. In a numeric context only a digit text gives a number; TRUE or FALSE
        // is a type error.
        case OperatorEnum.booleanNumber:
          if (type == TypeEnum.TypeBool)
          {
            if (equation.Value.GetType().Equals(typeof(bool)))
              return equation;
            else if (equation.Value.GetType().Equals(typeof(string)))
            {
              if ((string)equation.Value == "0")
                return new KeyValuePair<OperatorEnum, object>(equation.Key, false);
              else if((string)equation.Value == "1")
                return new KeyValuePair<OperatorEnum, object>(equation.Key, true);
              else if (((string)equation.Value).ToLower() == "true")
                return new KeyValuePair<OperatorEnum, object>(equation.Key, true);
              else
                return new KeyValuePair<OperatorEnum, object>(equation.Key, false);
            }
              
          }
          else if (int.TryParse(equation.Value as string, out int booleanValue))
            return new KeyValuePair<OperatorEnum, object>(OperatorEnum.intNumber, booleanValue);
          else
            currentType = TypeEnum.TypeBool;
          break;

        // A name still held as text was not found by SetReferences. A resolved variable is
        // accepted when its declared type fits the context, and all numeric types fit one another.
        case OperatorEnum.variable:
          if (equation.Value.GetType().Equals(typeof(string)))
            throw new SimUnknownVariableException(this.equation, (string)equation.Value);

          if (!equation.Value.GetType().Equals(typeof(Variable)) && !equation.Value.GetType().Equals(typeof(InitVariable)))
            throw new SimTypeException(this.equation, Language.CurrentLanguage.ToString(TextEnum.SimUndefinedVar_VarName, equation.Value.ToString()));

          currentType = ((Variable)equation.Value).Type;
          if (!TypeCompatibility(type, currentType))
            return new KeyValuePair<OperatorEnum, object>(equation.Key, equation.Value);
          break;

        // The null value makes the list overload drop the comment and makes Compile skip it.
        case OperatorEnum.commentary:
          return new KeyValuePair<OperatorEnum, object>(OperatorEnum.unknown, null);
      }
      // Reached by every mismatch and by tags with no case above, such as comma or endLine, where
      // the found type stays TypeNull.
      List<string> objs = new List<string>();
      objs.Add(OperatorEnumProcessing.SignToString(OperatorEnumProcessing.StringToOperator(equation.Key.ToString())));
      objs.Add(Type.TypeEnumProcessing.toString(type));
      objs.Add(Type.TypeEnumProcessing.toString(currentType));
      throw new SimTypeException(this.equation, Language.CurrentLanguage.ToString(TextEnum.SimErrType_Oper_Type_RequType, objs));
    }

    /// <summary>
    /// Checks each child against the same expected type. Children whose checked value is null are
    /// dropped, which removes comments and unresolved lines.
    /// </summary>
    private List<KeyValuePair<OperatorEnum, object>> Check(List<KeyValuePair<OperatorEnum, object>> equation, TypeEnum type)
    {
      List<KeyValuePair<OperatorEnum, object>> list = new List<KeyValuePair<OperatorEnum, object>>();

      foreach (var iterator in equation)
      {
        KeyValuePair<OperatorEnum, object> new_equation = this.Check(iterator, type);
        if (new_equation.Value != null)
          list.Add(new_equation);
      }

      return list;
    }

    /// <summary>
    /// Rebuilds readable source text from a tree for exception messages. It is called on unchecked
    /// trees, where literals are still text. Any failure while reading the tree, such as a value of
    /// an unexpected shape, gives an empty string instead, so building a message does not itself
    /// throw.
    /// </summary>
    private static string ToString(KeyValuePair<OperatorEnum, object> equation)
    {
      try
      {
        switch (equation.Key)
        {
          case OperatorEnum.endLine:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, ";");
          case OperatorEnum.lineBreak:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, "");
          case OperatorEnum.assignment:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " := ");
          case OperatorEnum.comma:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, ", ");

          case OperatorEnum.ifFunc:
            return "IF " + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + " END_IF";
          case OperatorEnum.then:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " THEN ");

          case OperatorEnum.equal:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " = ");
          case OperatorEnum.different:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " <> ");
          case OperatorEnum.lessThan:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " < ");
          case OperatorEnum.greaterThan:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " > ");
          case OperatorEnum.lessThanOrEqual:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " <= ");
          case OperatorEnum.greaterThanOrEqual:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " >= ");

          case OperatorEnum.re:
            return "RE(" + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + ")";

          case OperatorEnum.fe:
            return "FE(" + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + ")";

          case OperatorEnum.not:
            return "NOT(" + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + ")";
          case OperatorEnum.or:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " OR ");
          case OperatorEnum.nor:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " NOR ");
          case OperatorEnum.and:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " AND ");
          case OperatorEnum.nand:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " NAND ");
          case OperatorEnum.xor:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " XOR ");
          case OperatorEnum.xnor:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " XNOR ");

          case OperatorEnum.plus:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " + ");
          case OperatorEnum.minus:
            return ToString((List<KeyValuePair<OperatorEnum, object>>)equation.Value, " - ");

          case OperatorEnum.mul:
            return "MUL(" + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + ")";
          case OperatorEnum.div:
            return "DIV(" + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + ")";

          case OperatorEnum.parenthesis:
            return "(" + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + ")";
          case OperatorEnum.brackets:
            return "[" + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + "]";

          case OperatorEnum.ton:
            return "TON(" + ToString(((KeyValuePair<OperatorEnum, object>)equation.Value)) + ")";

          // A literal that is already a number or bool fails this cast, and the catch then returns
          // an empty string.
          case OperatorEnum.doubleNumber: return (string)equation.Value;
          case OperatorEnum.intNumber: return (string)equation.Value;
          case OperatorEnum.booleanNumber: return (string)equation.Value;

          case OperatorEnum.variable:
            if (equation.Value is Variable)
              return ((Variable)equation.Value).Name;
            else if (equation.Value.GetType().Equals(typeof(string)))
              return (string)equation.Value;
            return "";
        }
        return "";
      }
      catch { return ""; }
    }

    /// <summary>
    /// Joins the children with the operator text. A single child keeps the operator after it, so
    /// [a] with ";" gives "a;". With [a, b] and " + ", the loop builds "a + b + " and the last
    /// separator is cut, giving "a + b". An empty list gives an empty string.
    /// </summary>
    private static string ToString(List<KeyValuePair<OperatorEnum, object>> equation, string oper)
    {
      if (equation.Count == 1)
      {
        return ToString(equation[0]) + oper;
      }
      else if (equation.Count > 1)
      {
        string str = "";
        foreach (var iterator in equation)
        {
          str += ToString(iterator) + oper;
        }
        return str.Substring(0, str.Length - oper.Length);
      }
      return "";
    }

    /// <summary>
    /// Returns false when the context type and the node type fit together, and true when they
    /// clash. Callers therefore test !TypeCompatibility to accept a node. Equal types fit, and
    /// TypeInt, TypeShort and TypeDouble all fit one another, so TypeNull fits only TypeNull.
    /// </summary>
    private bool TypeCompatibility(TypeEnum currentType, TypeEnum equationType)
    {
      if (currentType == equationType)
        return false;
      if (currentType == TypeEnum.TypeInt || currentType == TypeEnum.TypeShort || currentType == TypeEnum.TypeDouble)
        if (equationType == TypeEnum.TypeInt || equationType == TypeEnum.TypeShort || equationType == TypeEnum.TypeDouble)
          return false;
      return true;
    }

    /// <summary>
    /// Wires the checked tree into the simulator's operator objects. A null value, from a comment
    /// or an unresolved line, compiles to nothing. It relies on the shapes Check leaves, such as
    /// bool values in Boolean literals and MUL arguments without their comma node, so it must
    /// follow construction.
    /// </summary>
    public void Compile()
    {
      if (this.EquationExp.Value != null)
        this.Compile(this.EquationExp);
    }

    /// <summary>
    /// Returns the operator that produces the node's value, or null for assignments and IF, which
    /// only connect outputs. Each literal and each variable read creates its own node subscribed to
    /// this Equation.
    /// </summary>
    private object Compile(KeyValuePair<OperatorEnum, object> equation)
    {
      switch (equation.Key)
      {
        // The target variable subscribes to a new output whose input is the compiled right side.
        // TypeInt and TypeShort targets share the double path.
        case OperatorEnum.assignment:
          List<KeyValuePair<OperatorEnum, object>> lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          KeyValuePair<OperatorEnum, object> variable = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[0];
          switch (((Variable)variable.Value).Type)
          {
            case TypeEnum.TypeBool:
              Output<bool> output_bool = new Output<bool>();
              output_bool.Subscribe((Variable)variable.Value);
              output_bool.AddInput((Operator<bool>)Compile(lequations[1]));
              return null;
            case TypeEnum.TypeInt:
            case TypeEnum.TypeShort:
            case TypeEnum.TypeDouble:
              Output<double> output_double = new Output<double>();
              output_double.Subscribe((Variable)variable.Value);
              output_double.AddInput((Operator<double>)Compile(lequations[1]));
              return null;
          }
          break;

        // The IF node receives the body built during Check and the compiled condition as its
        // input.
        case OperatorEnum.ifFunc:
          IF if_func = new IF(this.Sequence);
          if_func.AddInput((Operator<bool>)this.Compile((KeyValuePair<OperatorEnum, object>)equation.Value));
          return null;

        // Both sides are compiled as double operators, and the comparison node returned by
        // AddInputs is passed up.
        case OperatorEnum.equal:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          Equal eq = new Equal();
          List<Operator<double>> operators = new List<Operator<double>>() { (Operator<double>)Compile(lequations[0]), (Operator<double>)Compile(lequations[1]) };
          return eq.AddInputs(operators[0], operators[1]);
        case OperatorEnum.different:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          Different dif = new Different();
          operators = new List<Operator<double>>() { (Operator<double>)Compile(lequations[0]), (Operator<double>)Compile(lequations[1]) };
          return dif.AddInputs(operators[0], operators[1]);
        case OperatorEnum.lessThan:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          LessThan lt = new LessThan();
          operators = new List<Operator<double>>() { (Operator<double>)Compile(lequations[0]), (Operator<double>)Compile(lequations[1]) };
          return lt.AddInputs(operators[0], operators[1]);
        case OperatorEnum.greaterThan:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          GreaterThan gt = new GreaterThan();
          operators = new List<Operator<double>>() { (Operator<double>)Compile(lequations[0]), (Operator<double>)Compile(lequations[1]) };
          return gt.AddInputs(operators[0], operators[1]);
        case OperatorEnum.lessThanOrEqual:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          LessThanOrEqual lte = new LessThanOrEqual();
          operators = new List<Operator<double>>() { (Operator<double>)Compile(lequations[0]), (Operator<double>)Compile(lequations[1]) };
          return lte.AddInputs(operators[0], operators[1]);
        case OperatorEnum.greaterThanOrEqual:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          GreaterThanOrEqual gte = new GreaterThanOrEqual();
          operators = new List<Operator<double>>() { (Operator<double>)Compile(lequations[0]), (Operator<double>)Compile(lequations[1]) };
          return gte.AddInputs(operators[0], operators[1]);

        // RE, FE and NOT each wrap one compiled Boolean input.
        case OperatorEnum.re:
          KeyValuePair<OperatorEnum, object> boolean = (KeyValuePair<OperatorEnum, object>)equation.Value;
          Operator<bool> boolOp = new Re();
          boolOp.AddInput((Operator<bool>)Compile(boolean));
          return boolOp;
        case OperatorEnum.fe:
          boolean = (KeyValuePair<OperatorEnum, object>)equation.Value;
          boolOp = new Fe();
          boolOp.AddInput((Operator<bool>)Compile(boolean));
          return boolOp;

        case OperatorEnum.not:
          boolean = (KeyValuePair<OperatorEnum, object>)equation.Value;
          boolOp = new Not();
          boolOp.AddInput((Operator<bool>)Compile(boolean));
          return boolOp;
        // Every operand in the list becomes an input of one node, so a flat list a, b, c gives a
        // single Or with three inputs.
        case OperatorEnum.or:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          boolOp = new Or();
          foreach (var iterator in lequations)
          {
            boolOp.AddInput((Operator<bool>)Compile(iterator));
          }
          return boolOp;
        case OperatorEnum.nor:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          boolOp = new Nor();
          foreach (var iterator in lequations)
          {
            boolOp.AddInput((Operator<bool>)Compile(iterator));
          }
          return boolOp;
        case OperatorEnum.and:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          boolOp = new And();
          foreach (var iterator in lequations)
          {
            boolOp.AddInput((Operator<bool>)Compile(iterator));
          }
          return boolOp;
        case OperatorEnum.nand:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          boolOp = new Nand();
          foreach (var iterator in lequations)
          {
            boolOp.AddInput((Operator<bool>)Compile(iterator));
          }
          return boolOp;
        case OperatorEnum.xor:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          boolOp = new Xor();
          foreach (var iterator in lequations)
          {
            boolOp.AddInput((Operator<bool>)Compile(iterator));
          }
          return boolOp;
        case OperatorEnum.xnor:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          boolOp = new Xnor();
          foreach (var iterator in lequations)
          {
            boolOp.AddInput((Operator<bool>)Compile(iterator));
          }
          return boolOp;


        case OperatorEnum.plus:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          Operator<double> doubleOp = new Addition();
          foreach (var iterator in lequations)
          {
            doubleOp.AddInput((Operator<double>)Compile(iterator));
          }
          return doubleOp;
        // The first operand feeds an Addition, and the rest feed a Subtraction that is added as
        // the Addition's last input, so a - b - c becomes Addition(a, Subtraction(b, c)).
        case OperatorEnum.minus:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          Operator<double> sub = new Subtraction();
          Operator<double> main_sub = new Addition();
          bool firstTerm = true;
          foreach (var iterator in lequations)
          {
            if (firstTerm)
              main_sub.AddInput((Operator<double>)Compile(iterator));
            else
              sub.AddInput((Operator<double>)Compile(iterator));
            firstTerm = false;
          }
          main_sub.AddInput(sub);
          return main_sub;

        case OperatorEnum.mul:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          doubleOp = new Multiplication();
          foreach (var iterator in lequations)
          {
            doubleOp.AddInput((Operator<double>)Compile(iterator));
          }
          return doubleOp;
        // Built like subtraction, so DIV(a, b) becomes Multiplication(a, Division(b)). Check has
        // already required exactly two arguments.
        case OperatorEnum.div:
          lequations = (List<KeyValuePair<OperatorEnum, object>>)equation.Value;
          Operator<double> div = new Division();
          Operator<double> main_div = new Multiplication();
          firstTerm = true;
          foreach (var iterator in lequations)
          {
            if (firstTerm)
              main_div.AddInput((Operator<double>)Compile(iterator));
            else
              div.AddInput((Operator<double>)Compile(iterator));
            firstTerm = false;
          }
          main_div.AddInput(div);
          return main_div;

        // Parentheses and brackets add no node of their own.
        case OperatorEnum.parenthesis:
          return this.Compile((KeyValuePair<OperatorEnum, object>)equation.Value);
        case OperatorEnum.brackets:
          return this.Compile((KeyValuePair<OperatorEnum, object>)equation.Value);

        // Check leaves the three arguments in the order IN, PT, Q. IN feeds the Ton, and Q's
        // variable subscribes to an output fed by the Ton. PT reaches the Ton through an
        // Output<ushort> that is added last.
        case OperatorEnum.ton:
          Operator<bool> op_bool = new Ton();
          op_bool.AddInput((Operator<bool>)this.Compile(((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[0]));
          Output<bool> output = new Output<bool>();
          output.Subscribe((Variable)((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[2].Value);
          output.AddInput(op_bool);
          KeyValuePair<OperatorEnum, object> pair = ((List<KeyValuePair<OperatorEnum, object>>)equation.Value)[1];
          Output<ushort> time = new Output<ushort>();
          // A literal duration becomes milliseconds held in a ushort. The ms test comes first
          // because "ms" also ends with "s": t#250ms gives 250 and t#5s gives 5 * 1000 = 5000. A
          // value above 65535 ms, such as t#66s (66000), overflows and is reported as a timer
          // error.
          if (pair.Key.Equals(OperatorEnum.time))
          {
            ushort t = 0;
            try
            {
              if (((string)pair.Value).EndsWith("ms"))
              {
                t = Convert.ToUInt16(((string)pair.Value).Replace("t#", "").Replace("ms", ""));
              }
              else if (((string)pair.Value).EndsWith("s"))
              {
                t = Convert.ToUInt16(Convert.ToUInt16(((string)pair.Value).Replace("t#", "").Replace("s", "")) * 1000);
              }
            }
            catch (OverflowException) { throw new SimFormatException(this.equation, Language.CurrentLanguage.ToString(TextEnum.SimErrTimer)); }

            // The constant subscribes to this Equation, so Update reaches it.
            Constant<ushort> uintTime = new Constant<ushort>(t);
            this.Subscribe(uintTime);
            time.AddInput(uintTime);
          }
          else
          {
            // A PT variable feeds the timer through an input that observes both the variable and
            // this Equation.
            Variable timeVariable = (Variable)pair.Value;
            Input<ushort> uintTime = new Input<ushort>();
            this.Subscribe(uintTime);
            timeVariable.Subscribe(uintTime);
            time.AddInput(uintTime);
          }
          ((Ton)op_bool).AddInput(time);
          return op_bool;

        // After Check, an intNumber holds an int and a doubleNumber a double, and both become
        // double constants.
        case OperatorEnum.doubleNumber:
        case OperatorEnum.intNumber:
          Constant<double> number = new Constant<double>(Convert.ToDouble(equation.Value));
          this.Subscribe(number);
          return number;

        // The value is a bool here, because Check turns Boolean literals into bool in a Boolean
        // context and into intNumber otherwise.
        case OperatorEnum.booleanNumber:
          Constant<bool> boolConstant = new Constant<bool>((bool)equation.Value);
          this.Subscribe(boolConstant);
          return boolConstant;

        // Each read of a variable gets its own input node, which observes both the variable and
        // this Equation. Int and short variables are read as doubles.
        case OperatorEnum.variable:
          Variable _variable = (Variable)equation.Value;
          switch (_variable.Type)
          {
            case TypeEnum.TypeBool:
              Input<bool> input_bool = new Input<bool>();
              this.Subscribe(input_bool);
              _variable.Subscribe(input_bool);
              return input_bool;
            case TypeEnum.TypeInt:
            case TypeEnum.TypeShort:
            case TypeEnum.TypeDouble:
              Input<double> input_double = new Input<double>();
              this.Subscribe(input_double);
              _variable.Subscribe(input_double);
              return input_double;
          }
          break;
      }

      // Reached by tags or variable types with no case above.
      throw new Exception("[compilation] ERROR");
    }

    /// <summary>
    /// Sends this Equation to every subscribed node. Before the first Subscribe call there is
    /// nothing to notify.
    /// </summary>
    public void Update()
    {
      if (observers != null)
      {
        foreach (var observer in observers)
        {
          observer.OnNext(this);
        }//foreach observers
      }
    }

    /// <summary>
    /// Adds an observer once, and subscribing the same object again is ignored. The returned
    /// Unsubscriber is given the shared set and the observer.
    /// </summary>
    public IDisposable Subscribe(IObserver<object> observer)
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
