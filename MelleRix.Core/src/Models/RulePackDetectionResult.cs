/*
 * Reports which rule pack a document seems to follow, with a confidence value, evidence and
 * warning lists, and a one-line summary.
 */
using System.Collections.Generic;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Models
{
    public sealed class RulePackDetectionResult
    {
        public RulePackType RulePack { get; set; }
        public int Confidence { get; set; }
        public bool IsConfident { get; set; }
        public IList<string> Evidence { get; private set; }
        public IList<string> Warnings { get; private set; }

        public RulePackDetectionResult()
        {
            RulePack = RulePackType.ND30_2020;
            Evidence = new List<string>();
            Warnings = new List<string>();
        }

        public string Summary
        {
            get
            {
                string evidence = Evidence.Count > 0 ? string.Join("; ", Evidence) : "chưa có dấu hiệu thể thức đủ mạnh";
                // Example: Confidence 80 with evidence "a" and "b" gives "Độ tin cậy 80% — a; b".
                // With no evidence, a fixed phrase takes its place, and Warnings are never
                // included.
                return string.Format("Độ tin cậy {0}% — {1}", Confidence, evidence);
            }
        }
    }
}
