/*
 * Two plain data holders with public settable properties. One carries suggestions with a
 * confidence, a category and an autofix flag. The other carries a replacement phrase, its
 * descriptions, examples and three lists of neighbouring words.
 */
using System.Collections.Generic;

namespace MelleRix.Core.SpellCheck.Engine
{
    public class TypoMapEntry
    {
        public List<string> suggestions { get; set; }
        public double confidence { get; set; }
        public string category { get; set; }
        public bool autofix { get; set; }
    }

    public class ConfusablePhraseEntry
    {
        public string replacement { get; set; }
        public string description { get; set; }
        public string category { get; set; }
        public string severity { get; set; }
        public string source { get; set; }
        public string when_to_use { get; set; }
        public string when_not_to_use { get; set; }
        public string usage_guide { get; set; }
        public List<string> examples { get; set; }
        /// <summary>
        /// The code that reads these entries decides how these word lists are applied; nothing here
        /// checks them.
        /// </summary>
        public List<string> not_after { get; set; }
        public List<string> not_before { get; set; }
        public List<string> only_before { get; set; }
    }
}
