using System;

namespace MelleRix.Core.SpellCheck.Processing
{
    /// <summary>
    /// Description of a span of text (e.g. URL, Email, Filepath, code token, acronym, all-caps title)
    /// that must be excluded from spell checking and tokenized as a Protected Token.
    /// </summary>
    public class ProtectedSpan
    {
        /// <summary>
        /// Start and End are offsets into the checked text, with End presumably exclusive; no
        /// ordering between them is enforced.
        /// </summary>
        public int Start { get; set; }
        public int End { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }

        public ProtectedSpan(int start, int end, string type, string text)
        {
            Start = start;
            End = end;
            Type = type;
            Text = text;
        }

        public override string ToString()
        {
            return string.Format("[{0}] '{1}' ({2}-{3})", Type, Text, Start, End);
        }
    }
}
