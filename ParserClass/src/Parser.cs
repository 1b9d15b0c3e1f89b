/*
 * Parses a text by recursion. ParseOperand trims blanks, and Scan cuts the top level into tokens
 * using LongestAt. The result is then split on the loosest separator, unwrapped from a function or
 * framing, or kept as a leaf. The Add methods fill lists that Scan, LongestAt, EndsToken and
 * CloseFraming read on every Parse. Each node is a KeyValuePair of category and value, where the
 * value is a list of nodes, one node or a string; GetCategory and GetFirstsCategory walk that
 * shape.
 */
using System;
using System.Collections.Generic;

namespace ParserClass
{
    /// <summary>
    /// Turns a text into a tree of categorised nodes. A separator node holds the list of its
    /// operands, a framing or function node holds its parsed content, and a leaf holds its text.
    /// The separator category added last splits first; at one position the longest match wins.
    /// </summary>
    public class Parser<T>
    {
        private enum Kind { Blank, Separator, Open, Function, Variable, Text }

        /// <summary>
        /// Start and End give a half-open range in the scanned text. For a framing, Inner holds the
        /// expected close until CloseFraming replaces it with the framed content.
        /// </summary>
        private class Token
        {
            public Kind Kind;
            public int Start, End;
            public T Category;
            public string Inner;
        }

        /// <summary>
        /// One element of a variable pattern: a literal text or a set of character ranges, that
        /// may be optional or repeated.
        /// </summary>
        private class Element
        {
            public bool Plus, Optional;
            public string Literal;
            public List<KeyValuePair<char, char>> Ranges;

            /// <summary>
            /// Returns the position just after one match at pos, or -1 if there is none. A literal
            /// is compared ordinally; a set matches one character inside any of its inclusive
            /// ranges, so ('a','z') takes "m".
            /// </summary>
            public int MatchOnce(string text, int pos)
            {
                if (Literal != null)
                    return pos + Literal.Length <= text.Length && string.CompareOrdinal(text, pos, Literal, 0, Literal.Length) == 0 ? pos + Literal.Length : -1;
                if (pos >= text.Length) return -1;
                foreach (KeyValuePair<char, char> range in Ranges)
                    if (text[pos] >= range.Key && text[pos] <= range.Value) return pos + 1;
                return -1;
            }
        }

        private readonly T defaultCategory;
        /// <summary>
        /// Categories appear here in the order of their first AddSeparator, and several separators
        /// may share one category. The higher a category's index, the earlier it splits.
        /// </summary>
        private readonly List<T> separatorRanks = new List<T>();
        private readonly List<KeyValuePair<T, string>> separators = new List<KeyValuePair<T, string>>();
        private readonly List<KeyValuePair<T, KeyValuePair<string, string>>> framings = new List<KeyValuePair<T, KeyValuePair<string, string>>>();
        private readonly List<KeyValuePair<T, string>> functions = new List<KeyValuePair<T, string>>();
        private readonly List<string> blanks = new List<string>();
        private readonly List<KeyValuePair<T, List<Element>>> variables = new List<KeyValuePair<T, List<Element>>>();

        public Parser(T defaultCategory)
        {
            this.defaultCategory = defaultCategory;
        }

        public void AddSeparator(T category, string separator)
        {
            // Example: AddSeparator(Or, "OR") then AddSeparator(And, "AND") gives Or rank 0 and
            // And rank 1, so "a OR b AND c" first splits into "a OR b" and "c".
            if (!separatorRanks.Contains(category)) separatorRanks.Add(category);
            separators.Add(new KeyValuePair<T, string>(category, separator));
        }

        public void AddFraming(T category, string open, string close)
        {
            framings.Add(new KeyValuePair<T, KeyValuePair<string, string>>(category, new KeyValuePair<string, string>(open, close)));
        }

        public void AddFunction(T category, string prefix)
        {
            functions.Add(new KeyValuePair<T, string>(category, prefix));
        }

        public void AddBlank(string blank)
        {
            blanks.Add(blank);
        }

