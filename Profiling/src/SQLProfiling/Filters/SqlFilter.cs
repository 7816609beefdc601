/*
 * Parses a small boolean filter language into a tree of nested filter objects and uses that tree
 * to decide whether a profiled SQL event passes. The tokenizer is walked forward only, and each
 * Parse method starts at its first token and leaves the tokenizer on the token just after what it
 * consumed. The grammar has three levels: OR lists are made of AND lists, and AND lists are made
 * of conditions, so "a | b & c" reads as a | (b & c). Each node's IsMatch returns Allow or
 * Passthrough. Each node's ToString writes text in the same syntax it was parsed from.
 */
namespace Brareza.Profiling.SQLProfiling.Filters
{
	using System;
	using System.Collections;
	using System.Data;
    using System.Diagnostics;
	using System.Globalization;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Root filter: it holds an optional parsed expression tree and an on/off flag, and it answers
	/// Passthrough for anything it cannot or should not judge.
	/// </summary>
	[Serializable]
	public class SqlFilter : IFilter
	{
		/// <summary>
		/// Root of the parsed tree, always an OrOpFilter when set; it stays null when the text
		/// holds no expression, and IsMatch then passes everything through.
		/// </summary>
		private IFilter innerFilter;

        /// <summary>
        /// Parses the whole text at once, so a syntax error throws here, while the filter is being
        /// built, and never during matching.
        /// </summary>
        public SqlFilter(string filter) : this(new FilterTokenizer(filter)) { }

        private bool enabled = true;

		internal SqlFilter(FilterTokenizer tokenizer)
		{
			// With no tokens at all there is nothing to match, so the filter is built both empty
			// and disabled.
			if (!tokenizer.MoveNext())
			{
				innerFilter = null;
                enabled = false;
				return;
			}
            if (tokenizer.CurrentTokenType == FilterTokenType.Pragma)
            {
                switch (tokenizer.CurrentToken)
                {
                    case "#disabled":
                        enabled = false;
                        break;
                }
                if (!tokenizer.MoveNext())
                {
                    innerFilter = null;
                    return;
                }
            }

			// Parsing stops at the first token no grammar rule can use, so a trailing token other
			// than End, such as a stray ')', is reported here.
			innerFilter = SqlFilter.ParseOrOp(tokenizer);
			if (tokenizer.CurrentTokenType != FilterTokenType.End)
				throw new Exception("Unexpected token: " + tokenizer.CurrentToken);
		}

        /// <summary>
        /// Turning this off keeps the parsed tree, so matching can be switched back on later
        /// without parsing the text again.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

    #region IFilter Members

		/// <summary>
		/// Lets derived classes replace or inspect the parsed tree; setting null makes IsMatch pass
		/// every event through.
		/// </summary>
		protected IFilter InnerFilter 
        {
            get { return innerFilter; }
            set { innerFilter = value; }
        }

		/// <summary>
		/// Only SqlProfilerData is ever handed to the tree; any other event, as well as a disabled
		/// or empty filter, yields Passthrough.
		/// </summary>
		public virtual FilterMatch IsMatch(ProfilerData data)
		{
            // can not perform SQL filtering on non-SQL events
			if (!(data is SqlProfilerData)) return FilterMatch.Passthrough;
            // The leaf filters cast the data to CombinedSqlProfilingEvent, so the SQL events that
            // reach the tree are expected to be of that type.
            if (enabled && innerFilter != null)
                return innerFilter.IsMatch(data);
            else
                return FilterMatch.Passthrough;
		}

    #endregion

        public override string ToString()
        {
            // A filter of no expression, or only the pragma, has no inner filter and prints empty.
            string inner = innerFilter == null ? string.Empty : innerFilter.ToString();
            if (!this.enabled) return "#disabled " + inner;
            return inner;
        }

    #region Tokenizer and Parser Methods

        private static IFilter ParseFilter(FilterTokenizer tokenizer)
        {
            return ParseOrOp(tokenizer);
        }

