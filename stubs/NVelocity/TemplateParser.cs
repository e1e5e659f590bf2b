// Part of the NVelocity stand-in: reads a Velocity template into nodes.
// Understood: references $a $!a ${a} $!{a} with .Property, .Method(args) and [index] steps;
// ## line and #* *# block comments; #set, #if/#elseif/#else/#end, #foreach/#end (also written
// #{if} etc.); in expressions numbers, 'plain' and "interpolated $strings", true/false,
// ( ), ! not - * / % + - < <= > >= lt le gt ge == != eq ne && and || or.
// Anything else, including a # or $ that starts none of these, is text and passes unchanged.
// A ## comment takes its line end; a directive or #* *# comment alone on its line takes the
// whole line with it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NVelocity
{
    internal sealed class TemplateParser
    {
        private readonly string s;
        private readonly string name;
        private int pos;

        public TemplateParser(string template, string name)
        {
            s = template ?? "";
            this.name = name;
        }

        public List<Node> Parse()
        {
            List<Node> nodes = new List<Node>();
            Expr condition;
            int at;
            string end = ParseBlock(nodes, out condition, out at);
            if (end != null)
                throw Error("#" + end + " without #if or #foreach", at);
            return nodes;
        }

        /// <summary>
        /// Reads text and directives into <paramref name="nodes"/> up to #elseif, #else, #end
        /// (returned by name, the #elseif condition in <paramref name="condition"/>) or the end (null).
        /// </summary>
        private string ParseBlock(List<Node> nodes, out Expr condition, out int at)
        {
            condition = null;
            StringBuilder text = new StringBuilder();
            while (pos < s.Length)
            {
                char c = s[pos];
                int start = pos;
                // A backslash before $ or # stays as text and the reference after it is still
                // read, so \$a prints a backslash and then the value of $a in this stub, whereas
                // Velocity writes \$a as the literal text $a when $a is defined.
                if (c == '$')
                {
                    Reference r = ParseReference(true);
                    if (r != null)
                    {
                        Flush(text, nodes);
                        nodes.Add(new ReferenceNode { Reference = r });
                        continue;
                    }
                }
                else if (c == '#' && pos + 1 < s.Length && s[pos + 1] == '#')
                {
                    bool alone = BlankBefore(start);
                    int eol = s.IndexOf('\n', pos);
                    pos = eol < 0 ? s.Length : eol + 1;
                    if (alone)
                        TrimIndent(text, start);
                    continue;
                }
                else if (c == '#' && pos + 1 < s.Length && s[pos + 1] == '*')
                {
                    int close = s.IndexOf("*#", pos + 2, StringComparison.Ordinal);
                    if (close < 0)
                        throw Error("#* comment without *#", start);
                    pos = close + 2;
                    EndLine(text, start);
                    continue;
                }
                else if (c == '#')
                {
                    string directive = ReadDirective();
                    switch (directive)
                    {
                        case "set":
                            {
                                Expect('(');
                                SkipSpace();
                                int left = pos;
                                Reference target = pos < s.Length && s[pos] == '$' ? ParseReference(false) : null;
                                // Only a plain variable may stand on the left in this stub;
                                // Velocity also accepts a property, as in #set($a.B = 1), and
                                // assigns through it.
                                if (target == null || target.Steps.Count > 0)
                                    throw Error("#set needs a variable on the left", left);
                                SkipSpace();
                                Expect('=');
                                Expr value = ParseExpression();
                                SkipSpace();
                                Expect(')');
                                EndLine(text, start);
                                Flush(text, nodes);
                                nodes.Add(new SetNode { Variable = target.Name, Value = value });
                                continue;
                            }
                        case "if":
                            {
                                IfNode node = new IfNode();
                                Expr cond = ParseCondition();
                                EndLine(text, start);
                                Flush(text, nodes);
                                string end;
                                int endAt;
                                do
                                {
                                    List<Node> body = new List<Node>();
                                    node.Conditions.Add(cond);
                                    node.Bodies.Add(body);
                                    end = ParseBlock(body, out cond, out endAt);
                                } while (end == "elseif");
                                if (end == "else")
                                {
                                    node.Else = new List<Node>();
                                    end = ParseBlock(node.Else, out cond, out endAt);
                                }
                                if (end != "end")
                                    throw Error(end == null ? "#if without #end" : "#" + end + " after #else", end == null ? start : endAt);
                                nodes.Add(node);
                                continue;
                            }
                        case "foreach":
                            {
                                Expect('(');
                                SkipSpace();
                                int left = pos;
                                Reference variable = pos < s.Length && s[pos] == '$' ? ParseReference(false) : null;
                                if (variable == null || variable.Steps.Count > 0)
                                    throw Error("#foreach needs a variable", left);
                                SkipSpace();
                                if (!MatchWord("in"))
                                    throw Error("#foreach needs 'in'", pos);
                                Expr source = ParseExpression();
                                SkipSpace();
                                Expect(')');
                                EndLine(text, start);
                                Flush(text, nodes);
                                ForeachNode node = new ForeachNode { Variable = variable.Name, Source = source, Body = new List<Node>() };
                                Expr cond;
                                int endAt;
                                string end = ParseBlock(node.Body, out cond, out endAt);
                                if (end != "end")
                                    throw Error(end == null ? "#foreach without #end" : "#" + end + " inside #foreach", end == null ? start : endAt);
                                nodes.Add(node);
                                continue;
                            }
                        case "elseif":
                            condition = ParseCondition();
                            EndLine(text, start);
                            Flush(text, nodes);
                            at = start;
                            return directive;
                        case "else":
                        case "end":
                            EndLine(text, start);
                            Flush(text, nodes);
                            at = start;
                            return directive;
                    }
                }
                pos = start;
                text.Append(c);
                pos++;
            }
            Flush(text, nodes);
            at = pos;
            return null;
        }

        /// <summary>
        /// At a '#': reads a directive name (#name or #{name}) and returns it with the position
        /// after it (before the '(' for those that take one); returns null, position unchanged,
        /// when the '#' starts no directive.
        /// </summary>
        private string ReadDirective()
        {
            int p = pos + 1;
            bool braced = p < s.Length && s[p] == '{';
            if (braced)
                p++;
            int n = p;
            while (p < s.Length && s[p] >= 'a' && s[p] <= 'z')
                p++;
            string word = s.Substring(n, p - n);
            if (braced)
            {
                if (p >= s.Length || s[p] != '}')
                    return null;
                p++;
            }
            else if (p < s.Length && IsNameChar(s[p]))
                return null;
            // #macro, #parse, #include and #stop reach the null return below and so stay as text
            // in this stub, unlike Velocity, which runs them.
            switch (word)
            {
                case "set":
                case "if":
                case "elseif":
                case "foreach":
                    while (p < s.Length && (s[p] == ' ' || s[p] == '\t'))
                        p++;
                    if (p >= s.Length || s[p] != '(')
                        return null;
                    pos = p;
                    return word;
                case "else":
                case "end":
                    pos = p;
                    return word;
            }
            return null;
        }

        private Expr ParseCondition()
        {
            Expect('(');
            Expr e = ParseExpression();
            SkipSpace();
            Expect(')');
            return e;
        }

        /// <summary>
        /// At a '$': reads a reference. In text a '$' that starts none, or a step that does not
        /// parse, is left as text; inside a directive it is an error.
        /// </summary>
        private Reference ParseReference(bool inText)
        {
            int start = pos;
            int p = pos + 1;
            bool silent = p < s.Length && s[p] == '!';
            if (silent)
                p++;
            bool formal = p < s.Length && s[p] == '{';
            if (formal)
                p++;
            if (p >= s.Length || !IsNameStart(s[p]))
            {
                if (inText)
                    return null;
                throw Error("'$' without a name", start);
            }
            pos = p;
            Reference r = new Reference { Name = ReadName(), Silent = silent };
            while (pos < s.Length)
            {
                int stepStart = pos;
                try
                {
                    if (s[pos] == '.' && pos + 1 < s.Length && IsNameStart(s[pos + 1]))
                    {
                        pos++;
                        Step step = new Step { Name = ReadName() };
                        if (pos < s.Length && s[pos] == '(')
                        {
                            pos++;
                            step.Arguments = new List<Expr>();
                            SkipSpace();
                            if (pos < s.Length && s[pos] == ')')
                                pos++;
                            else
                                while (true)
                                {
                                    step.Arguments.Add(ParseExpression());
                                    SkipSpace();
                                    if (pos < s.Length && s[pos] == ',')
                                    {
                                        pos++;
                                        continue;
                                    }
                                    Expect(')');
                                    break;
                                }
                        }
                        r.Steps.Add(step);
                    }
                    else if (s[pos] == '[')
                    {
                        pos++;
                        Step step = new Step { Index = ParseExpression() };
                        SkipSpace();
                        Expect(']');
                        r.Steps.Add(step);
                    }
                    else
                        break;
                }
                catch (FormatException)
                {
                    if (!inText)
                        throw;
                    pos = stepStart;
                    break;
                }
            }
            if (formal)
            {
                if (pos >= s.Length || s[pos] != '}')
                {
                    if (inText)
                    {
                        pos = start;
                        return null;
                    }
                    throw Error("'${' without '}'", start);
                }
                pos++;
            }
            r.Source = s.Substring(start, pos - start);
            return r;
        }

        private Expr ParseExpression()
        {
            Expr left = ParseAnd();
            while (Match("||") || MatchWord("or"))
                left = new Binary { Op = "||", Left = left, Right = ParseAnd() };
            return left;
        }

        private Expr ParseAnd()
        {
            Expr left = ParseEquality();
            while (Match("&&") || MatchWord("and"))
                left = new Binary { Op = "&&", Left = left, Right = ParseEquality() };
            return left;
        }

        private Expr ParseEquality()
        {
            Expr left = ParseRelation();
            while (true)
            {
                string op = Match("==") || MatchWord("eq") ? "==" : Match("!=") || MatchWord("ne") ? "!=" : null;
                if (op == null)
                    return left;
                left = new Binary { Op = op, Left = left, Right = ParseRelation() };
            }
        }

        private Expr ParseRelation()
        {
            Expr left = ParseSum();
            while (true)
            {
                string op = Match("<=") || MatchWord("le") ? "<="
                    : Match(">=") || MatchWord("ge") ? ">="
                    : Match("<") || MatchWord("lt") ? "<"
                    : Match(">") || MatchWord("gt") ? ">" : null;
                if (op == null)
                    return left;
                left = new Binary { Op = op, Left = left, Right = ParseSum() };
            }
        }

        private Expr ParseSum()
        {
            Expr left = ParseProduct();
            while (true)
            {
                string op = Match("+") ? "+" : Match("-") ? "-" : null;
                if (op == null)
                    return left;
                left = new Binary { Op = op, Left = left, Right = ParseProduct() };
            }
        }

        private Expr ParseProduct()
        {
            Expr left = ParseUnary();
            while (true)
            {
                string op = Match("*") ? "*" : Match("/") ? "/" : Match("%") ? "%" : null;
                if (op == null)
                    return left;
                left = new Binary { Op = op, Left = left, Right = ParseUnary() };
            }
        }

        private Expr ParseUnary()
        {
            SkipSpace();
            if ((pos + 1 >= s.Length || s[pos + 1] != '=') && Match("!") || MatchWord("not"))
                return new Unary { Op = "!", Operand = ParseUnary() };
            if (pos < s.Length && s[pos] == '-' && !(pos + 1 < s.Length && char.IsDigit(s[pos + 1])))
            {
                pos++;
                return new Unary { Op = "-", Operand = ParseUnary() };
            }
            return ParsePrimary();
        }

        private Expr ParsePrimary()
        {
            SkipSpace();
            if (pos >= s.Length)
                throw Error("expression expected", pos);
            char c = s[pos];
            if (c == '(')
            {
                pos++;
                Expr e = ParseExpression();
                SkipSpace();
                Expect(')');
                return e;
            }
            if (c == '$')
                return ParseReference(false);
            if (c == '"' || c == '\'')
            {
                int close = s.IndexOf(c, pos + 1);
                if (close < 0)
                    throw Error("string without its closing quote", pos);
                string value = s.Substring(pos + 1, close - pos - 1);
                pos = close + 1;
                if (c == '"' && (value.IndexOf('$') >= 0 || value.IndexOf('#') >= 0))
                    return new InterpolatedString { Parts = new TemplateParser(value, name).Parse() };
                return new Literal { Value = value };
            }
            if (char.IsDigit(c) || c == '-')
            {
                int start = pos++;
                while (pos < s.Length && char.IsDigit(s[pos]))
                    pos++;
                if (pos + 1 < s.Length && s[pos] == '.' && char.IsDigit(s[pos + 1]))
                {
                    pos++;
                    while (pos < s.Length && char.IsDigit(s[pos]))
                        pos++;
                    return new Literal { Value = double.Parse(s.Substring(start, pos - start), CultureInfo.InvariantCulture) };
                }
                long n;
                if (!long.TryParse(s.Substring(start, pos - start), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
                    throw Error("number too large", start);
                return new Literal { Value = n >= int.MinValue && n <= int.MaxValue ? (object)(int)n : n };
            }
            if (MatchWord("true"))
                return new Literal { Value = true };
            if (MatchWord("false"))
                return new Literal { Value = false };
            // A list or range such as [1, 2] or [1..3] ends in this error in the stub, whereas
            // Velocity evaluates it to a list.
            throw Error("unexpected '" + c + "'", pos);
        }

        private string ReadName()
        {
            int start = pos;
            while (pos < s.Length && IsNameChar(s[pos]))
                pos++;
            return s.Substring(start, pos - start);
        }

        private static bool IsNameStart(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_';
        }

        private static bool IsNameChar(char c)
        {
            return IsNameStart(c) || (c >= '0' && c <= '9');
        }

        private void SkipSpace()
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                pos++;
        }

        private bool Match(string token)
        {
            SkipSpace();
            if (string.CompareOrdinal(s, pos, token, 0, token.Length) != 0)
                return false;
            pos += token.Length;
            return true;
        }

        private bool MatchWord(string word)
        {
            SkipSpace();
            int end = pos + word.Length;
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0 || (end < s.Length && IsNameChar(s[end])))
                return false;
            pos = end;
            return true;
        }

        private void Expect(char c)
        {
            if (pos >= s.Length || s[pos] != c)
                throw Error("'" + c + "' expected", pos);
            pos++;
        }

        private static void Flush(StringBuilder text, List<Node> nodes)
        {
            if (text.Length == 0)
                return;
            nodes.Add(new TextNode { Text = text.ToString() });
            text.Length = 0;
        }

        /// <summary>True when only spaces or tabs stand between the line's start and <paramref name="at"/>.</summary>
        private bool BlankBefore(int at)
        {
            int p = at - 1;
            while (p >= 0 && (s[p] == ' ' || s[p] == '\t'))
                p--;
            return p < 0 || s[p] == '\n';
        }

        /// <summary>Drops the spaces and tabs before <paramref name="at"/> on its line from the text.</summary>
        private void TrimIndent(StringBuilder text, int at)
        {
            int p = at;
            while (p > 0 && (s[p - 1] == ' ' || s[p - 1] == '\t'))
                p--;
            int n = Math.Min(at - p, text.Length);
            text.Length -= n;
        }

        /// <summary>
        /// After a directive that started at <paramref name="at"/>: when it stands alone on its
        /// line, drops the line's indentation from the text and skips the rest of the line.
        /// </summary>
        private void EndLine(StringBuilder text, int at)
        {
            if (!BlankBefore(at))
                return;
            int p = pos;
            while (p < s.Length && (s[p] == ' ' || s[p] == '\t'))
                p++;
            if (p < s.Length && s[p] == '\r' && p + 1 < s.Length && s[p + 1] == '\n')
                p += 2;
            else if (p < s.Length && s[p] == '\n')
                p++;
            else if (p < s.Length)
                return;
            TrimIndent(text, at);
            pos = p;
        }

        /// <summary>
        /// Parse errors are FormatException in this stub, where NVelocity raises
        /// ParseErrorException.
        /// </summary>
        private FormatException Error(string message, int at)
        {
            int line = 1, column = 1;
            for (int i = 0; i < at && i < s.Length; i++)
            {
                if (s[i] == '\n')
                {
                    line++;
                    column = 1;
                }
                else
                    column++;
            }
            return new FormatException((string.IsNullOrEmpty(name) ? "" : name + ": ") + message + " at line " + line + ", column " + column);
        }
    }
}