        /// <summary>
        /// Pattern elements are joined by '&amp;' (outside square brackets); '+' before an element
        /// means one or more, '?' zero or one; "[a-z&amp;0-9]" is a set, "0-9" alone a range.
        /// </summary>
        public void AddVariable(T category, string pattern)
        {
            // Example: "%&+0-9" gives the literal "%" followed by one or more digits, which
            // matches "%12".
            List<Element> elements = new List<Element>();
            foreach (string part in SplitOutsideBrackets(pattern))
            {
                Element element = new Element();
                string body = part;
                // A '+' or '?' prefix counts only when more text follows it, so "+" alone is a
                // literal plus sign; the two prefixes cannot be combined.
                if (body.Length > 1 && body[0] == '+') { element.Plus = true; body = body.Substring(1); }
                else if (body.Length > 1 && body[0] == '?') { element.Optional = true; body = body.Substring(1); }

                if (body.Length > 2 && body[0] == '[' && body[body.Length - 1] == ']')
                {
                    element.Ranges = new List<KeyValuePair<char, char>>();
                    // Inside brackets, each '&'-separated item is a range when it has three
                    // characters with '-' in the middle; otherwise each of its characters stands
                    // for itself. For example, "[a-z&_]" gives a to z plus '_'.
                    foreach (string item in body.Substring(1, body.Length - 2).Split('&'))
                    {
                        if (item.Length == 3 && item[1] == '-') element.Ranges.Add(new KeyValuePair<char, char>(item[0], item[2]));
                        else foreach (char c in item) element.Ranges.Add(new KeyValuePair<char, char>(c, c));
                    }
                }
                else if (body.Length == 3 && body[1] == '-')
                {
                    element.Ranges = new List<KeyValuePair<char, char>> { new KeyValuePair<char, char>(body[0], body[2]) };
                }
                else element.Literal = body;
                elements.Add(element);
            }
            variables.Add(new KeyValuePair<T, List<Element>>(category, elements));
        }

        public KeyValuePair<T, object> Parse(string text)
        {
            // A null text is parsed as empty, which yields a default-category leaf holding "".
            return ParseOperand(text ?? "");
        }

        /// <summary>
        /// The values of every node of the category at any depth, the root included.
        /// </summary>
        public static HashSet<object> GetCategory<U>(U category, KeyValuePair<U, object> tree)
        {
            HashSet<object> result = new HashSet<object>();
            Collect(category, tree, result, true);
            return result;
        }

        /// <summary>
        /// Like GetCategory, but a node that is taken is not looked into.
        /// </summary>
        public static HashSet<object> GetFirstsCategory<U>(U category, KeyValuePair<U, object> tree)
        {
            HashSet<object> result = new HashSet<object>();
            Collect(category, tree, result, false);
            return result;
        }

        /// <summary>
        /// Only list and single-node values are descended into; a string leaf ends the walk.
        /// Results go into a set, so equal strings are kept once.
        /// </summary>
        private static void Collect<U>(U category, KeyValuePair<U, object> node, HashSet<object> result, bool deep)
        {
            if (EqualityComparer<U>.Default.Equals(node.Key, category))
            {
                result.Add(node.Value);
                if (!deep) return;
            }
            if (node.Value is KeyValuePair<U, object> child) Collect(category, child, result, deep);
            else if (node.Value is List<KeyValuePair<U, object>> list)
                foreach (KeyValuePair<U, object> item in list) Collect(category, item, result, deep);
        }

        private KeyValuePair<T, object> ParseOperand(string text)
        {
            // Tokens are found in the trimmed text, so their positions index into this text for
            // the Substring calls below.
            text = TrimBlanks(text);
            List<Token> tokens = Scan(text);

            // The loosest separator present at the top level splits the operand.
            int rank = -1;
            foreach (Token token in tokens)
                if (token.Kind == Kind.Separator) rank = Math.Max(rank, separatorRanks.IndexOf(token.Category));
            if (rank >= 0)
            {
                T category = separatorRanks[rank];
                List<KeyValuePair<T, object>> operands = new List<KeyValuePair<T, object>>();
                int start = 0;
                foreach (Token token in tokens)
                {
                    // Separators of a lower rank are passed over; they stay inside the operand
                    // texts and are split in the recursive calls.
                    if (token.Kind != Kind.Separator || !EqualityComparer<T>.Default.Equals(token.Category, category)) continue;
                    AddOperand(operands, text.Substring(start, token.Start - start));
                    start = token.End;
                }
                AddOperand(operands, text.Substring(start));
                return new KeyValuePair<T, object>(category, operands);
            }

            List<Token> content = tokens.FindAll(t => t.Kind != Kind.Blank);
            // A leading function takes the rest of the text as its single operand, but only when
            // no top-level separator was found. For example, "NOT a" gives the function's category
            // around the node for "a".
            if (content.Count > 0 && content[0].Kind == Kind.Function)
                return new KeyValuePair<T, object>(content[0].Category, ParseOperand(text.Substring(content[0].End)));
            if (content.Count == 1)
            {
                Token token = content[0];
                switch (token.Kind)
                {
                    // A framing that stands alone is unwrapped and its content parsed, while a
                    // lone variable keeps its own text.
                    case Kind.Open: return new KeyValuePair<T, object>(token.Category, ParseOperand(token.Inner));
                    case Kind.Variable: return new KeyValuePair<T, object>(token.Category, text.Substring(token.Start, token.End - token.Start));
                }
            }
            // Plain text, or several tokens with no separator between them, stays one leaf.
            return new KeyValuePair<T, object>(defaultCategory, text);
        }