        /// <summary>
        /// OR node: it holds one or more children, and a single child is still wrapped, so every
        /// parsed expression has an OR node at its root.
        /// </summary>
        private class OrOpFilter : IFilter
        {
            private IFilter[] filters;
            public OrOpFilter(IFilter[] filters) { this.filters = filters; }
            /// <summary>
            /// Children are tried in order and the first Allow ends the loop, so later children are
            /// not evaluated; only when none allows does it return Passthrough.
            /// </summary>
            public FilterMatch IsMatch(ProfilerData data)
            {
                foreach (IFilter filter in filters)
                    if (filter.IsMatch(data) == FilterMatch.Allow)
                        return FilterMatch.Allow;
                return FilterMatch.Passthrough;
            }
            /// <summary>
            /// Children are joined with " | " and nothing goes before the first one, so a one-child
            /// node prints only its child.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                foreach (IFilter filter in filters)
                {
                    if (sb.Length > 0)
                        sb.Append(" | ");
                    sb.Append(filter.ToString());
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Collects AND lists separated by '|' tokens; because each item is an AND list, '&amp;'
        /// binds more tightly than '|'.
        /// </summary>
        private static IFilter ParseOrOp(FilterTokenizer tokenizer)
        {
            ArrayList list = new ArrayList();
            while (true)
            {
                list.Add(ParseAndOp(tokenizer));
                // Any token other than '|' ends the list and is left as the current token for the
                // caller, which may be End, ')' or a token the caller rejects.
                if (tokenizer.CurrentTokenType != FilterTokenType.Or)
                    break;
                // A '|' with nothing after it, as in "$Duration > 5 |", is an error instead of an
                // empty alternative.
                if (!tokenizer.MoveNext())
                    throw new Exception("Unexpected end of input.");
            }
            // The ArrayList is copied into a typed array, so the node keeps a fixed list of
            // children.
            return new OrOpFilter((IFilter[])list.ToArray(typeof(IFilter)));
        }

        /// <summary>
        /// AND node: it allows an event only if every child allows it, and a single child is
        /// wrapped the same way as in OrOpFilter.
        /// </summary>
        private class AndOpFilter : IFilter
        {
            private IFilter[] filters;
            public AndOpFilter(IFilter[] filters) { this.filters = filters; }
            /// <summary>
            /// The first child that does not return Allow ends the loop with Passthrough, so later
            /// children are not evaluated for that event.
            /// </summary>
            public FilterMatch IsMatch(ProfilerData data)
            {
                foreach (IFilter filter in filters)
                    if (filter.IsMatch(data) != FilterMatch.Allow)
                        return FilterMatch.Passthrough;
                return FilterMatch.Allow;
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                foreach (IFilter filter in filters)
                {
                    if (sb.Length > 0)
                        sb.Append(" & ");
                    sb.Append(filter.ToString());
                }

                return sb.ToString();
            }
        }

    /// <summary>
    /// Collects conditions separated by '&amp;' tokens, and the same rules for trailing operators
    /// and the end of the list apply as in ParseOrOp.
    /// </summary>
    private static IFilter ParseAndOp(FilterTokenizer tokenizer)
		{
			ArrayList list = new ArrayList();
			while (true)
			{
                list.Add(ParseCondition(tokenizer));
				if (tokenizer.CurrentTokenType != FilterTokenType.And)
					break;
                if (!tokenizer.MoveNext())
                    throw new Exception("Unexpected end of input.");
			}
            return new AndOpFilter((IFilter[])list.ToArray(typeof(IFilter)));
		}

        /// <summary>
        /// Chooses the parser from the current token: '!' starts a negation, '(' starts a group,
        /// and a variable name picks one of six typed conditions by exact, case-sensitive spelling.
        /// </summary>
        private static IFilter ParseCondition(FilterTokenizer tokenizer)
        {
            switch (tokenizer.CurrentTokenType)
            {
                case FilterTokenType.Not:
                    return ParseNotCondition(tokenizer);
                case FilterTokenType.OpenBracket:
                    return ParseGroupedCondition(tokenizer);
                // A variable token with any other spelling, such as "$query", is rejected here
                // instead of being compared.
                case FilterTokenType.Variable:
                    switch (tokenizer.CurrentToken)
                    {
                        case "$Query":
                            return ParseQueryCondition(tokenizer);
                        case "$StackTrace":
                            return ParseStackTraceCondition(tokenizer);
                        case "$StartTime":
                            return ParseStartTimeCondition(tokenizer);
                        case "$Duration":
                            return ParseDurationCondition(tokenizer);
                        case "$ProcessName":
                             return ParseProcessNameCondition(tokenizer);
                        case "$ThreadID":
                            return ParseThreadIDCondition(tokenizer);
                          default:
                            throw new Exception("Unexpected token: " + tokenizer.CurrentToken);
                    }
                default:
                    throw new Exception("Unexpected token: " + tokenizer.CurrentToken);
            }
        }

        /// <summary>
        /// Inverts one operand: Allow becomes Passthrough, and every other result, Passthrough
        /// included, becomes Allow.
        /// </summary>
        private class NotFilter : IFilter
        {
            IFilter filter;
            public NotFilter(IFilter filter) { this.filter = filter; }
            /// <summary>
            /// The non-Allow branch is a plain else, so any result other than Allow, not only
            /// Passthrough, is turned into Allow.
            /// </summary>
            public FilterMatch IsMatch(ProfilerData data)
            {
                if (filter.IsMatch(data) == FilterMatch.Allow)
                    return FilterMatch.Passthrough;
                else
                    return FilterMatch.Allow;               
            }

            public override string ToString()
            {
                // The '!' is written straight before the operand with no space, and a grouped
                // operand brings its own brackets back.
                return '!' + filter.ToString();
            }
        }

        /// <summary>
        /// Consumes the '!' and then exactly one condition, so "!$Duration &gt; 5 &amp; $ThreadID
        /// == 3" negates only the duration test; brackets are needed to negate more.
        /// </summary>
        private static IFilter ParseNotCondition(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.Not)
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            if (!tokenizer.MoveNext())
                throw new Exception("Unexpected end of input.");

            // ParseCondition is called again instead of ParseOrOp, which lets negations nest, as
            // in "!!(...)".
            return new NotFilter(ParseCondition(tokenizer));
        }

