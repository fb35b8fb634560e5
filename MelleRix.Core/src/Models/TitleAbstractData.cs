/*
 * Holds a document's type name and subject text, plus a flag for dispatch documents; both strings
 * start empty.
 */
namespace MelleRix.Core.Models
{
    public class TitleAbstractData
    {
        public string DocumentType { get; set; } 
        public string SubjectText { get; set; }  
        
        public bool IsDispatch { get; set; }

        public TitleAbstractData()
        {
            DocumentType = string.Empty;
            SubjectText = string.Empty;
            IsDispatch = false;
        }
    }
}
