/*
 * Describes one catalog template as read from metadata and derives the strings shown for it. The
 * display properties fall back instead of failing: the title tries ShortTitle, Title and Name in
 * turn, the badge normalises the template number, and the source is shortened to a fixed label
 * when a known document number appears in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using MelleRix.Core.Common;

namespace MelleRix.Core.Templates
{
    [Serializable]
    public class TemplateItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string ShortTitle { get; set; }
        public string File { get; set; }
        public string Category { get; set; }
        public string Group { get; set; }
        public string TemplateNumber { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        public List<string> Keywords { get; set; }
        public string Profile { get; set; }
        public string DocumentType { get; set; }
        public bool OfficialSample { get; set; }
        public string Type { get; set; }
        public bool Editable { get; set; }
        public string Version { get; set; }
        public string Ruleset { get; set; }
        public bool IsUserTemplate { get; set; }

        public TemplateItem()
        {
            Keywords = new List<string>();
        }

        /// <summary>
        /// Tạo nhãn hiển thị ngắn gọn cho danh mục.
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                // Empty and null count alike; if all three are empty the result is Name as is,
                // possibly null.
                if (!string.IsNullOrEmpty(ShortTitle)) return ShortTitle;
                if (!string.IsNullOrEmpty(Title)) return Title;
                return Name;
            }
        }

        public string DisplayBadge
        {
            get
            {
                // Examples: "12" becomes "Mẫu 12", while "Mẫu 3a" and "PL-01" are returned
                // unchanged, and a null or empty number gives "Mẫu chuẩn". Reading the first
                // character is valid because the number is known to be non-empty here.
                if (!string.IsNullOrEmpty(TemplateNumber))
                {
                    if (TemplateNumber.StartsWith("Mẫu", StringComparison.OrdinalIgnoreCase))
                        return TemplateNumber;
                    if (char.IsDigit(TemplateNumber[0]))
                        return "Mẫu " + TemplateNumber;
                    return TemplateNumber;
                }
                return "Mẫu chuẩn";
            }
        }

        public string DisplaySource
        {
            get
            {
                if (string.IsNullOrEmpty(Source)) return "";
                // Checks run in order and the first substring match wins; both 68/2023 and 68/2024
                // map to the same label, and a source matching nothing is returned unchanged.
                if (Source.Contains("152/2025")) return "NĐ 152/2025/NĐ-CP";
                if (Source.Contains("30/2020")) return "NĐ 30/2020/NĐ-CP";
                if (Source.Contains("05-HD/VPTW") || Source.Contains("05/VPTW")) return "HD 05-HD/VPTW";
                if (Source.Contains("68/2023") || Source.Contains("68/2024")) return "TT 68/2023/TT-BQP";
                if (Source.Contains("26/2019/TT-BCA") || Source.Contains("08/VBHN-BCA")) return "TT 26/2019/TT-BCA (CAND)";
                if (Source.Contains("29-HD/TWĐTN")) return "HD 29-HD/TWĐTN-VP";
                return Source;
            }
        }
    }
}
