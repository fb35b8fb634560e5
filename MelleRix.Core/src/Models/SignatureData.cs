/*
 * Collects a document's signature block: recipient lines, authority, title, rank and signer name,
 * all starting empty.
 */
using System.Collections.Generic;

namespace MelleRix.Core.Models
{
    public class SignatureData
    {
        public List<string> Recipients { get; set; } 
        public string Authority { get; set; }        
        public string Title { get; set; }      
        
        public string MilitaryRank { get; set; }     
        public string SignerName { get; set; }

        public SignatureData()
        {
            Recipients = new List<string>();
            Authority = string.Empty;
            Title = string.Empty;
            MilitaryRank = string.Empty;
            SignerName = string.Empty;
        }

        /// <summary>
        /// MilitaryRank is not checked, so a block with only a rank counts as empty; a null
        /// Recipients list would throw here.
        /// </summary>
        public bool IsEmpty()
        {
            return Recipients.Count == 0 &&
                   string.IsNullOrEmpty(Authority) &&
                   string.IsNullOrEmpty(Title) &&
                   string.IsNullOrEmpty(SignerName);
        }
    }
}
