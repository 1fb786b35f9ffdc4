/*
 * Searches the PACS for a patient's studies and returns them as a JSON string. After the token
 * check, ConPACS.Search is queried with the posted HN. Each returned DICOM dataset, except the
 * last, is mapped field by field into Models.DicomData, and the list is serialized with Json.NET.
 * The action returns a Thai "no images" text when the search yields one result or none, and null
 * when the token does not match.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SmartReferPACS.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// For more information on enabling Web API for empty projects, visit https://go.microsoft.com/fwlink/?LinkID=397860

namespace SmartReferPACS.Controllers.API
{
    [Route("api/[controller]")]
    [ApiController]
    public class SearchController : ControllerBase
    {
        // GET: api/<SearchController>
        [HttpGet]
        public IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        // GET api/<SearchController>/5
        [HttpGet("{id}")]
        public string Get(int id)
        {
            return "value";
        }

        // POST api/<SearchController>
        [HttpPost]
        public async Task<string> Post([FromHeader] string token, [FromForm] string hn)
        {
            MyConfig config = new MyConfig();
            StoreScpConfig scpConfig = config.StoreScp;
            // The expected token comes from a MyConfig built for this request.
            if (token == scpConfig.MyAPIToken)
            {
                ConPACS conpacs = new ConPACS();

                var result = await conpacs.Search(hn);

                // The final element of the result is never mapped. For example, 3 results produce
                // studies from indexes 0 and 1, while a single result gets the no-images text.
                if (result.Count > 1)
                {
                    List<Models.DicomData> data = new List<Models.DicomData>();
                    for (int i = 0; i < result.Count - 1; i++)
                    {
                        var value = result[i];
                        // StudyDate and PatientBirthDate go through the ToDateFromDicom extension;
                        // the other fields are copied as the raw DICOM strings.
                        Models.DicomData dicomData = new Models.DicomData()
                        {
                            StudyDate = value.GetString(Dicom.DicomTag.StudyDate).ToDateFromDicom(),
                            StudyTime = value.GetString(Dicom.DicomTag.StudyTime),
                            AccessionNo = value.GetString(Dicom.DicomTag.AccessionNumber),
                            StudyDescription = value.GetString(Dicom.DicomTag.StudyDescription),
                            PatientName = value.GetString(Dicom.DicomTag.PatientName),
                            PatientId = value.GetString(Dicom.DicomTag.PatientID),
                            PatientBirthday = value.GetString(Dicom.DicomTag.PatientBirthDate).ToDateFromDicom(),
                            PatientSex = value.GetString(Dicom.DicomTag.PatientSex),
                            StudyInstanceUID = value.GetString(Dicom.DicomTag.StudyInstanceUID),
                            StudyId = value.GetString(Dicom.DicomTag.StudyID),
                            NumberOfStudySeries = (value.GetString(Dicom.DicomTag.NumberOfStudyRelatedSeries) == "" ? "1" : value.GetString(Dicom.DicomTag.NumberOfStudyRelatedSeries)),
                            NubmerOfStudySeriesInstance = (value.GetString(Dicom.DicomTag.NumberOfStudyRelatedInstances) == "" ? "1" : value.GetString(Dicom.DicomTag.NumberOfStudyRelatedInstances)),
                        };
                        // ModalitiesInStudy is read on its own. If reading it throws,
                        // ModalityInStudy keeps its default value and the study is still added.
                        try
                        {
                            dicomData.ModalityInStudy = value.GetString(Dicom.DicomTag.ModalitiesInStudy);
                        }
                        catch
                        {

                        }

                        data.Add(dicomData);
                    }

                    // The list is returned as a string holding JSON, not as an object for ASP.NET
                    // to serialize.
                    var json = JsonConvert.SerializeObject(data);
                    return json;
                }
                else
                {
                    return "ไม่มีภาพ";
                }
            }
            else
            {
                // A token mismatch returns null, which ASP.NET Core sends as an empty no-content
                // response.
                return null;
            }
        }

        // PUT api/<SearchController>/5
        [HttpPut("{id}")]
        public void Put(int id, [FromBody] string value)
        {
        }

        // DELETE api/<SearchController>/5
        [HttpDelete("{id}")]
        public void Delete(int id)
        {
        }
    }
}
