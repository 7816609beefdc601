namespace Brareza.Profiling.SQLProfiling.Filters
{
	using System;
	
	
	public enum FilterTokenType
	{
		None,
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
