/*
 * Carries a document's header fields: the two agencies, document number, place, date text, an
 * asterisk flag, security and urgency markers and a dispatch subject. Every string starts empty
 * rather than null, and both flags start false.
 */
namespace MelleRix.Core.Models
{
    public class HeaderData
    {
        public string SuperiorAgency { get; set; }  
        public string IssuingAgency { get; set; }   
        public string DocNumber { get; set; }  
        public string Location { get; set; }      
        public string DateText { get; set; }       
        
        public bool HasAsterisk { get; set; }      
        
        public string SecurityIndicator { get; set; }
        public string UrgencyIndicator { get; set; }

        public string DispatchSubject { get; set; }
        public bool HasExtractedAgency { get; set; }

        public HeaderData()
        {
            SuperiorAgency = string.Empty;
            IssuingAgency = string.Empty;
            DocNumber = string.Empty;
            Location = string.Empty;
            DateText = string.Empty;
            HasAsterisk = false;
            SecurityIndicator = string.Empty;
            UrgencyIndicator = string.Empty;
            DispatchSubject = string.Empty;
            HasExtractedAgency = false;
        }

        /// <summary>
        /// Only the two agencies, the number, the date and the subject are checked. Location, the
        /// indicators and both flags do not count, so a header with only a location is still empty.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(SuperiorAgency) &&
                   string.IsNullOrEmpty(IssuingAgency) &&
                   string.IsNullOrEmpty(DocNumber) &&
                   string.IsNullOrEmpty(DateText) &&
                   string.IsNullOrEmpty(DispatchSubject);
        }
    }
}
