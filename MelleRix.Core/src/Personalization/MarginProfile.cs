/*
 * Keeps a personal set of margins in millimetres, a first-line indent in centimetres, spacing
 * after in points, and a line spacing rule as free text. Four factory methods return preset
 * combinations. They differ only in HD05's "Exactly 20 pt" rule and in HD29's 20 mm right margin
 * and 1.27 cm indent.
 */
namespace MelleRix.Core.Personalization
{
    public class MarginProfile
    {
        public float MarginTopMm { get; set; }
        public float MarginBottomMm { get; set; }
        public float MarginLeftMm { get; set; }
        public float MarginRightMm { get; set; }
        private float _firstLineIndentCm = 1.0f;

        public float FirstLineIndentCm
        {
            get { return _firstLineIndentCm; }
            // Values of 50 or more are divided by 100: 127 becomes 1.27 and 50 becomes 0.5, while
            // 49 is kept as 49.
            set { _firstLineIndentCm = value >= 50f ? value / 100f : value; }
        }

        public float SpacingAfterPt { get; set; }
        public string LineSpacingRule { get; set; }

        public MarginProfile()
        {
            MarginTopMm = 20.0f;
            MarginBottomMm = 20.0f;
            MarginLeftMm = 30.0f;
            MarginRightMm = 15.0f;
            FirstLineIndentCm = 1.0f;
            SpacingAfterPt = 6.0f;
            LineSpacingRule = "1.15 lines";
        }

        public MarginProfile(float topMm, float bottomMm, float leftMm, float rightMm, float indentCm, float spacingAfterPt, string lineSpacingRule)
        {
            MarginTopMm = topMm;
            MarginBottomMm = bottomMm;
            MarginLeftMm = leftMm;
            MarginRightMm = rightMm;
            FirstLineIndentCm = indentCm;
            SpacingAfterPt = spacingAfterPt;
            // Null is replaced only here; assigning null to the property later keeps it as null.
            LineSpacingRule = lineSpacingRule ?? "1.15 lines";
        }

        public MarginProfile Clone()
        {
            // Builds the copy through the constructor, so the indent setter and the null rule for
            // LineSpacingRule run again.
            return new MarginProfile(MarginTopMm, MarginBottomMm, MarginLeftMm, MarginRightMm, FirstLineIndentCm, SpacingAfterPt, LineSpacingRule);
        }

        public static MarginProfile CreateND30Default()
        {
            return new MarginProfile(20.0f, 20.0f, 30.0f, 15.0f, 1.0f, 6.0f, "1.15 lines");
        }

        public static MarginProfile CreateHD05Default()
        {
            return new MarginProfile(20.0f, 20.0f, 30.0f, 15.0f, 1.0f, 6.0f, "Exactly 20 pt");
        }

        public static MarginProfile CreateTT68Default()
        {
            return new MarginProfile(20.0f, 20.0f, 30.0f, 15.0f, 1.0f, 6.0f, "1.15 lines");
        }

        public static MarginProfile CreateHD29Default()
        {
            return new MarginProfile(20.0f, 20.0f, 30.0f, 20.0f, 1.27f, 6.0f, "1.15 lines");
        }
    }
}
