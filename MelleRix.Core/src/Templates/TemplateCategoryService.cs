/*
 * Holds display models for a template catalog: a category card with its template count and group
 * names, and a group section that lists TemplateItem entries. Each badge text is built from a
 * count, so 5 templates in a category yield "5 biểu mẫu" and 3 in a section yield "3 mẫu".
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using MelleRix.Core.Common;

namespace MelleRix.Core.Templates
{
    public class TemplateCategoryItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Description { get; set; }
        public int TemplateCount { get; set; }
        public List<string> Groups { get; set; }

        public TemplateCategoryItem()
        {
            Groups = new List<string>();
        }

        public string BadgeText
        {
            get { return TemplateCount + " biểu mẫu"; }
        }
    }

    public class TemplateGroupSection
    {
        public string GroupName { get; set; }
        public List<TemplateItem> Templates { get; set; }

        public TemplateGroupSection()
        {
            Templates = new List<TemplateItem>();
        }

        public int Count
        {
            // Guards against Templates being set to null through the public setter, so Count and
            // BadgeText then report 0.
            get { return Templates == null ? 0 : Templates.Count; }
        }

        public string BadgeText
        {
            get { return Count + " mẫu"; }
        }
    }
}