        /// <summary>
        /// Wraps a bracketed sub-expression: it adds no logic of its own and exists so that
        /// ToString writes the brackets back.
        /// </summary>
        private class GroupedFilter : IFilter
        {
            IFilter filter;
            public GroupedFilter(IFilter filter) { this.filter = filter; }
            public FilterMatch IsMatch(ProfilerData data) { return filter.IsMatch(data); }
            public override string ToString() { return '(' + filter.ToString() + ')'; }
        }

        /// <summary>
        /// Parses a full OR expression between '(' and ')', so precedence inside a group starts
        /// again from the lowest level.
        /// </summary>
        private static IFilter ParseGroupedCondition(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.OpenBracket)
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            if (!tokenizer.MoveNext())
                throw new Exception("Unexpected end of input.");

            IFilter filter = ParseOrOp(tokenizer);
            // End is tested before the ')' test so that an unclosed group reports end of input and
            // not an unexpected token.
            if (tokenizer.CurrentTokenType == FilterTokenType.End)
                throw new Exception("Unexpected end of input.");

            if (tokenizer.CurrentTokenType != FilterTokenType.CloseBracket)
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            // Steps past the ')' without checking the result; the calling list parser then
            // examines whatever token is current.
            tokenizer.MoveNext();
            return new GroupedFilter(filter);
        }

        /// <summary>
        /// Comparison operators shared by the start-time, duration and thread id conditions.
        /// </summary>
        private enum NumericOperator
        {
            GreaterThan,
            LessThan,
            GreaterThanEqual,
            LessThanEqual,
            Equal,
            NotEqual
        }

        /// <summary>
        /// Reads one comparison token and steps past it; tokens for the string operators, such as
        /// contains, are not accepted here.
        /// </summary>
        private static NumericOperator ParseNumericOperator(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType == FilterTokenType.End)
                throw new Exception("Unexpected end of input.");

