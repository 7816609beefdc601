using System;
using System.Text;

namespace Brareza.Profiling.SQLProfiling.Filters
{
    [Serializable]
    internal class FilterTokenizer
    {
        /// <summary>
        /// A variable token starts with this character and goes on over letters, digits and
        /// underscores; the prefix stays in the token text.
        /// </summary>
        private const char VariablePrefix = '$';
        private const char StringQuote = '\'';
        private const char RegexQuote = '"';

        /// <summary>
        /// A maximal run of these characters is read as one operator, so "a==!b" yields the run
        /// "==!", which the switch below rejects.
        /// </summary>
        private static readonly char[] OperatorCharacters = new char[] { '>', '<', '=', '~', '!', '&', '|' };

        private string data;
        private StringBuilder tokenBuilder = new StringBuilder();
        /// <summary>
        /// Index of the next unread character; every branch leaves it just past the token it read.
        /// </summary>
        private int dataOffset;
        private FilterTokenType currentTokenType;
        private string currentToken;

        public FilterTokenizer(string data)
        {
            this.data = data;
        }

        protected string Data
        {
            get { return this.data; }
        }

        protected int DataOffset
        {
            get { return this.dataOffset; }
            set { this.dataOffset = value; }
        }

        protected StringBuilder TokenBuilder
        {
            get { return this.tokenBuilder; }
        }

