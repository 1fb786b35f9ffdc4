/*
 * A refer job row holding the patient and routing details sent with one study, matched by
 * StudyInstanceUID to its DICOM_SENDBOX folder.
 */
using System;
namespace SmartReferPACS.Models
{
    public class ReferDicom
    {
        public int Id {get;set;}
        public DateTime regdate { get; set; }
        public string PcuForm { get; set; }
        public string PcuTo { get; set; }
        public string Cid { get; set; }
        public string HN { get; set; }
        public string Fullname { get; set; }
        public string ReferNo { get; set; }
        public string SmartReferNo { get; set; }
        public string UserName { get; set; }
        public string StudyInstanceUID { get; set; }
        /// <summary>
        /// Expected file count, kept as text; DoWork parses it with Convert.ToInt32.
        /// </summary>
        public string NubmerOfStudySeriesInstance { get; set; }
        public string StatusMessage { get; set; }
        public bool Send {get;set;}

    }
}
