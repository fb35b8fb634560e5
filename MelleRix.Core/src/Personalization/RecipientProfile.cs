/*
 * Stores a named recipient list as one text block with one recipient per line, tied to a rule
 * pack. A new profile gets a fresh GUID Id, and Clone keeps the source Id.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Personalization
{
    public class RecipientProfile
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; } // Newline separated recipients
        public RulePackType RulePack { get; set; }

        public RecipientProfile()
        {
            Id = Guid.NewGuid().ToString("N");
            Title = "Mẫu nơi nhận mới";
            Content = string.Empty;
            RulePack = RulePackType.ND30_2020;
        }

        public RecipientProfile(string id, string title, string content, RulePackType rulePack = RulePackType.ND30_2020)
        {
            Id = id;
            Title = title;
            Content = content;
            RulePack = rulePack;
        }

        public List<string> GetFormattedItems() // Automatically prepending prefix
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(Content)) return list;

            // Splitting on both CR and LF with empty entries removed means a CRLF break yields no
            // blank item. Lines of only spaces survive the split and are dropped after trimming.
            var lines = Content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in lines)
            {
                var trimmed = rawLine.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    // Example: "A\r\n  -B\r\n" gives "- A" and "-B", because a line that already
                    // starts with a hyphen keeps its text with no space added.
                    if (!trimmed.StartsWith("-"))
                    {
                        trimmed = "- " + trimmed;
                    }
                    list.Add(trimmed);
                }
            }
            return list;
        }

        public RecipientProfile Clone()
        {
            return new RecipientProfile
            {
                Id = this.Id,
                Title = this.Title,
                Content = this.Content,
                RulePack = this.RulePack
            };
        }
    }
}
