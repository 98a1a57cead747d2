using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValvaVio.Instrumentation.Helpers.SQL
{
    /// <summary>
    /// This state machine sanitizes a SQL string by stripping all literals.
    /// <p>
    /// The state machine is initialized in the <code>Copy</code> state that copies
    /// the query chars unless an escape or a literal marker (<code>'</code>, or for some
    /// dbs <code>"</code>) is found.
    /// <p>
    /// When we reach the end of a literal, the state machine copies back the query
    /// chars. No attempt is made to differentiate a doubled literal marker (representing
    /// an escaped marker) from the end of the literal. This is safe in the context of
    /// SQL since two adjacent literals are concatenated anyway.
    /// <p>
    /// Literals are always replaced by the <code>REPLACEMENT_CHAR</code>, even white space.
    /// The goal here is to hide sensitive data, so even whitespace, while not sensitive per se,
    /// could be used in some contexts to disclose that data.
    /// <p>
    /// The state machine recognizes numerical literals, which are displayed
    /// as just one <code>REPLACEMENT</code> char.
    /// <p>
    /// Identifiers, column names, field names, can be quoted, preventing literal
    /// detection. Unfortunately, we don't know, in presence of a quoted identifier whether
    /// it is actually a literal or an identifier. So the state machine remembers the quoted
    /// string and after its closing marker, determines whether that quoted string was the
    /// name of an identifier. If the next char is an open paren, then it is in identifier.
    /// Example:
    /// <pre>
    /// "would be a literal"
    /// "an identifier"(2345, 'a literal')
    /// </pre>
    /// </summary>
    public class SQLSanitizer
    {
        // States
        private enum State { Copy, CopyEscape,
            StringStart, StringBody, StringEscape, StringEnd,
            Number, NumberExtension,
            Identifier, QuotedIdentifier, QuotedIdentifierEscape }

        /// <summary>
        /// Every literal collapses to this one char, whatever its length.
        /// </summary>
        private const char ReplacementChar = '?';
        private const char EscapeChar = '\\';
        private Dictionary<char, char> LiteralQuotes = new Dictionary<char, char>();
        private Dictionary<char, char> IdentifierQuotes = new Dictionary<char, char>();

        /// <summary>
        /// Any of these chars, or white space, ends an identifier and returns to Copy.
        /// </summary>
        private static char[] SQLOperatorChars = { '.', ';', '(', ')', ',',
			                               '+', '-', '/', '*', '|',
			                               '=', '!', '^', '>', '<', '[', ']' };

        // Private constructor.  Options are presented in GetSanitizer
        private SQLSanitizer()
        {
        }

        public static SQLSanitizer GetSanitizer(Helpers.SQL.SanitizeMode sanitizeMode, string statementClassName)
        {

            // Callers must allow for a null sanitizer in this mode.
            if (sanitizeMode == SanitizeMode.Disabled)
                return (null);

            SQLSanitizer  sanitizer = new SQLSanitizer();
            sanitizer.LiteralQuotes.Put('\'', '\'');

            // An explicit mode chooses the role of double quotes; the provider name only decides
            // it when neither mode is given.
            if (sanitizeMode == SanitizeMode.DropDoubleQuoted)
                sanitizer.LiteralQuotes.Put('"', '\"');
            else if (sanitizeMode == SanitizeMode.KeepDoubleQuoted)
                sanitizer.IdentifierQuotes.Put('"', '\"');
            else {
                // Upon receiving a blank 'SanitizeMode' parameter, attempt to choose an appropriate level
                if (statementClassName.Contains("postgresql") || statementClassName.Contains("oracle")) {
                    sanitizer.IdentifierQuotes.Put('"', '\"');
                    sanitizer.LiteralQuotes.Put('"', '\"');
                } else {
                    sanitizer.LiteralQuotes.Put('"', '\"');
                }
            }

            // Matching is case-sensitive substring matching, so the provider name must be
            // lowercase.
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

        /// <summary>
        /// Sanitizes the query by replacing sensitive data with constants.
        /// </summary>
        /// <param name="query"></param>
        /// <returns>Sanitized query.</returns>
        public string SanitizeQuery(string query)
        {
            StringBuilder sb = new StringBuilder();
            State state = State.Copy;

            // returnState and its counter are updated each step but are never read.
            State returnState = State.Copy;
            int words_returnState_set_back = 0;

            char stringClose = (char)0;
            // Empty input returns an empty string; a null query throws.
            for (int i = 0; i < query.Length; i++)
            {
                char c = query[i];
                if (state != returnState) {
                    returnState = state;
                }
                words_returnState_set_back++;

                switch (state)
                {
                    // The single replacement is written here on the first char after the opening
                    // quote, so 'abc' becomes ?.
                    case State.StringStart: // first char of a literal, anything different drops to Escape or Body
                        sb.Append(ReplacementChar);
                        // An empty literal '' still gives one ?.
                        if (c == stringClose)
                            state = State.StringEnd; // immediate value identified
                        else if (c == EscapeChar)
                            state = State.StringEscape;
                        else
                            state = State.StringBody;
                        break;

                    case State.StringBody:
                        // Body chars are dropped, not copied.
                        if (c == stringClose)
                            state = State.StringEnd;
                        else if(c == EscapeChar)
                            state = State.StringEscape;
                        break;

                    case State.StringEscape:
                        state = State.StringBody;
                        break;

                    // A second quote right after a close is treated as a doubled quote, so 'it''s'
                    // stays a single ?.
                    case State.StringEnd: // one closing quote that is unresolved
                        if (c == stringClose)
                            state = State.StringBody; // 2nd quote removed; go back to literal mode
                        else
                        {
                            // This char is copied without Copy-state checks, so a quote, letter or
                            // digit here is written out as is.
                            sb.Append(c); // copy the char following the literal
                            state = State.Copy;
                        }
                        break;

                    case State.CopyEscape:
                        sb.Append(c);
                        state = State.Copy;
                        break;

                    case State.Number:
                        // continue skips the rest of the step; the digit is dropped because ? was
                        // already written.
                        if (Char.IsDigit(c))
                            continue;
                        // Only uppercase E is treated as an exponent; 1e5 leaves "e5" to be copied
                        // as an identifier.
                        if (c == '.' || c == 'E')
                            state = State.NumberExtension;
                        else
                        {
                            sb.Append(c);
                            state = State.Copy;
                        }
                        break;

                    case State.NumberExtension:
                        // The char after '.' or 'E' is dropped whatever it is, so 1.x hides the x.
                        state = State.Number;
                        break;

                    case State.Identifier:
                        if (!LiteralQuotes.ContainsKey(c))
                            sb.Append(c);
                        // A quote directly after a word, as in N'abc', opens a literal, so the
                        // prefix stays and the text becomes ?.
                        if(LiteralQuotes.ContainsKey(c))
                        {
                            stringClose = LiteralQuotes.Get(c);
                            state = State.StringStart;
                        }
                        else if(Char.IsWhiteSpace(c) || SQLOperatorChars.Contains(c))
                            state = State.Copy;
                        break;

                    case State.QuotedIdentifier:
                        sb.Append(c);
                        // No check follows the closing quote, so a quoted identifier is never
                        // reclassified as a literal.
                        if (c == stringClose)
                            state = State.Copy;
                        else if (c == EscapeChar)
                            state = State.QuotedIdentifierEscape;
                        break;

                    case State.QuotedIdentifierEscape:
                        sb.Append(c);
                        state = State.QuotedIdentifier;
                        break;

                    case State.Copy:
                    default: // copy all valid values
                        // The opening quote is not copied; StringStart writes the ? in its place. A
                        // char in both tables, " for postgresql and oracle in Auto mode, opens a
                        // quoted identifier.
                        if (LiteralQuotes.ContainsKey(c) && !IdentifierQuotes.ContainsKey(c))
                        {
                            stringClose = LiteralQuotes.Get((char)c);
                            state = State.StringStart; // start bounding string, will continue to mask until Ending quote
                        }
                        else if (IdentifierQuotes.ContainsKey(c))
                        {
                            sb.Append(c);
                            stringClose = IdentifierQuotes.Get(c);
                            state = State.QuotedIdentifier;
                        }
                        else if (c == EscapeChar)
                        {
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
                            // A digit only starts a number here; digits within words stay in
                            // Identifier, so col1 is kept.
                            sb.Append(ReplacementChar);
                            state = State.Number;
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
