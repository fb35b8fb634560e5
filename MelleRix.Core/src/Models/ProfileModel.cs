/*
 * Bundles a full formatting profile: identity and rule pack, typography, page setup, page
 * numbering, table settings and per-role component styles. Both constructors create fresh presets
 * and an empty style map, so a new profile is usable without further setup. GetComponentStyle and
 * SetComponentStyle read and write the map by role. When a role has no entry, the getter builds a
 * style from the typography preset. Clone copies every preset and style, so the copy shares no
 * mutable object with the source.
 */
using System.Collections.Generic;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Models
{
    public class ProfileModel
    {
        public string ProfileId { get; set; }
        public RulePackType RulePack { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        
        public TypographyPreset Typography { get; set; }
        public LayoutPreset PageSetup { get; set; }
        public PageNumberPreset PageNumber { get; set; }
        public TablePreset TablePreset { get; set; }
        /// <summary>
        /// Keyed by role; when a style is added through SetComponentStyle, its Role becomes the
        /// key.
        /// </summary>
        public Dictionary<SemanticRole, ComponentStyle> ComponentStyles { get; set; }

        public ProfileModel()
        {
            ProfileId = "PROFILE_DEFAULT";
            RulePack = RulePackType.ND30_2020;
            Name = "Mặc định";
            Source = string.Empty;
            Description = string.Empty;
            Typography = new TypographyPreset();
            PageSetup = new LayoutPreset();
            PageNumber = new PageNumberPreset();
            TablePreset = new TablePreset();
            ComponentStyles = new Dictionary<SemanticRole, ComponentStyle>();
        }

        public ProfileModel(string profileId, RulePackType rulePack, string name, string source, string description)
        {
            ProfileId = profileId;
            RulePack = rulePack;
            Name = name;
            Source = source;
            Description = description;
            Typography = new TypographyPreset();
            PageSetup = new LayoutPreset();
            PageNumber = new PageNumberPreset();
            TablePreset = new TablePreset();
            ComponentStyles = new Dictionary<SemanticRole, ComponentStyle>();
        }

        public ComponentStyle GetComponentStyle(SemanticRole role)
        {
            if (ComponentStyles.TryGetValue(role, out ComponentStyle style))
            {
                return style;
            }
            // The fallback takes BodySizePt and Alignment from Typography. It is built fresh on
            // each call and is not stored, so edits to it do not reach the profile. A stored style
            // is returned as the same instance, so edits to it do.
            return new ComponentStyle(role, Typography.BodySizePt, false, false, Typography.Alignment, UnderlineRuleType.None);
        }

        public void SetComponentStyle(ComponentStyle style)
        {
            if (style != null)
            {
                // A style whose role is already present replaces the earlier entry; a null style
                // is ignored.
                ComponentStyles[style.Role] = style;
            }
        }

        public ProfileModel Clone()
        {
            // Typography, PageSetup, PageNumber and TablePreset must be non-null here, because
            // Clone is called on each.
            ProfileModel clone = new ProfileModel
            {
                ProfileId = this.ProfileId,
                RulePack = this.RulePack,
                Name = this.Name,
                Source = this.Source,
                Description = this.Description,
                Typography = this.Typography.Clone(),
                PageSetup = this.PageSetup.Clone(),
                PageNumber = this.PageNumber.Clone(),
                TablePreset = this.TablePreset.Clone()
            };

            // Each style is cloned under its existing key, so the copy's map can be edited apart
            // from the source.
            foreach (var kvp in this.ComponentStyles)
            {
                clone.ComponentStyles[kvp.Key] = kvp.Value.Clone();
            }

            return clone;
        }
    }
}
