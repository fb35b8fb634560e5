using System;
using System.Collections.Generic;

namespace MelleRix.Core.SpellCheck.Models
{
    public class SpellSuggestion
    {
        public string Text { get; set; }

        /// <summary>
        /// Higher is better.
        /// </summary>
        public double Score { get; set; }

        public string Reason { get; set; }

        public SpellSuggestion()
        {
        }

        public SpellSuggestion(string text, double score, string reason)
        {
            Text = text;
            Score = score;
            Reason = reason;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1:0.##})", Text, Score);
        }
    }

    public class SpellCheckIssue
    {
        public string Id { get; set; }

        /// <summary>
        /// Start + End are coordinates relative to the start of the containing paragraph.
        /// End is exclusive, as used by Substring.
        /// </summary>
        public int Start { get; set; }
        public int End { get; set; }

        public int ParagraphIndex { get; set; }

        public string Original { get; set; }

        public SpellCheckIssueType Type { get; set; }

        public SpellCheckSeverity Severity { get; set; }

        public List<SpellSuggestion> Suggestions { get; set; }

        public string RuleId { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        public string ContextSnippet { get; set; }
        public bool IsIgnored { get; set; }

        /// <summary>
        /// Thuộc tính hướng dẫn sử dụng (Helper/Usage Guide).
        /// Diễn giải sắc thái, trang trọng, bối cảnh sử dụng phù hợp và các lưu ý tế nhị.
        /// </summary>
        public string WhenToUse { get; set; }
        public string WhenNotToUse { get; set; }
        public string UsageGuide { get; set; }
        public List<string> Examples { get; set; }

        public bool HasUsageGuide =>
            !string.IsNullOrEmpty(WhenToUse) ||
            !string.IsNullOrEmpty(WhenNotToUse) ||
            !string.IsNullOrEmpty(UsageGuide);

        public SpellCheckIssue()
        {
            // Each issue gets a unique 32-character hex Id from a GUID in "N" format, so it can be
            // tracked without its position.
            Id = Guid.NewGuid().ToString("N");
            Suggestions = new List<SpellSuggestion>();
            Examples = new List<string>();
        }

        public string FirstSuggestion
        {
            // Empty string, never null, when there are no suggestions, so callers can use it
            // directly.
            get { return (Suggestions != null && Suggestions.Count > 0) ? Suggestions[0].Text : string.Empty; }
        }

        public override string ToString()
        {
            return string.Format("[{0}] '{1}' at {2}-{3}: {4}", Type, Original, Start, End, Description);
        }
    }
}
