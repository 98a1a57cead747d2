/*
 * Replaces literal values in SQL text with ? while keeping keywords, identifiers, operators and
 * whitespace. GetSanitizer decides which quote characters open string literals and which open
 * quoted identifiers, based on the sanitize mode and a provider name, and returns null when
 * sanitizing is disabled. SanitizeQuery then walks the query once through a small state machine
 * that appends to a StringBuilder, keeping the closing quote of the current string or quoted
 * identifier in one shared local. For example, WHERE name = 'abc' AND id = 42 becomes WHERE name =
 * ? AND id = ?.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Helpers;

namespace ValteMex.Instrumentation.Helpers.SQL
{
    public interface ISQLSanitizer
    {
        string SanitizeQuery(string query);
    }

    /// <summary>
    /// Sanitize SQL statement followed by SQLSanitizeMode configuration by following rules:
    /// - identifiers ([a-zA-Z_][a-zA-Z0-9_]*) outside identifier quotes and operators are kept as they are
    /// - literals (single and double quoted strings, numbers) are substitute by ?
    /// - whitespaces and operators (.: ;()[],+-/*|=!^&lt;&gt;) outside identifier and literal quotes are preserved
    /// - backslash (\) escapes quotes in literals and identifiers
    /// </summary>
    public class SQLSanitizer
    {
        /// <summary>
        /// Emitted once per string literal and once per number, whatever their length.
        /// </summary>
        private const char ReplacementChar = '?';
        /// <summary>
        /// Outside quotes, the backslash is copied together with the next character; inside strings
        /// and quoted identifiers it stops the next character from closing them.
        /// </summary>
        private const char EscapeChar = '\\';

        /// <summary>
        /// Instances come only from GetSanitizer, which fills the quote tables.
        /// </summary>
        private SQLSanitizer()
        {
        }

        /// <summary>
        /// Both tables map an opening quote to the character that closes it; a character may sit in
        /// both, as the double quote does for postgresql and oracle in Auto mode.
        /// </summary>
        private Dictionary<char, char> LiteralQuotes = new Dictionary<char, char>();
        private Dictionary<char, char> IdentifierQuotes = new Dictionary<char, char>();

        /// <summary>
        /// The provider is chosen by case-sensitive substring tests on statementClassName, so it
        /// must be non-null for every mode except Disabled. The single quote is always a literal
        /// quote. For "microsoft" in Auto mode, the double quote becomes a literal quote and [ ] an
        /// identifier pair.
        /// </summary>
        public static SQLSanitizer GetSanitizer(SanitizeMode sanitizeMode, string statementClassName)
        {
            if (sanitizeMode == SanitizeMode.Disabled)
            {
                // Callers receive null here and have to check for it before calling SanitizeQuery.
                return null;
            }

            var sanitizer = new SQLSanitizer();
            sanitizer.LiteralQuotes.Put('\'', '\'');

            // details: https://en.wikipedia.org/wiki/Quotation_mark_in_computing
            if (sanitizeMode == SanitizeMode.DropDoubleQuoted)
            {
                sanitizer.LiteralQuotes.Put('"', '"');
            }
            else if (sanitizeMode == SanitizeMode.KeepDoubleQuoted)
            {
                sanitizer.IdentifierQuotes.Put('"', '"');
            }
            else if (statementClassName.Contains("postgresql") || statementClassName.Contains("oracle"))
            {
                sanitizer.IdentifierQuotes.Put('"', '"');
                sanitizer.LiteralQuotes.Put('"', '"');
            }
            else
            {
                sanitizer.LiteralQuotes.Put('"', '"');
            }

            // Runs in every enabled mode, independent of the double-quote choice above.
            if (statementClassName.Contains("mysql"))
            {
                sanitizer.IdentifierQuotes.Put('`', '`');
            }
            else if (statementClassName.Contains("sybase") || statementClassName.Contains("microsoft"))
            {
                sanitizer.IdentifierQuotes.Put('[', ']');
            }

            return sanitizer;
        }

        private enum State
        {
            Copy,
            CopyEscape,
            StringStart,
            StringBody,
            StringEscape,
            StringEnd,
            Number,
            NumberExtension,
            Identifier,
            QuotedIdentifier,
            QuotedIdentifierEscape
        }

        /// <summary>
        /// Whitespace or one of these characters ends an identifier; that character has already
        /// been appended by then.
        /// </summary>
        private static char[] SQLOperatorChars = new char[] { '.', ';', '(', ')', ',', '+', '-', '/', '*', '|', '=', '!', '^', '>', '<', '[', ']' };

        /// <summary>
        /// A null query throws at query.Length, and an empty one returns an empty string. The scan
        /// never looks ahead, so each character is handled in the state its predecessor left.
        /// </summary>
        public string SanitizeQuery(string query)
        {
            var sb = new StringBuilder();

            var state = State.Copy;
            var lastState = State.Copy;

            var i = 0;
            // Set whenever a string or quoted identifier opens, then compared by the body states
            // to find its end.
            var terminatingChar = '\0';

            while (i < query.Length)
            {
                var c = query[i];

                // do not remember is this escaped state
                if (state != lastState)
                {
                    lastState = state;
                }

                // Advanced before the switch, so each state consumes exactly the character just
                // read.
                i++;

                switch (state)
                {
                    // simple strings
                    // string start state; replace a char by ?
                    case State.StringStart:
                        // Whatever character follows the opening quote produces the single ?. For
                        // an empty literal '' that character is the closing quote itself, which
                        // moves straight to StringEnd.
                        sb.Append(ReplacementChar);
                        if (c == terminatingChar)
                        {
                            state = State.StringEnd;
                        }
                        else if (c == EscapeChar)
                        {
                            state = State.StringEscape;
                        }
                        else
                        {
                            state = State.StringBody;
                        }

                        break;
                    // string body state; no push to query
                    case State.StringBody:
                        if (c == terminatingChar)
                        {
                            state = State.StringEnd;
                        }
                        else if (c == EscapeChar)
                        {
                            state = State.StringEscape;
                        }

                        break;
                    // string escape state; skip the escaped char; no push
                    case State.StringEscape:
                        // The escaped character is dropped along with the rest of the literal, so
                        // in 'a\'b' the \' does not close it.
                        state = State.StringBody;

                        break;
                    // string end state; copy everything is not the same as string terminator
                    case State.StringEnd:
                        // A terminator right after the closing one, as in 'it''s', reopens the
                        // body, so the whole literal still yields one ?.
                        if (c == terminatingChar)
                        {
                            // double
                            state = State.StringBody;
                        }
                        else
                        {
                            // Any other character is copied as is, and scanning resumes in Copy
                            // with the next character.
                            sb.Append(c);
                            state = State.Copy;
                        }

                        break;
                    // escaped char states; copy only
                    case State.CopyEscape:
                        sb.Append(c);
                        state = State.Copy;

                        break;
                    // replace numbers by ? state; replace a string of digits by ?
                    case State.Number:
                        if (Char.IsDigit(c))
                        {
                            // keep in replacement state
                        }
                        else if (c == '.' || c == 'E')
                        {
                            // Only '.' and uppercase 'E' extend a number. For 1.5E+3, '.' and 'E'
                            // each pass through NumberExtension, which swallows the following 5
                            // and +, leaving a single ?.
                            state = State.NumberExtension;
                        }
                        else
                        {
                            // The character that ends the number is copied but not itself
                            // classified.
                            sb.Append(c);
                            state = State.Copy;
                        }

                        break;
                    // decimal or exponents
                    case State.NumberExtension:
                        // The character after '.' or 'E' is consumed without any check, which lets
                        // a sign follow the exponent.
                        state = State.Number;

                        break;
                    case State.Identifier:
                        // Later letters and digits stay, so col1 is kept whole and its 1 is not
                        // replaced.
                        if (!LiteralQuotes.ContainsKey(c))
                            sb.Append(c);

                        // A literal quote right after identifier characters, such as N'x', starts
                        // a string; the prefix is kept and the literal becomes ?.
                        if (LiteralQuotes.ContainsKey(c))
                        {
                            // this is not ident, but string, treat like string
                            terminatingChar = LiteralQuotes.Get(c);
                            // Only LiteralQuotes is consulted in this state, so for postgresql in
                            // Auto mode a double quote directly after identifier characters opens
                            // a literal, not a quoted identifier.
                            state = State.StringStart;
                        }
                        else if (Char.IsWhiteSpace(c) || SQLOperatorChars.Contains(c))
                        {
                            state = State.Copy;
                        }

                        break;
                    case State.QuotedIdentifier:
                        // The quoted identifier is copied verbatim including both quotes; a
                        // backslash passes the next character through without closing, as in
                        // [a\]b].
                        sb.Append(c);
                        if (c == terminatingChar)
                        {
                            state = State.Copy;
                        }
                        else if (c == EscapeChar)
                        {
                            state = State.QuotedIdentifierEscape;
                        }
                        break;
                    case State.QuotedIdentifierEscape:
                        sb.Append(c);
                        state = State.QuotedIdentifier;

                        break;
                    case State.Copy:
                        // A character in both tables, the double quote for postgresql and oracle
                        // in Auto mode, opens a quoted identifier.
                        if (LiteralQuotes.ContainsKey(c) && !IdentifierQuotes.ContainsKey(c))
                        {
                            terminatingChar = LiteralQuotes.Get(c);
                            // The opening quote is not appended; StringStart emits the ? instead.
                            state = State.StringStart;

                            break;
                        }

                        if (IdentifierQuotes.ContainsKey(c))
                        {
                            // Identifier quotes stay in the output, unlike literal quotes.
                            sb.Append(c);
                            terminatingChar = IdentifierQuotes.Get(c);
                            state = State.QuotedIdentifier;

                            break;
                        }

                        if (c == EscapeChar)
                        {
                            // Both the backslash and the next character are kept, so \' outside a
                            // string does not start one.
                            sb.Append(c);
                            state = State.CopyEscape;
                        }
                        else if (Char.IsLetter(c) || c == '_')
                        {
                            sb.Append(c);
                            state = State.Identifier;
                        }
                        else if (Char.IsDigit(c))
                        {
                            // Digits start a number only at the beginning of a token.
                            sb.Append(ReplacementChar);
                            state = State.Number;
                        }
                        else
                        {
                            // Whitespace and operators are copied unchanged.
                            sb.Append(c);
                        }

                        break;
                }
            }

            return sb.ToString();
        }
    }
}
