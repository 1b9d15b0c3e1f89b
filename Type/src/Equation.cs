/*
 * Keeps an expression in two forms: a display string with markup tags rewritten, and a parsed form
 * made of an OperatorEnum paired with an operand object, which each subclass builds in Parse.
 */
using System;
using System.Collections.Generic;

namespace Type
{
    public abstract class Equation
    {
        protected KeyValuePair<OperatorEnum, object> _equationExp;
        protected string _expression;
        public KeyValuePair<OperatorEnum, object> EquationExp
        {
            get { return _equationExp; }
        }
        public string Expression
        {
            get { return _expression; }
        }

        public Equation(string expression)
        {
            _expression = expression.Replace("<re />", "↑").Replace("<fe />", "↓").Replace("<cpl>", " not (").Replace("</cpl>", ")").Replace("&amp;", "&");
            // Parse receives the raw argument, tags included, not the rewritten _expression, and
            // it runs inside the base constructor, before any subclass constructor body has set
            // that subclass's own fields.
            _equationExp = Parse(expression);
        }

        protected abstract KeyValuePair<OperatorEnum, object> Parse(string expression);

        public enum OperatorEnum
        {
            endLine, lineBreak, ifFunc, then, assignment, equal, different, lessThan, greaterThan, lessThanOrEqual, greaterThanOrEqual, not, or, nor, and, nand, xor, xnor, re, fe, plus, minus, mul, div, parenthesis, brackets, ton, doubleNumber, intNumber, booleanNumber, variable, timer, comma, affectation, input, timeInput, output, time, commentary, unknown
        }
    }
}