        private void AddOperand(List<KeyValuePair<T, object>> operands, string text)
        {
            // Operands made only of blanks are dropped, so with ',' as a separator "a,,b" yields
            // two operands, not three.
            if (TrimBlanks(text).Length > 0) operands.Add(ParseOperand(text));
        }

        private string TrimBlanks(string text)
        {
            // Blanks are stripped from both ends again and again until none matches. Empty blanks
            // are skipped because StartsWith("") is always true, and the loop would never end.
            bool trimmed = true;
            while (trimmed && text.Length > 0)
            {
                trimmed = false;
                foreach (string blank in blanks)
                {
                    if (blank.Length == 0) continue;
                    if (text.StartsWith(blank, StringComparison.Ordinal)) { text = text.Substring(blank.Length); trimmed = true; }
                    if (text.EndsWith(blank, StringComparison.Ordinal)) { text = text.Substring(0, text.Length - blank.Length); trimmed = true; }
                }
            }
            return text;
        }

        /// <summary>
        /// Cuts the text into its top-level tokens; a framing is one token from its opening to its
        /// matching close, and variable patterns are tried only where a token starts.
        /// </summary>
        private List<Token> Scan(string text)
        {
            List<Token> tokens = new List<Token>();
            // textStart marks the start of a run of characters that no token matches. The run
            // becomes one Text token when the next token begins or the text ends.
            int i = 0, textStart = -1;
            bool tokenStart = true;
            while (i < text.Length)
            {
                Token token = LongestAt(text, i, tokenStart);
                if (token == null)
                {
                    if (textStart < 0) textStart = i;
                    i++;
                    // After an unmatched character, tokenStart is false, so a variable pattern
                    // cannot begin in the middle of a word: in "xa1" nothing is tried at "a".
                    tokenStart = false;
                    continue;
                }
                if (textStart >= 0) tokens.Add(new Token { Kind = Kind.Text, Start = textStart, End = i, Category = defaultCategory });
                textStart = -1;
                if (token.Kind == Kind.Open) CloseFraming(text, token);
                tokens.Add(token);
                // Jumping to the token's end skips a framing's content, which the recursive parse
                // of Inner handles.
                i = token.End;
                tokenStart = true;
            }
            if (textStart >= 0) tokens.Add(new Token { Kind = Kind.Text, Start = textStart, End = text.Length, Category = defaultCategory });
            return tokens;
        }

        private Token LongestAt(string text, int i, bool tokenStart)
        {
            Token best = null;
            // Candidates are tried in this order: separators, framings, functions, variables, then
            // blanks. A later candidate replaces the best only when it is strictly longer, so on
            // equal length the earlier kind wins.
            foreach (KeyValuePair<T, string> separator in separators)
                best = Longer(best, text, i, separator.Value, Kind.Separator, separator.Key);
            for (int f = 0; f < framings.Count; f++)
                best = Longer(best, text, i, framings[f].Value.Key, Kind.Open, framings[f].Key, framings[f].Value.Value);
            foreach (KeyValuePair<T, string> function in functions)
                best = Longer(best, text, i, function.Value, Kind.Function, function.Key);
            if (tokenStart)
            {
                foreach (KeyValuePair<T, List<Element>> variable in variables)
                {
                    int end = -1;
                    foreach (int e in MatchEnds(variable.Value, 0, text, i))
                        if (e > end && e > i && EndsToken(text, e)) end = e;
                    if (end > 0 && (best == null || end - i > best.End - best.Start))
                        best = new Token { Kind = Kind.Variable, Start = i, End = end, Category = variable.Key };
                }
            }
            foreach (string blank in blanks)
                best = Longer(best, text, i, blank, Kind.Blank, defaultCategory);
            return best;
        }

        private Token Longer(Token best, string text, int i, string literal, Kind kind, T category, string close = null)
        {
            // For a framing, the close string rides in Inner until CloseFraming uses it.
            if (!LiteralAt(text, i, literal) || (best != null && literal.Length <= best.End - best.Start)) return best;
            return new Token { Kind = kind, Start = i, End = i + literal.Length, Category = category, Inner = close };
        }

