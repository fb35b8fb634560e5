/*
 * Stores a reusable agency template: display alias, parent agency, agency name, location, a code
 * prefix and the rule pack it applies to. A new template gets a fresh GUID as its Id, while Clone
 * keeps the source's Id, so a copy refers to the same template.
 */
using System;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Personalization
{
    public class AgencyProfile
    {
        public string Id { get; set; }
        public string Alias { get; set; }
        public string ParentAgency { get; set; }
        public string AgencyName { get; set; }
        public string Location { get; set; }
        public string CodePrefix { get; set; }
        public RulePackType RulePack { get; set; }

        public AgencyProfile()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            Id = Guid.NewGuid().ToString("N");
            Alias = "Mẫu cơ quan mới";
            ParentAgency = string.Empty;
            AgencyName = string.Empty;
            Location = string.Empty;
            CodePrefix = string.Empty;
            RulePack = RulePackType.ND30_2020;
        }

        /// <summary>
        /// Values are taken as given with no null checks, unlike the parameterless constructor,
        /// which sets every string.
        /// </summary>
        public AgencyProfile(string id, string alias, string parentAgency, string agencyName, string location, string codePrefix, RulePackType rulePack = RulePackType.ND30_2020)
        {
            Id = id;
            Alias = alias;
            ParentAgency = parentAgency;
            AgencyName = agencyName;
            Location = location;
            CodePrefix = codePrefix;
            RulePack = rulePack;
        }

        public AgencyProfile Clone()
        {
            return new AgencyProfile
            {
                Id = this.Id,
                Alias = this.Alias,
                ParentAgency = this.ParentAgency,
                AgencyName = this.AgencyName,
                Location = this.Location,
                CodePrefix = this.CodePrefix,
                RulePack = this.RulePack
            };
        }
    }
}
