/*
 * Holds a filter's text and mode and renders them as a LIKE or NOT LIKE clause that matches the
 * text anywhere in a value.
 */
using System;
using System.Windows.Forms;

namespace Brareza.LogViewer
{
    public class LogFilter
    {
        private string text;
        private FilterMode mode;

        public LogFilter(string text, FilterMode mode)
        {
            this.text = text;
            this.mode = mode;
        }

        public string Text
        {
            get { return text; }
        }

        public FilterMode Mode
        {
            get { return mode; }
        }

        internal string GetLikeString()
        {
            // "[" is escaped first so the brackets added for % and * are not escaped again: the
            // text "5% [a" becomes '%5[%] [[]a%'.
            return "'%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]").Replace("'", "''") + "%'";
        }

        internal string GetWhereString()
        {
            String retVal = (mode == FilterMode.IncludeMatching) ?
                "LIKE " : "NOT LIKE ";
            return retVal + GetLikeString();
        }
    }
}
