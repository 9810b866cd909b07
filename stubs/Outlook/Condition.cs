// Part of the Outlook stand-in: evaluates the filters of Items.Restrict and Application.AdvancedSearch
// on a mail, in the forms the add-in builds:
//   DASL ("@SQL=" for Restrict, bare for AdvancedSearch): "<schema>" = 'text', "<schema>" like '%text%'
//   (% is the wildcard: prefix, suffix or substring), <> < > <= >=, ci_startswith, ci_phrasematch,
//   "<schema>" IS NULL, NOT(...), AND, OR, parentheses. A schema is a PropertyAccessor schema
//   (proptag or named string property, any spelling of it; a missing property is null) or
//   urn:schemas:mailheader:subject / urn:schemas:httpmail:subject.
//   Jet: [Subject] = 'text', [Categories] = 'text', [Attachment] > 0 (the number of attachments),
//   with the same operators and connectives.
// Comparisons of text ignore case, as Outlook's do. In a quoted literal its own quote doubled stands
// for one: '' in 'text', "" in "<schema>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    internal abstract class Condition
    {
        public abstract bool Matches(MailItem mail);

        /// <summary>Parses a filter; one that the stand-in cannot read throws a COMException, as Outlook does.</summary>
        public static Condition Parse(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                throw ComErrors.InvalidCondition(filter ?? string.Empty, "the condition is empty");
            }

            var text = filter.Trim();
            if (text.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(5);
            }

            var parser = new Parser(filter, Tokenize(filter, text));
            var condition = parser.ParseOr();
            parser.ExpectEnd();
            return condition;
        }

        private static List<Token> Tokenize(string filter, string text)
        {
            var tokens = new List<Token>();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')')
                {
                    tokens.Add(new Token(c == '(' ? TokenKind.Open : TokenKind.Close, c.ToString()));
                    i++;
                }
                else if (c == '"')
                {
                    tokens.Add(new Token(TokenKind.Property, ReadQuoted(filter, text, ref i, '"')));
                }
                else if (c == '\'')
                {
                    tokens.Add(new Token(TokenKind.Text, ReadQuoted(filter, text, ref i, '\'')));
                }
                else if (c == '[')
                {
                    var end = text.IndexOf(']', i);
                    if (end < 0)
                    {
                        throw ComErrors.InvalidCondition(filter, "a [ is not closed");
                    }

                    tokens.Add(new Token(TokenKind.Field, text.Substring(i + 1, end - i - 1).Trim()));
                    i = end + 1;
                }
                else if (c == '=' || c == '<' || c == '>')
                {
                    var op = c.ToString();
                    if (i + 1 < text.Length && (text[i + 1] == '=' || (c == '<' && text[i + 1] == '>')))
                    {
                        op += text[i + 1];
                    }

                    tokens.Add(new Token(TokenKind.Operator, op));
                    i += op.Length;
                }
                else if (char.IsDigit(c) || c == '-' || c == '.')
                {
                    var start = i++;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }

                    tokens.Add(new Token(TokenKind.Number, text.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    var start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    {
                        i++;
                    }

                    tokens.Add(new Token(TokenKind.Word, text.Substring(start, i - start).ToUpperInvariant()));
                }
                else
                {
                    throw ComErrors.InvalidCondition(filter, "unexpected '" + c + "'");
                }
            }

            tokens.Add(new Token(TokenKind.End, string.Empty));
            return tokens;
        }

        private static string ReadQuoted(string filter, string text, ref int i, char quote)
        {
            var builder = new StringBuilder();
            i++;
            while (i < text.Length)
            {
                var c = text[i];
                if (c == quote && i + 1 < text.Length && text[i + 1] == c)
                {
                    builder.Append(c);
                    i += 2;
                }
                else if (c == quote)
                {
                    i++;
                    return builder.ToString();
                }
                else
                {
                    builder.Append(c);
                    i++;
                }
            }

            throw ComErrors.InvalidCondition(filter, "a " + quote + " is not closed");
        }

        private enum TokenKind
        {
            Open,
            Close,
            Property,
            Field,
            Text,
            Number,
            Operator,
            Word,
            End,
        }

        private sealed class Token
        {
            public Token(TokenKind kind, string text)
            {
                this.Kind = kind;
                this.Text = text;
            }

            public TokenKind Kind { get; }

            public string Text { get; }
        }

        private sealed class Parser
        {
            private readonly string filter;
            private readonly List<Token> tokens;
            private int position;

            public Parser(string filter, List<Token> tokens)
            {
                this.filter = filter;
                this.tokens = tokens;
            }

            private Token Current => this.tokens[this.position];

            public Condition ParseOr()
            {
                var left = this.ParseAnd();
                while (this.IsWord("OR"))
                {
                    this.position++;
                    left = new Either(left, this.ParseAnd());
                }

                return left;
            }

            public void ExpectEnd()
            {
                if (this.Current.Kind != TokenKind.End)
                {
                    throw this.Error("unexpected \"" + this.Current.Text + "\"");
                }
            }

            private Condition ParseAnd()
            {
                var left = this.ParseUnary();
                while (this.IsWord("AND"))
                {
                    this.position++;
                    left = new Both(left, this.ParseUnary());
                }

                return left;
            }

            private Condition ParseUnary()
            {
                if (this.IsWord("NOT"))
                {
                    this.position++;
                    return new Not(this.ParseUnary());
                }

                if (this.Current.Kind == TokenKind.Open)
                {
                    this.position++;
                    var inner = this.ParseOr();
                    if (this.Current.Kind != TokenKind.Close)
                    {
                        throw this.Error("a ( is not closed");
                    }

                    this.position++;
                    return inner;
                }

                return this.ParseComparison();
            }

            private Condition ParseComparison()
            {
                var property = this.ParseProperty();
                var token = this.Current;
                this.position++;
                if (token.Kind == TokenKind.Word && token.Text == "IS")
                {
                    var negated = this.IsWord("NOT");
                    if (negated)
                    {
                        this.position++;
                    }

                    if (!this.IsWord("NULL"))
                    {
                        throw this.Error("IS must be followed by NULL or NOT NULL");
                    }

                    this.position++;
                    Condition isNull = new Compare(property, "ISNULL", null);
                    return negated ? new Not(isNull) : isNull;
                }

                string op;
                if (token.Kind == TokenKind.Operator)
                {
                    op = token.Text;
                }
                else if (token.Kind == TokenKind.Word && (token.Text == "LIKE" || token.Text == "CI_STARTSWITH" || token.Text == "CI_PHRASEMATCH"))
                {
                    op = token.Text;
                }
                else
                {
                    throw this.Error("an operator is expected after the property, not \"" + token.Text + "\"");
                }

                var value = this.Current;
                if (value.Kind != TokenKind.Text && value.Kind != TokenKind.Number)
                {
                    throw this.Error("a value is expected after " + op);
                }

                this.position++;
                if (value.Kind == TokenKind.Text)
                {
                    return new Compare(property, op, value.Text);
                }

                if (!double.TryParse(value.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                {
                    throw this.Error("\"" + value.Text + "\" is not a number");
                }

                return new Compare(property, op, number);
            }

            private Func<MailItem, object> ParseProperty()
            {
                var token = this.Current;
                this.position++;
                if (token.Kind == TokenKind.Property)
                {
                    var name = token.Text.Trim();
                    if (string.Equals(name, "urn:schemas:mailheader:subject", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, "urn:schemas:httpmail:subject", StringComparison.OrdinalIgnoreCase))
                    {
                        return mail => mail.Subject;
                    }

                    var key = PropertySchema.TryGetKey(name) ?? throw this.Error("the stand-in does not know the property \"" + name + "\"");
                    return mail => mail.GetPropertyOrNull(key);
                }

                if (token.Kind == TokenKind.Field)
                {
                    switch (token.Text.ToUpperInvariant())
                    {
                        case "SUBJECT":
                            return mail => mail.Subject;
                        case "CATEGORIES":
                            // The mail's Categories text is compared as a whole here, so a mail
                            // with two categories does not equal either one alone; Outlook matches
                            // an item when any one of its categories equals the literal.
                            return mail => mail.Categories;
                        case "ATTACHMENT":
                            return mail => mail.Attachments.Count;
                        default:
                            throw this.Error("the stand-in does not know the property [" + token.Text + "]");
                    }
                }

                throw this.Error("a property is expected, not \"" + token.Text + "\"");
            }

            private bool IsWord(string word)
            {
                return this.Current.Kind == TokenKind.Word && this.Current.Text == word;
            }

            private Exception Error(string reason)
            {
                return ComErrors.InvalidCondition(this.filter, reason);
            }
        }

        private sealed class Either : Condition
        {
            private readonly Condition left;
            private readonly Condition right;

            public Either(Condition left, Condition right)
            {
                this.left = left;
                this.right = right;
            }

            public override bool Matches(MailItem mail) => this.left.Matches(mail) || this.right.Matches(mail);
        }

        private sealed class Both : Condition
        {
            private readonly Condition left;
            private readonly Condition right;

            public Both(Condition left, Condition right)
            {
                this.left = left;
                this.right = right;
            }

            public override bool Matches(MailItem mail) => this.left.Matches(mail) && this.right.Matches(mail);
        }

        private sealed class Not : Condition
        {
            private readonly Condition inner;

            public Not(Condition inner)
            {
                this.inner = inner;
            }

            public override bool Matches(MailItem mail) => !this.inner.Matches(mail);
        }

        private sealed class Compare : Condition
        {
            private readonly Func<MailItem, object> property;
            private readonly string op;
            private readonly object value;

            public Compare(Func<MailItem, object> property, string op, object value)
            {
                this.property = property;
                this.op = op;
                this.value = value;
            }

            public override bool Matches(MailItem mail)
            {
                var actual = this.property(mail);
                if (this.op == "ISNULL")
                {
                    return actual == null || (actual is string empty && empty.Length == 0);
                }

                if (actual == null)
                {
                    return false;
                }

                switch (this.op)
                {
                    case "LIKE":
                        return Like(Convert.ToString(actual, CultureInfo.InvariantCulture), Convert.ToString(this.value, CultureInfo.InvariantCulture));
                    case "CI_STARTSWITH":
                        return Convert.ToString(actual, CultureInfo.InvariantCulture).StartsWith(Convert.ToString(this.value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                    case "CI_PHRASEMATCH":
                        // Any substring matches in this stub, so 'cat' finds "catalog"; Outlook's
                        // content index matches ci_phrasematch against whole words or phrases.
                        return Convert.ToString(actual, CultureInfo.InvariantCulture).IndexOf(Convert.ToString(this.value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) >= 0;
                }

                var order = Order(actual, this.value);
                switch (this.op)
                {
                    case "=":
                        return order == 0;
                    case "<>":
                        return order != 0;
                    case "<":
                        return order < 0;
                    case ">":
                        return order > 0;
                    case "<=":
                        return order <= 0;
                    default:
                        return order >= 0;
                }
            }

            /// <summary>Numbers and times by value (a time literal is local time), anything else as text ignoring case.</summary>
            private static int Order(object actual, object literal)
            {
                var text = Convert.ToString(literal, CultureInfo.InvariantCulture);
                switch (actual)
                {
                    case int _:
                    case double _:
                    case bool _:
                        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                        {
                            return Convert.ToDouble(actual, CultureInfo.InvariantCulture).CompareTo(number);
                        }

                        break;
                    case DateTime time:
                        // The literal is read as local time for DASL and Jet filters alike;
                        // Outlook reads a Jet time literal as local time but a DASL one as UTC, so
                        // a DASL comparison on a time is shifted by the local offset here.
                        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var when))
                        {
                            return DateTime.SpecifyKind(time, DateTimeKind.Utc).CompareTo(when);
                        }

                        break;
                }

                return string.Compare(Convert.ToString(actual, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>A LIKE pattern: % stands for any text, everything else for itself.</summary>
            private static bool Like(string actual, string pattern)
            {
                var parts = pattern.Split('%');
                if (parts.Length == 1)
                {
                    return string.Equals(actual, pattern, StringComparison.OrdinalIgnoreCase);
                }

                if (!actual.StartsWith(parts[0], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var at = parts[0].Length;
                for (var i = 1; i < parts.Length - 1; i++)
                {
                    var found = actual.IndexOf(parts[i], at, StringComparison.OrdinalIgnoreCase);
                    if (found < 0)
                    {
                        return false;
                    }

                    at = found + parts[i].Length;
                }

                var last = parts[parts.Length - 1];
                return actual.Length - last.Length >= at && actual.EndsWith(last, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