            switch (tokenizer.CurrentTokenType)
            {
                case FilterTokenType.GreaterThan:
                    tokenizer.MoveNext();
                    return NumericOperator.GreaterThan;
                case FilterTokenType.LessThan:
                    tokenizer.MoveNext();
                    return NumericOperator.LessThan;
                case FilterTokenType.GreaterThanEqual:
                    tokenizer.MoveNext();
                    return NumericOperator.GreaterThanEqual;
                case FilterTokenType.LessThanEqual:
                    tokenizer.MoveNext();
                    return NumericOperator.LessThanEqual;
                case FilterTokenType.Equals:
                    tokenizer.MoveNext();
                    return NumericOperator.Equal;
                case FilterTokenType.NotEquals:
                    tokenizer.MoveNext();
                    return NumericOperator.NotEqual;
                default:
                    throw new Exception("Unexpected token: " + tokenizer.CurrentToken);
            }
        }

        /// <summary>
        /// Operators for text conditions; the CaseInsensitive variants affect only how the regular
        /// expression is built, and there is no case-insensitive not-equal.
        /// </summary>
        private enum StringOperator
        {
            Equal,
            NotEqual,
            Contains,
            EqualCaseInsensitive,
            ContainsCaseInsensitive
        }

        /// <summary>
        /// Reads one text operator and steps past it; a greater-than or less-than token is
        /// rejected, since text conditions do not order values.
        /// </summary>
        private static StringOperator ParseStringOperator(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType == FilterTokenType.End)
                throw new Exception("Unexpected end of input.");