        /// <summary>
        /// Clears the previous token first, so after a false result CurrentToken is empty and
        /// CurrentTokenType is None.
        /// </summary>
        public virtual bool MoveNext()
        {
            this.currentTokenType = FilterTokenType.None;
            this.currentToken = string.Empty;
            this.tokenBuilder.Length = 0;

            this.EatWhitespace();

            // Whitespace and comments may run to the end of the input, which ends tokenizing
            // rather than being an error.
            if (this.dataOffset >= this.data.Length)
            {
                return false;
            }

            // Consumes the first character; its kind picks which branch reads the rest of the
            // token.
            char ch = this.data[this.dataOffset++];

            if (Array.IndexOf(OperatorCharacters, ch) >= 0)
            {
                this.tokenBuilder.Append(ch);

                while (this.dataOffset < this.data.Length)
                {
                    ch = this.data[this.dataOffset++];
                    if (Array.IndexOf(OperatorCharacters, ch) < 0)
                    {
                        // Steps back so the character that ended the run is read again by the next
                        // call.
                        --this.dataOffset;
                        break;
                    }

                    this.tokenBuilder.Append(ch);
                }

                this.currentToken = this.tokenBuilder.ToString();

                switch (this.currentToken)
                {
                    case ">":
                        this.currentTokenType = FilterTokenType.GreaterThan;
                        break;

                    case "<":
                        this.currentTokenType = FilterTokenType.LessThan;
                        break;

                    case ">=":
                        this.currentTokenType = FilterTokenType.GreaterThanEqual;
                        break;

                    case "<=":
                        this.currentTokenType = FilterTokenType.LessThanEqual;
                        break;

                    case "==":
                        this.currentTokenType = FilterTokenType.Equals;
                        break;

                    case "!=":
                        this.currentTokenType = FilterTokenType.NotEquals;
                        break;

                    // The angle brackets facing outward mean contains, and with a tilde between
                    // them the test ignores case.
                    case "><":
                        this.currentTokenType = FilterTokenType.Contains;
                        break;

                    case "~=":
                        this.currentTokenType = FilterTokenType.EqualsCaseInsensitive;
                        break;

                    case ">~<":
                        this.currentTokenType = FilterTokenType.ContainsCaseInsensitive;
                        break;

                    case "!":
                        this.currentTokenType = FilterTokenType.Not;
                        break;

                    case "&":
                        this.currentTokenType = FilterTokenType.And;
                        break;

                    case "|":
                        this.currentTokenType = FilterTokenType.Or;
                        break;

                    // Any run not listed throws, for example a lone "=", "&&" or "=>".
                    default:
                        throw new Exception("Unexpected token: " + this.currentToken);
                }
            }
            else if (ch == VariablePrefix)
            {
                // A lone "$" is accepted and becomes a variable token holding only the prefix.
                this.tokenBuilder.Append(ch);

                while (this.dataOffset < this.data.Length)
                {
                    ch = this.data[this.dataOffset++];
                    if (ch != '_' && !char.IsLetterOrDigit(ch))
                    {
                        --this.dataOffset;
                        break;
                    }

                    this.tokenBuilder.Append(ch);
                }

                this.currentToken = this.tokenBuilder.ToString();
                this.currentTokenType = FilterTokenType.Variable;
            }
            else if (ch == StringQuote || ch == RegexQuote)
            {
                // The token keeps both enclosing quotes. A doubled quote inside stands for one
                // literal quote but both characters are kept, so 'it''s' gives the text 'it''s'
                // unchanged.
                char quote = ch;
                this.tokenBuilder.Append(ch);

                while (this.dataOffset < this.data.Length)
                {
                    ch = this.data[this.dataOffset++];
                    this.tokenBuilder.Append(ch);

                    if (ch == quote)
                    {
                        // Looks one character ahead: a second quote continues the string, anything
                        // else or the end of input closes it.
                        if (this.dataOffset < this.data.Length && this.data[this.dataOffset] == quote)
                        {
                            ch = this.data[this.dataOffset++];
                            this.tokenBuilder.Append(ch);
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                this.currentToken = this.tokenBuilder.ToString();

                // Length below 2 means only the opening quote was found at the end of the input;
                // for "'abc" the last character is not a quote, so it throws. The message shows
                // the last character read, not the token.
                if (this.currentToken.Length < 2 || this.currentToken[this.currentToken.Length - 1] != quote)
                {
                    throw new Exception("Unexpected token: " + ch);
                }

                // Single quotes give a plain string token and double quotes a regex token; the
                // text is stored the same way in both.
                if (quote == StringQuote)
                {
                    this.currentTokenType = FilterTokenType.QuotedString;
                }
                else
                {
                    this.currentTokenType = FilterTokenType.QuotedRegex;
                }
            }
            else if (ch == '(')
            {
                this.currentTokenType = FilterTokenType.OpenBracket;
                this.currentToken = "(";
            }
            else if (ch == ')')
            {
                this.currentTokenType = FilterTokenType.CloseBracket;
                this.currentToken = ")";
            }
            else if (char.IsLetter(ch))
            {
                // Keywords take letters and underscores but not digits, so "abc1" splits into the
                // keyword "abc" and the integer "1".
                this.tokenBuilder.Append(ch);

                while (this.dataOffset < this.data.Length)
                {
                    ch = this.data[this.dataOffset++];
                    if (ch != '_' && !char.IsLetter(ch))
                    {
                        --this.dataOffset;
                        break;
                    }

                    this.tokenBuilder.Append(ch);
                }

                this.currentToken = this.tokenBuilder.ToString();
                this.currentTokenType = FilterTokenType.Keyword;
            }
            else if (ch == '#')
            {
                this.tokenBuilder.Append(ch);

                while (this.dataOffset < this.data.Length)
                {
                    ch = this.data[this.dataOffset++];
                    if (ch != '_' && !char.IsLetter(ch))
                    {
                        --this.dataOffset;
                        break;
                    }

                    this.tokenBuilder.Append(ch);
                }

                this.currentToken = this.tokenBuilder.ToString();
                this.currentTokenType = FilterTokenType.Pragma;
            }
            else if (ch == '-' || char.IsNumber(ch))
            {
                // containsMinus is true only while reading the character right after a leading
                // '-', so "-.5" stops at the '.', leaves the token "-" and throws below. "1.5"
                // becomes a Decimal, "1." is accepted as a Decimal, and "1.2.3" throws at the
                // second '.'. char.IsNumber also accepts Unicode numeric characters other than 0
                // to 9.
                bool containsMinus = ch == '-';
                bool decimalNumber = false;

                this.currentTokenType = FilterTokenType.Integer;
                this.tokenBuilder.Append(ch);

                while (this.dataOffset < this.data.Length)
                {
                    ch = this.data[this.dataOffset++];

                    if (!containsMinus && ch == '.')
                    {
                        if (decimalNumber)
                        {
                            throw new Exception("Unexpected token: " + ch);
                        }
                        decimalNumber = true;
                        this.currentTokenType = FilterTokenType.Decimal;
                    }
                    else if (!char.IsNumber(ch))
                    {
                        --this.dataOffset;
                        break;
                    }

                    this.tokenBuilder.Append(ch);
                    // Cleared after the first character read, so a '.' is allowed from then on, as
                    // in "-1.5".
                    containsMinus = false;
                }

                this.currentToken = this.tokenBuilder.ToString();

                // A '-' not followed by a digit leaves this one-character token and is rejected.
                if (this.currentToken == "-")
                {
                    throw new Exception("Unexpected token: " + this.currentToken);
                }
            }
            else
            {
                // Any other start character, such as ',' or a '/' that does not begin a comment,
                // throws.
                throw new Exception("Unexpected token: " + ch);
            }

            return this.currentTokenType != FilterTokenType.None;
        }

        /// <summary>
        /// Alternates between skipping whitespace and skipping one comment until neither is found.
        /// A line comment is skipped through its '\n'; one with no '\n' ends the input.
        /// </summary>
        private void EatWhitespace()
        {
            while (this.dataOffset < this.data.Length)
            {
                while (this.dataOffset < this.data.Length && char.IsWhiteSpace(this.data[this.dataOffset]))
                {
                    ++this.dataOffset;
                }

                if (this.dataOffset < this.data.Length - 1 && this.data[this.dataOffset] == '/' && this.data[this.dataOffset + 1] == '/')
                {
                    int nextLine = this.data.IndexOf('\n', this.dataOffset);
                    if (nextLine < 0)
                    {
                        // No more lines.  Skip to the end of the file.
                        this.dataOffset = this.data.Length;
                        break;
                    }
                    else
                    {
                        this.dataOffset = nextLine + 1;
                        // Continue looping to skip lines.
                    }
                }
                else if (this.dataOffset < this.data.Length - 3 && this.data[this.dataOffset] == '/' && this.data[this.dataOffset + 1] == '*')
                {
                    int endComment = this.data.IndexOf("*/", this.dataOffset + 2);
                    if (endComment < 0)
                    {
                        // No more comment ends.  Stop here without
                        // processing the comment.
                        return;
                    }
                    else
                    {
                        this.dataOffset = endComment + 2;
                        // Continue looping to skip following whitespace and
                        // comments.
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The setters overwrite what MoveNext set; the next MoveNext call clears both values
        /// again.
        /// </summary>
        public virtual FilterTokenType CurrentTokenType
        {
            get { return this.currentTokenType; }
            set { this.currentTokenType = value; }
        }

        public string CurrentToken
        {
            get { return this.currentToken; }
            set { this.currentToken = value; }
        }
    }
}
