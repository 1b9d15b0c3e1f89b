/*
 * Builds one small grammar of separators, framings, functions and variable patterns and checks the
 * trees that Parse returns. A node pairs a category with a value: a string for a leaf, a list of
 * operands for a separator, and one child pair for a framing or a function. Operands and Leaf
 * check a node's category and unwrap it, so a wrong shape fails as an equality or cast error. The
 * last test checks the two search helpers, which collect values from anywhere in the tree.
 */
using System;
using System.Collections.Generic;
using ParserClass;
using Xunit;

public class ParserTests
{
    private enum C { text, and, or, assign, less, lessEq, semicolon, paren, mul, ifBlock, then, not, ton, boolean, integer, timer, time }

    private static Parser<C> Grammar()
    {
        // C.text is the category of any token that no other rule claims, as "12a" and "LIFTHEN"
        // show.
        Parser<C> parser = new Parser<C>(C.text);
        parser.AddSeparator(C.less, "<");
        // "<=" is added after "<", and the first test shows the longer match winning on "c <= 1".
        parser.AddSeparator(C.lessEq, "<=");
        parser.AddSeparator(C.and, " AND ");
        parser.AddSeparator(C.or, " OR ");
        parser.AddSeparator(C.assign, ":=");
        parser.AddSeparator(C.semicolon, ";");
        parser.AddSeparator(C.then, "THEN");
        parser.AddFraming(C.ifBlock, "IF", "END_IF");
        parser.AddFraming(C.mul, "MUL(", ")");
        parser.AddFraming(C.paren, "(", ")");
        parser.AddFunction(C.not, "NOT ");
        parser.AddFunction(C.ton, "TON_");
        parser.AddBlank(" ");
        parser.AddVariable(C.boolean, "[0&1]");
        parser.AddVariable(C.integer, "+[0-9]");
        // The timer pattern allows an optional space on each side of the slash, so "5s / X2" is
        // one token.
        parser.AddVariable(C.timer, "+[a-z&A-Z&0-9]&? &/&? &X&+[a-z&A-Z&0-9]");
        parser.AddVariable(C.time, "t&#&+0-9&ms");
        return parser;
    }

    private static List<KeyValuePair<C, object>> Operands(KeyValuePair<C, object> node, C category)
    {
        Assert.Equal(category, node.Key);
        return (List<KeyValuePair<C, object>>)node.Value;
    }

    private static void Leaf(KeyValuePair<C, object> node, C category, string text)
    {
        Assert.Equal(category, node.Key);
        Assert.Equal(text, node.Value);
    }

    [Fact]
    public void LastAddedSeparatorSplitsFirstAndLongestMatchWins()
    {
        // Separators split in reverse order of adding: assign at the root, then or, and, lessEq;
        // the blanks around each leaf are trimmed.
        List<KeyValuePair<C, object>> assign = Operands(Grammar().Parse(" x := a OR b AND c <= 1 "), C.assign);
        Leaf(assign[0], C.text, "x");
        List<KeyValuePair<C, object>> or = Operands(assign[1], C.or);
        Leaf(or[0], C.text, "a");
        List<KeyValuePair<C, object>> and = Operands(or[1], C.and);
        Leaf(and[0], C.text, "b");
        List<KeyValuePair<C, object>> lessEq = Operands(and[1], C.lessEq);
        Leaf(lessEq[1], C.boolean, "1");
    }

    [Fact]
    public void EmptyOperandsAreDroppedButTheSeparatorStays()
    {
        // In "a;; b ;" the empty pieces are dropped, leaving a and b, and a single operand still
        // gets a semicolon node.
        Assert.Equal(2, Operands(Grammar().Parse("a;; b ;"), C.semicolon).Count);
        Leaf(Operands(Grammar().Parse("a;"), C.semicolon)[0], C.text, "a");
    }

    [Fact]
    public void FramingsNestAndHideTheirSeparators()
    {
        KeyValuePair<C, object> mul = Grammar().Parse("MUL(a, (b OR c))");
        Assert.Equal(C.mul, mul.Key);
        // The MUL( framing holds one leaf: the comma is no separator, and the OR inside the
        // parentheses stays hidden.
        Leaf((KeyValuePair<C, object>)mul.Value, C.text, "a, (b OR c)");
        KeyValuePair<C, object> paren = (KeyValuePair<C, object>)Grammar().Parse("(a OR b)").Value;
        Assert.Equal(2, Operands(paren, C.or).Count);
        // "(a) (b)" is not one framing, so it stays text; an unclosed parenthesis throws
        // FormatException.
        Leaf(Grammar().Parse("(a) (b)"), C.text, "(a) (b)");
        Assert.Throws<FormatException>(() => Grammar().Parse("a AND (b OR c"));
    }

    [Fact]
    public void WordLiteralsMatchOnlyAtWordBoundaries()
    {
        // IF and THEN inside a longer word are not matched.
        Leaf(Grammar().Parse("LIFTHEN"), C.text, "LIFTHEN");
        KeyValuePair<C, object> block = Grammar().Parse("IF a THEN b := 1; END_IF");
        List<KeyValuePair<C, object>> then = Operands((KeyValuePair<C, object>)block.Value, C.then);
        Leaf(then[0], C.text, "a");
        Assert.Equal(C.semicolon, then[1].Key);
    }

    [Fact]
    public void VariablePatternsAreWholeTokens()
    {
        Leaf(Grammar().Parse("1"), C.boolean, "1");
        Leaf(Grammar().Parse("12"), C.integer, "12");
        Leaf(Grammar().Parse("12a"), C.text, "12a");
        Leaf(Grammar().Parse("t#250ms"), C.time, "t#250ms");
        // Only the left operand of < is checked, as one timer token.
        Leaf(Operands(Grammar().Parse("5s / X2 < a"), C.less)[0], C.timer, "5s / X2");
    }

    [Fact]
    public void FunctionsTakeTheRestOfTheirOperand()
    {
        // NOT applies only to a: AND splits first, and the function wraps its left operand.
        List<KeyValuePair<C, object>> and = Operands(Grammar().Parse("NOT a AND b"), C.and);
        Assert.Equal(C.not, and[0].Key);
        Leaf((KeyValuePair<C, object>)and[0].Value, C.text, "a");
        // The := inside the parentheses is hidden, so TON_ wraps the rest as text.
        KeyValuePair<C, object> timer = Grammar().Parse("TON_0 (IN := a, PT := t#5ms)");
        Assert.Equal(C.ton, timer.Key);
        Leaf((KeyValuePair<C, object>)timer.Value, C.text, "0 (IN := a, PT := t#5ms)");
    }

    [Fact]
    public void CategoriesAreFoundAtEveryDepthOrOnlyFirst()
    {
        KeyValuePair<C, object> tree = Grammar().Parse("a := b; IF c THEN d := e; END_IF; f := g");
        // GetCategory searches every depth, including inside the IF block, and returns the set of
        // values; there are two semicolon nodes, the outer one and the one after THEN.
        // GetFirstsCategory stops at the outer one, whose list holds the three statements.
        Assert.Equal(new HashSet<object> { "a", "b", "c", "d", "e", "f", "g" }, Parser<C>.GetCategory(C.text, tree));
        Assert.Equal(2, Parser<C>.GetCategory(C.semicolon, tree).Count);
        HashSet<object> firsts = Parser<C>.GetFirstsCategory(C.semicolon, tree);
        Assert.Single(firsts);
        Assert.Equal(3, ((List<KeyValuePair<C, object>>)new List<object>(firsts)[0]).Count);
    }
}
