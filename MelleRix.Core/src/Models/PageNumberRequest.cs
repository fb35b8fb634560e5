/*
 * Holds the options of one page numbering request, including a two-part split with separate front
 * and back styles and start numbers.
 */
using MelleRix.Core.Enums;

namespace MelleRix.Core.Models
{
    public class PageNumberRequest
    {
        public bool TwoPart { get; set; }
        public int FromPage { get; set; }
        public int StartNumber { get; set; }
        public bool HideFirstPage { get; set; }
        public int NumberStyle { get; set; }
        public int FrontEndPage { get; set; }
        public int FrontStyle { get; set; }
        public int BackStyle { get; set; }
        public int BackStartNumber { get; set; }
        public PageNumberPosition Position { get; set; }

        /// <summary>
        /// Leaves every value at its default: zero, false, or the enum's zero value.
        /// </summary>
        public PageNumberRequest()
        {
        }
    }
}
