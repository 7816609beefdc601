namespace Brareza.Profiling.SQLProfiling.Filters
{
	using System;
	
	
	public enum FilterTokenType
	{
		None,
		// The tokenizer reads None at the end of the input, which the parser calls End.
		End = None,
		GreaterThan,
		LessThan,
		GreaterThanEqual,
		LessThanEqual,
		Equals,
		NotEquals,
		Contains,
		EqualsCaseInsensitive,
		ContainsCaseInsensitive,
		Not,
		And,
		Or,
		Variable,
		OpenBracket,
		CloseBracket,
		QuotedString,
		QuotedRegex,
		Keyword,
		Integer,
		Decimal,
		Pragma
	}
}
