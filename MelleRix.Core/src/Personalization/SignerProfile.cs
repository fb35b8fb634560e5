/*
 * Stores a reusable signer template: alias, authority title, position, name, rank, signer type and
 * rule pack, plus recipient and storage text. DisplaySignerName, ComposeSignTitle and
 * ComposeRecipientText build display text from these fields without changing them.
 * ComposeRecipientText adds the storage line only when no existing recipient line already begins
 * with "Lưu". A new profile gets a fresh GUID Id, and Clone keeps the source Id.
 */
using System;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Personalization
{
    public class SignerProfile
    {
        public string Id { get; set; }
        public string Alias { get; set; }
        public string AuthorityTitle { get; set; }
        public string Position { get; set; }
        public string FullName { get; set; }
        public string MilitaryRank { get; set; }
        public string SignerType { get; set; }
        public RulePackType RulePack { get; set; }
        
        public string RecipientList { get; set; }
        public string Storage { get; set; }

        public SignerProfile()
        {
            Id = Guid.NewGuid().ToString("N");
            Alias = "Mẫu người ký mới";
            AuthorityTitle = string.Empty;
            Position = string.Empty;
            FullName = string.Empty;
            MilitaryRank = string.Empty;
            SignerType = string.Empty;
            RulePack = RulePackType.ND30_2020;
            RecipientList = string.Empty;
            Storage = string.Empty;
        }

        /// <summary>
        /// Only recipientList and storage are turned from null into empty strings; the other
        /// strings are stored as given.
        /// </summary>
        public SignerProfile(string id, string alias, string authorityTitle, string position, string fullName, string signerType, string militaryRank = "", RulePackType rulePack = RulePackType.ND30_2020, string recipientList = "", string storage = "")
        {
            Id = id;
            Alias = alias;
            AuthorityTitle = authorityTitle;
            Position = position;
            FullName = fullName;
            SignerType = signerType;
            MilitaryRank = militaryRank;
            RulePack = rulePack;
            RecipientList = recipientList ?? string.Empty;
            Storage = storage ?? string.Empty;
        }

        public string DisplaySignerName
        {
            get
            {
                // With a rank, both parts are trimmed and joined by one space, so rank "R " and
                // name " N" give "R N", and FullName must then be non-null. Without a rank,
                // FullName is returned untrimmed.
                return string.IsNullOrEmpty(MilitaryRank) ? FullName : $"{MilitaryRank.Trim()} {FullName.Trim()}";
            }
        }

        public string ComposeSignTitle(string fallback = "")
        {
            var authority = (AuthorityTitle ?? "").Trim();
            var position = (Position ?? "").Trim();
            // Example: an empty authority with position "P" returns "P"; with both empty, the
            // fallback is returned.
            if (authority.Length == 0) return position.Length > 0 ? position : fallback;
            // The containment test uses the current culture and ignores case, so authority "A P"
            // with position "p" returns just "A P"; otherwise authority "A" and position "P" give
            // "A\nP".
            if (position.Length == 0 || authority.IndexOf(position, System.StringComparison.CurrentCultureIgnoreCase) >= 0)
                return authority;
            return authority + "\n" + position;
        }

        public string ComposeRecipientText()
        {
            var recipient = (RecipientList ?? "").TrimEnd();
            var store = (Storage ?? "").Trim();
            if (store.Length == 0) return recipient;
            // Lines are split on LF only, and Trim removes any trailing CR. Leading hyphens, en
            // dashes and spaces are then stripped before the ordinal, case-insensitive test, so "-
            // lưu: x" counts as a storage line.
            foreach (var line in recipient.Split('\n'))
                if (line.Trim().TrimStart('-', '–', ' ').StartsWith("Lưu", System.StringComparison.OrdinalIgnoreCase))
                    return recipient;
            // Example: recipient "- A" and storage "Lưu: X" give "- A\n- Lưu: X"; with empty
            // recipient text, the result is "- Lưu: X" alone.
            if (!store.StartsWith("-")) store = "- " + store;
            return recipient.Length > 0 ? recipient + "\n" + store : store;
        }

        public SignerProfile Clone()
        {
            return new SignerProfile
            {
                Id = this.Id,
                Alias = this.Alias,
                AuthorityTitle = this.AuthorityTitle,
                Position = this.Position,
                FullName = this.FullName,
                MilitaryRank = this.MilitaryRank,
                SignerType = this.SignerType,
                RulePack = this.RulePack,
                RecipientList = this.RecipientList,
                Storage = this.Storage
            };
        }
    }
}
