/*
 * Fields naming one study by StudyInstanceUID and StudyId, with the requesting user, pcu and refer
 * number.
 */
namespace SmartReferPACS.Models
{
    public class RequestDicomFile
    {
        public string StudyInstanceUID { get; set; }
        public string StudyId { get; set; }
        public string username {get;set;}
        public string fullname { get; set; }
        public string pcucode { get; set; }
        public string pcuname { get; set; }
        public string ReferNo { get; set; }
    }
}