        /// <summary>
        /// A literal that begins or ends with a letter or digit matches only at a word boundary.
        /// </summary>
        private static bool LiteralAt(string text, int i, string literal)
        {
            if (string.IsNullOrEmpty(literal) || i + literal.Length > text.Length) return false;
            if (string.CompareOrdinal(text, i, literal, 0, literal.Length) != 0) return false;
            // Example: "OR" does not match in "ORDER" or in "X_OR", while "(" has no letter or
            // digit at either end and matches anywhere.
            if (char.IsLetterOrDigit(literal[0]) && i > 0 && IsWordChar(text[i - 1])) return false;
            int end = i + literal.Length;
            if (char.IsLetterOrDigit(literal[literal.Length - 1]) && end < text.Length && IsWordChar(text[end])) return false;
            return true;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        /// <summary>
        /// A variable ends where the text ends or where a blank, separator or framing begins.
        /// </summary>
        private bool EndsToken(string text, int end)
        {
            if (end == text.Length) return true;
            // Function prefixes do not count as boundaries, so a variable followed directly by one
            // does not end there. With the blank " ", a digits pattern matches "12" in "12 a" but
            // nothing in "12a".
            foreach (string blank in blanks) if (LiteralAt(text, end, blank)) return true;
            foreach (KeyValuePair<T, string> separator in separators) if (LiteralAt(text, end, separator.Value)) return true;
            foreach (KeyValuePair<T, KeyValuePair<string, string>> framing in framings)
                if (LiteralAt(text, end, framing.Value.Key) || LiteralAt(text, end, framing.Value.Value)) return true;
            return false;
        }

        /// <summary>
        /// Finds the close of the framing opened by the token; framings nest, and the token then
        /// spans up to that close with its content in Inner.
        /// </summary>
        private void CloseFraming(string text, Token open)
        {
            Stack<string> closes = new Stack<string>();
            closes.Push(open.Inner);
            int j = open.End;
            while (j < text.Length)
            {
                int openLength = 0;
                string nextClose = null;
                foreach (KeyValuePair<T, KeyValuePair<string, string>> framing in framings)
                {
                    // At each position the longest opener is found. A close that matches there
                    // wins when it is at least as long, so a framing whose open and close are the
                    // same string, such as quotes, does not nest.
                    if (framing.Value.Key.Length > openLength && LiteralAt(text, j, framing.Value.Key))
                    {
                        openLength = framing.Value.Key.Length;
                        nextClose = framing.Value.Value;
                    }
                }
                string close = closes.Peek();
                if (LiteralAt(text, j, close) && close.Length >= openLength)
                {
                    // Example: in "(a(b)c)" the inner "(" pushes ")", the first ")" pops it, and
                    // the last ")" empties the stack, which gives Inner "a(b)c".
                    closes.Pop();
                    if (closes.Count == 0)
                    {
                        open.Inner = text.Substring(open.End, j - open.End);
                        open.End = j + close.Length;
                        return;
                    }
                    j += close.Length;
                }
                else if (openLength > 0)
                {
                    closes.Push(nextClose);
                    j += openLength;
                }
                else j++;
            }
            // An unclosed framing aborts the whole Parse with a FormatException naming the opener,
            // since End still sits just after it.
            throw new FormatException("'" + text.Substring(open.Start, open.End - open.Start) + "' is not closed by '" + open.Inner + "'");
        }

        /// <summary>
        /// Yields every position where the elements from index onward can end, backtracking through
        /// optional and repeated ones. An optional element is first tried as skipped, and a '+'
        /// element yields after each repetition: "+0-9" on "123 " from 0 yields 1, 2 and 3.
        /// </summary>
        private static IEnumerable<int> MatchEnds(List<Element> elements, int index, string text, int pos)
        {
            if (index == elements.Count)
            {
                yield return pos;
                yield break;
            }
            Element element = elements[index];
            if (element.Optional)
                foreach (int end in MatchEnds(elements, index + 1, text, pos)) yield return end;
            int p = pos;
            while (true)
            {
                int q = element.MatchOnce(text, p);
                if (q < 0) break;
                foreach (int end in MatchEnds(elements, index + 1, text, q)) yield return end;
                if (!element.Plus) break;
                p = q;
            }
        }

        private static IEnumerable<string> SplitOutsideBrackets(string pattern)
        {
            // '&' splits only at bracket depth 0, and the last part is always yielded, so a
            // pattern without '&' is a single element.
            int depth = 0, start = 0;
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '[') depth++;
                else if (pattern[i] == ']') depth--;
                else if (pattern[i] == '&' && depth == 0)
                {
                    yield return pattern.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return pattern.Substring(start);
        }
    }
}
