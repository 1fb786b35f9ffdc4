/*
 * Fields for a request by HN, with the requesting user, pcu and refer number.
 */
namespace SmartReferPACS.Models
{
    public class RequestData
    {
        public string HN { get; set; }
        public string username { get; set; }
        public string fullname { get; set; }
        public string pcucode { get; set; }
        public string pcuname { get; set; }
        public string ReferNo { get; set; }
    }
}
