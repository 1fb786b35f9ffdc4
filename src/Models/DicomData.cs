/*
 * Header values of one DICOM study. The two dates are DateTime, such as Utils.ToDateFromDicom
 * parses from yyyyMMdd text; the series and instance counts stay strings.
 */
using System;
namespace SmartReferPACS.Models
{
    public class DicomData
    {
        public DateTime StudyDate { get; set;}
        public string StudyTime { get; set;}
        public string AccessionNo { get; set;}
        public string ModalityInStudy { get; set;}
        public string StudyDescription { get; set;}
        public string PatientName {get;set;}
        public string PatientId {get;set;} 
        public DateTime PatientBirthday { get; set;}
        public string PatientSex {get;set;}
        public string StudyInstanceUID { get; set;}
        public string StudyId {get;set;}
        public string NumberOfStudySeries { get; set; }
        public string NubmerOfStudySeriesInstance { get; set;}
    }
}
