/*
 * Converts lengths between millimetres, centimetres, points and twips using fixed factors (72
 * points and 25.4 mm per inch); float overloads use the rounded public constants, double overloads
 * use more precise literals, and twip results are rounded to whole numbers.
 */
namespace MelleRix.Core.Common
{
    /// <summary>
    /// Bộ chuyển đổi đơn vị đo lường giữa milimét, centimét, điểm (pt) và twip.
    /// </summary>
    public static class UnitConverter
    {
        public const float MmToPtFactor = 2.8346457f;
        public const float PtToMmFactor = 0.35277778f;
        public const float CmToPtFactor = 28.346457f;
        public const float PtToCmFactor = 0.035277776f;

        public const int TwipsPerPoint = 20;

        public static float MmToPt(float mm) => mm * MmToPtFactor;
        public static double MmToPt(double mm) => mm * 2.834645669291339;

        public static float PtToMm(float pt) => pt * PtToMmFactor;
        public static double PtToMm(double pt) => pt * 0.35277777777777775;

        public static float CmToPt(float cm) => cm * CmToPtFactor;
        public static double CmToPt(double cm) => cm * 28.346456692913385;

        public static float PtToCm(float pt) => pt * PtToCmFactor;
        public static double PtToCm(double pt) => pt * 0.035277777777777776;

        public static int PtToTwips(float pt) => (int)System.Math.Round(pt * TwipsPerPoint);
        
        public static float TwipsToPt(int twips) => twips / (float)TwipsPerPoint;

        /// <summary>
        /// Goes through points first: 10 mm → 28.346457 pt → 566.93 → 567 twips.
        /// </summary>
        public static int MmToTwips(float mm) => PtToTwips(MmToPt(mm));

        /// <summary>
        /// Doubles, rounds to an integer, then halves: 10.3 → 20.6 → 21 → 10.5. Math.Round's
        /// default banker's rounding sends 10.25 → 20.5 → 20 → 10.0.
        /// </summary>
        public static float RoundToHalfPoint(float pt) => (float)System.Math.Round(pt * 2) / 2;
    }
}