            switch (tokenizer.CurrentTokenType)
            {
                case FilterTokenType.Equals:
                    tokenizer.MoveNext();
                    return StringOperator.Equal;
                case FilterTokenType.EqualsCaseInsensitive:
                    tokenizer.MoveNext();
                    return StringOperator.EqualCaseInsensitive;
                case FilterTokenType.NotEquals:
                    tokenizer.MoveNext();
                    return StringOperator.NotEqual;
                case FilterTokenType.Contains:
                    tokenizer.MoveNext();
                    return StringOperator.Contains;
                case FilterTokenType.ContainsCaseInsensitive:
                    tokenizer.MoveNext();
                    return StringOperator.ContainsCaseInsensitive;
                default:
                    throw new Exception("Unexpected token: " + tokenizer.CurrentToken);
            }
        }

        /// <summary>
        /// Turns the value token into a Regex: double-quoted text is used as a pattern, while
        /// single-quoted text is escaped so that it matches literally.
        /// </summary>
        private static Regex ParseRegexValue(FilterTokenizer tokenizer, bool caseSensitive)
        {
            if (tokenizer.CurrentTokenType == FilterTokenType.QuotedRegex)
            {
                try
                {
                    // Removes the first and last characters of the token, which are the quote
                    // marks, and turns each doubled double quote into one, so a token "a""b"
                    // becomes the pattern a"b.
                    string regexPattern = tokenizer.CurrentToken.Substring(1, tokenizer.CurrentToken.Length - 2);
                    regexPattern = regexPattern.Replace("\"\"", "\"");
                    Regex regex = new Regex(regexPattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
                    tokenizer.MoveNext();
                    return regex;
                }
                catch
                {
                    // Any failure in the block, mainly the ArgumentException the Regex constructor
                    // throws for a malformed pattern, is replaced by this message with the raw
                    // token, and the tokenizer is not advanced.
                    throw new Exception("Invalid regular expression: " + tokenizer.CurrentToken);
                }
            }
            else if (tokenizer.CurrentTokenType == FilterTokenType.QuotedString)
            {
                // Single quotes are stripped and each doubled single quote becomes one, the same
                // scheme used for regex tokens.
                string text = tokenizer.CurrentToken.Substring(1, tokenizer.CurrentToken.Length - 2);
                text = text.Replace("''", "'");
                // Escaping makes metacharacters literal: the text a.b becomes the pattern a\.b,
                // which matches only a real dot, and ToString relies on this escaped form to print
                // the text back.
                Regex regex = new Regex(Regex.Escape(text), caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
                tokenizer.MoveNext();                    
                return regex;
            }
            else if (tokenizer.CurrentTokenType == FilterTokenType.End)
            {
                throw new Exception("Unexpected end of input.");
            }
            else
            {
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);
            }
        }

        /// <summary>
        /// Reads the operator and then the value, and fixes the case sensitivity of the Regex from
        /// the operator: Contains, Equal and NotEqual match case exactly, and only the two
        /// CaseInsensitive operators add IgnoreCase.
        /// </summary>
        private static void ParseStringConditionTail(FilterTokenizer tokenizer, out StringOperator op, out Regex value, out bool isRegex)
        {
            op = ParseStringOperator(tokenizer);
            // This has to be read before ParseRegexValue runs, because that call moves the
            // tokenizer past the value token.
            isRegex = (tokenizer.CurrentTokenType == FilterTokenType.QuotedRegex);
            value = ParseRegexValue(tokenizer, op == StringOperator.Contains || op == StringOperator.Equal || op == StringOperator.NotEqual);
        }

        /// <summary>
        /// Shared base for the three text conditions: each subclass supplies only the field it
        /// reads and the variable name ToString writes, and the base does all matching and
        /// printing.
        /// </summary>
        private abstract class StringOperatorFilter : IFilter
        {
            private StringOperator op;
            private Regex value;
            private bool isRegex;
            public StringOperatorFilter(StringOperator op, Regex value, bool isRegex)
            {
                this.op = op;
                this.value = value;
                this.isRegex = isRegex;
            }
            protected abstract string GetString(SqlProfilerData data);
            protected abstract string GetVariableName();
            public FilterMatch IsMatch(ProfilerData data)
            {
                // The data is cast to CombinedSqlProfilingEvent before GetString is called, and a
                // different ProfilerData type makes this cast throw InvalidCastException.
                string data_string = this.GetString((CombinedSqlProfilingEvent)data);
                switch (op)
                {
                    case StringOperator.Contains:
                    case StringOperator.ContainsCaseInsensitive:
                        // Contains accepts a match anywhere in the text; for a double-quoted
                        // pattern, anchors such as ^ and $ limit where the match may fall.
                        return (value.Match(data_string).Success) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case StringOperator.Equal:
                    case StringOperator.EqualCaseInsensitive:
                        return (IsEqual(data_string)) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case StringOperator.NotEqual:
                        // NotEqual is the exact negation of IsEqual, so for a quoted string, text
                        // that only contains the value still counts as not equal.
                        return (!IsEqual(data_string)) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    default:
                        return FilterMatch.Passthrough;
                }
            }
            /// <summary>
            /// A quoted string equals only the whole text; a regular expression carries its own
            /// anchors.
            /// </summary>
            private bool IsEqual(string data_string)
            {
                Match match = value.Match(data_string);
                return match.Success && (isRegex || match.Length == data_string.Length);
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                // The variable name comes from the subclass, so one printing routine serves
                // $Query, $StackTrace and $ProcessName.
                sb.Append(this.GetVariableName());

                switch (op)
                {
                    case StringOperator.Contains: sb.Append(" >< "); break;
                    case StringOperator.ContainsCaseInsensitive: sb.Append(" >~< "); break;
                    case StringOperator.Equal: sb.Append(" == "); break;
                    case StringOperator.EqualCaseInsensitive: sb.Append(" ~= "); break;
                    case StringOperator.NotEqual: sb.Append(" != "); break;
                }

                // For a regular expression value, the stored pattern is written back between
                // double quotes, each double quote in it doubled.
                if (isRegex)
                {
                    sb.Append('\"');
                    // Regex.ToString returns the pattern the object was built from, so a
                    // double-quoted value prints back in the form ParseRegexValue accepts.
                    sb.Append(value.ToString().Replace("\"", "\"\""));
                    sb.Append('\"');
                }
                else
                {
                    sb.Append('\'');
                    // For a quoted string value, the pattern holds the escaped form of the text.
                    // Regex.Unescape turns it back into the literal text, so "a\.b" prints as
                    // 'a.b', and each single quote is doubled, so O'Brien prints as 'O''Brien'.
                    sb.Append(Regex.Unescape(value.ToString()).Replace("'", "''"));
                    sb.Append('\'');
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Tests the SQL command text of the event.
        /// </summary>
        private class QueryFilter : StringOperatorFilter
        {
            public QueryFilter(StringOperator op, Regex value, bool isRegex) : base(op, value, isRegex) { }
            protected override string GetString(SqlProfilerData data) { return ((CombinedSqlProfilingEvent)data).CommandText; }
            protected override string GetVariableName() { return "$Query"; }
        }

        /// <summary>
        /// Each text condition parser has the same shape: confirm the variable name, step past it,
        /// then read the operator and value through ParseStringConditionTail.
        /// </summary>
        private static IFilter ParseQueryCondition(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.Variable || tokenizer.CurrentToken != "$Query")
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            if (!tokenizer.MoveNext())
                throw new Exception("Unexpected end of input.");

            StringOperator op;
            Regex value;
            bool isRegex;
            ParseStringConditionTail(tokenizer, out op, out value, out isRegex);

            return new QueryFilter(op, value, isRegex);
        }

        /// <summary>
        /// Tests the captured stack trace text of the event with the same operators as $Query.
        /// </summary>
        private class StackTraceFilter : StringOperatorFilter
        {
            public StackTraceFilter(StringOperator op, Regex value, bool isRegex) : base(op, value, isRegex) { }
            protected override string GetString(SqlProfilerData data) { return ((CombinedSqlProfilingEvent)data).StackTrace; }
            protected override string GetVariableName() { return "$StackTrace"; }
        }

        private static IFilter ParseStackTraceCondition(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.Variable || tokenizer.CurrentToken != "$StackTrace")
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            if (!tokenizer.MoveNext())
                throw new Exception("Unexpected end of input.");

            StringOperator op;
            Regex value;
            bool isRegex;
            ParseStringConditionTail(tokenizer, out op, out value, out isRegex);

            return new StackTraceFilter(op, value, isRegex);
        }

        /// <summary>
        /// Tests the process name recorded with the event with the same operators as $Query.
        /// </summary>
        private class ProcessNameFilter : StringOperatorFilter
        {
            public ProcessNameFilter(StringOperator op, Regex value, bool isRegex) : base(op, value, isRegex) { }
            protected override string GetString(SqlProfilerData data) { return ((CombinedSqlProfilingEvent)data).ProcessName; }
            protected override string GetVariableName() { return "$ProcessName"; }
        }

        private static IFilter ParseProcessNameCondition(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.Variable || tokenizer.CurrentToken != "$ProcessName")
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            if (!tokenizer.MoveNext())
                throw new Exception("Unexpected end of input.");

            StringOperator op;
            Regex value;
            bool isRegex;
            ParseStringConditionTail(tokenizer, out op, out value, out isRegex);

            return new ProcessNameFilter(op, value, isRegex);
        }

        /// <summary>
        /// Accepts only a single-quoted timestamp in exactly the format shown in the error message,
        /// with all three millisecond digits, so a value without its ".fff" part fails.
        /// </summary>
        private static DateTime ParseDateTimeValue(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.QuotedString)
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            DateTime dt;
            try
            {
                // The surrounding quotes are stripped before parsing, which is culture invariant.
                dt = DateTime.ParseExact(tokenizer.CurrentToken.Substring(1, tokenizer.CurrentToken.Length - 2), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            catch
            {
                // A FormatException from ParseExact is replaced by a message that shows the
                // expected format together with the token as written.
                throw new Exception("Invalid date/time (yyyy-MM-dd HH:mm:ss.fff): " + tokenizer.CurrentToken);
            }

            tokenizer.MoveNext();
            return dt;
        }

        /// <summary>
        /// Compares the event's StartTime with a fixed instant, using the six comparison operators.
        /// </summary>
        private class StartTimeFilter : IFilter
        {
            NumericOperator op;
            DateTime value;
            public StartTimeFilter(NumericOperator op, DateTime value)
            {
                this.op = op;
                this.value = value;
            }
            public FilterMatch IsMatch(ProfilerData data)
            {
                switch (op)
                {
                    // DateTime comparison uses ticks only, so Equal needs the event time to match
                    // to the tick, while the value typed in carries only millisecond precision.
                    case NumericOperator.Equal: return (((CombinedSqlProfilingEvent)data).StartTime == value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.GreaterThan: return (((CombinedSqlProfilingEvent)data).StartTime > value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.GreaterThanEqual: return (((CombinedSqlProfilingEvent)data).StartTime >= value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.LessThan: return (((CombinedSqlProfilingEvent)data).StartTime < value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.LessThanEqual: return (((CombinedSqlProfilingEvent)data).StartTime <= value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.NotEqual: return (((CombinedSqlProfilingEvent)data).StartTime != value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    default: return FilterMatch.Passthrough;
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("$StartTime");

                switch (op)
                {
                    case NumericOperator.Equal: sb.Append(" == "); break;
                    case NumericOperator.GreaterThan: sb.Append(" > "); break;
                    case NumericOperator.GreaterThanEqual: sb.Append(" >= "); break;
                    case NumericOperator.LessThan: sb.Append(" < "); break;
                    case NumericOperator.LessThanEqual: sb.Append(" <= "); break;
                    case NumericOperator.NotEqual: sb.Append(" != "); break;
                }

                sb.Append('\'');
                // Uses the same format and invariant culture as ParseDateTimeValue, so the printed
                // condition parses back to the same instant.
                sb.Append(value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                sb.Append('\'');

                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds a start-time condition: the variable name, one comparison operator, then a quoted
        /// timestamp, in that order.
        /// </summary>
        private static IFilter ParseStartTimeCondition(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.Variable || tokenizer.CurrentToken != "$StartTime")
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            if (!tokenizer.MoveNext())
                throw new Exception("Unexpected end of input.");

            NumericOperator op = ParseNumericOperator(tokenizer);
            DateTime value = ParseDateTimeValue(tokenizer);

            return new StartTimeFilter(op, value);
        }

        /// <summary>
        /// Accepts both Integer and Decimal tokens, so "$Duration &gt; 5" and "$Duration &gt; 5.5"
        /// are both valid. The decimal point is a point in every culture.
        /// </summary>
        private static double ParseDecimalValue(FilterTokenizer tokenizer)
        {
            // End is tested first so that a missing number reports end of input and not an
            // unexpected token.
            if (tokenizer.CurrentTokenType == FilterTokenType.End)
                throw new Exception("Unexpected end of input.");

            if (tokenizer.CurrentTokenType != FilterTokenType.Integer && tokenizer.CurrentTokenType != FilterTokenType.Decimal)
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            double value;
            try
            {
                // The invariant culture makes the decimal point a '.' whatever the current
                // culture, and an integer token such as 5 becomes 5.0.
                value = double.Parse(tokenizer.CurrentToken, CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Invalid decimal: " + tokenizer.CurrentToken);
            }

            tokenizer.MoveNext();
            return value;
        }

        /// <summary>
        /// Compares the event's Duration, as a double, with the number given in the condition.
        /// </summary>
        private class DurationFilter : IFilter
        {
            NumericOperator op;
            double value;
            public DurationFilter(NumericOperator op, double value)
            {
                this.op = op;
                this.value = value;
            }
            public FilterMatch IsMatch(ProfilerData data)
            {
                switch (op)
                {
                    // Equal and NotEqual are exact floating-point comparisons, so Equal succeeds
                    // only when the stored duration has exactly the parsed value.
                    case NumericOperator.Equal: return (((CombinedSqlProfilingEvent)data).Duration == value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.GreaterThan: return (((CombinedSqlProfilingEvent)data).Duration > value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.GreaterThanEqual: return (((CombinedSqlProfilingEvent)data).Duration >= value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.LessThan: return (((CombinedSqlProfilingEvent)data).Duration < value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.LessThanEqual: return (((CombinedSqlProfilingEvent)data).Duration <= value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.NotEqual: return (((CombinedSqlProfilingEvent)data).Duration != value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    default: return FilterMatch.Passthrough;
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("$Duration");

                switch (op)
                {
                    case NumericOperator.Equal: sb.Append(" == "); break;
                    case NumericOperator.GreaterThan: sb.Append(" > "); break;
                    case NumericOperator.GreaterThanEqual: sb.Append(" >= "); break;
                    case NumericOperator.LessThan: sb.Append(" < "); break;
                    case NumericOperator.LessThanEqual: sb.Append(" <= "); break;
                    case NumericOperator.NotEqual: sb.Append(" != "); break;
                }

                // Written with a point and every decimal place, so the text parses back to the same
                // value.
                sb.Append(value.ToString("0.###############", CultureInfo.InvariantCulture));

                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds a duration condition: the variable name, one comparison operator, then an integer
        /// or decimal number.
        /// </summary>
        private static IFilter ParseDurationCondition(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.Variable || tokenizer.CurrentToken != "$Duration")
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            if (!tokenizer.MoveNext())
                throw new Exception("Unexpected end of input.");

            NumericOperator op = ParseNumericOperator(tokenizer);
            double value = ParseDecimalValue(tokenizer);

            return new DurationFilter(op, value);
        }

        /// <summary>
        /// Accepts only Integer tokens and refuses a Decimal token with its own message, so
        /// "$ThreadID == 3.0" is reported as an invalid integer.
        /// </summary>
        private static int ParseIntegerValue(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType == FilterTokenType.End)
                throw new Exception("Unexpected end of input.");

            if (tokenizer.CurrentTokenType == FilterTokenType.Decimal)
                throw new Exception("Invalid integer: " + tokenizer.CurrentToken);
            
            if (tokenizer.CurrentTokenType != FilterTokenType.Integer)
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            int value;
            try
            {
                // Numbers outside the int range, such as 3000000000, make int.Parse throw
                // OverflowException, which is caught and reported as an invalid integer.
                value = int.Parse(tokenizer.CurrentToken);
            }
            catch
            {
                throw new Exception("Invalid integer: " + tokenizer.CurrentToken);
            }

            tokenizer.MoveNext();
            return value;
        }

        /// <summary>
        /// Compares the event's ThreadID with a whole number using the six comparison operators.
        /// </summary>
        private class ThreadIDFilter : IFilter
        {
            NumericOperator op;
            int value;
            public ThreadIDFilter(NumericOperator op, int value)
            {
                this.op = op;
                this.value = value;
            }
            public FilterMatch IsMatch(ProfilerData data)
            {
                switch (op)
                {
                    case NumericOperator.Equal: return (((CombinedSqlProfilingEvent)data).ThreadID == value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.GreaterThan: return (((CombinedSqlProfilingEvent)data).ThreadID > value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.GreaterThanEqual: return (((CombinedSqlProfilingEvent)data).ThreadID >= value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.LessThan: return (((CombinedSqlProfilingEvent)data).ThreadID < value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.LessThanEqual: return (((CombinedSqlProfilingEvent)data).ThreadID <= value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    case NumericOperator.NotEqual: return (((CombinedSqlProfilingEvent)data).ThreadID != value) ? FilterMatch.Allow : FilterMatch.Passthrough;
                    default: return FilterMatch.Passthrough;
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("$ThreadID");

                switch (op)
                {
                    case NumericOperator.Equal: sb.Append(" == "); break;
                    case NumericOperator.GreaterThan: sb.Append(" > "); break;
                    case NumericOperator.GreaterThanEqual: sb.Append(" >= "); break;
                    case NumericOperator.LessThan: sb.Append(" < "); break;
                    case NumericOperator.LessThanEqual: sb.Append(" <= "); break;
                    case NumericOperator.NotEqual: sb.Append(" != "); break;
                }

                // The number is written with no quotes, which matches what ParseIntegerValue reads
                // back.
                sb.Append(value.ToString());

                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds a thread id condition: the variable name, one comparison operator, then an
        /// integer.
        /// </summary>
        private static IFilter ParseThreadIDCondition(FilterTokenizer tokenizer)
        {
            if (tokenizer.CurrentTokenType != FilterTokenType.Variable || tokenizer.CurrentToken != "$ThreadID")
                throw new Exception("Unexpected token: " + tokenizer.CurrentToken);

            if (!tokenizer.MoveNext())
                throw new Exception("Unexpected end of input.");

            NumericOperator op = ParseNumericOperator(tokenizer);
            int value = ParseIntegerValue(tokenizer);

            return new ThreadIDFilter(op, value);
        }
#endregion
    }
}
