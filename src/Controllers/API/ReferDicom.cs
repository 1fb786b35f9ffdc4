/*
 * Records a referral that has a DICOM study. When the header token matches, the form-posted
 * ReferDicom model is time-stamped and saved through SQLiteDbContext. WebServices is then asked to
 * fetch the study by its StudyInstanceUID.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using SmartReferPACS.Models;
using SmartReferPACS.Services;

namespace SmartReferPACS.Controllers.API
{
    [Route("api/[controller]")]
    [ApiController]
    public class ReferDicom : ControllerBase
    {
        private readonly MyConfig _myConfig;
        
        WebServices myWebService = new WebServices();
        public ReferDicom(MyConfig myConfig)
        {
            _myConfig = myConfig;
        }
        // GET: api/<ReferDicom>
        [HttpGet]
        public IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        // POST api/<ReferDicom>
        [HttpPost]
        public void Post([FromHeader] string token, [FromForm] Models.ReferDicom value)
        {
            MyConfig config = new MyConfig();
            StoreScpConfig scpConfig = config.StoreScp;
            // The token is compared against a freshly built MyConfig; a mismatch returns without
            // saving anything.
            if (token == scpConfig.MyAPIToken)
            {
                using (SQLiteDbContext db = new SQLiteDbContext())
                {
                    // regdate is always set on the server to local time, replacing any value
                    // posted in the form.
                    value.regdate = DateTime.Now;
                    db.Add(value);
                    // The record is committed before the fetch, so it stays saved even if
                    // GetDicomFile fails afterwards.
                    db.SaveChanges();

                    //ดึงภาพ จาก smartpacs มาไว้ ที่ Catharepacs
                    myWebService.GetDicomFile(value.StudyInstanceUID);
                }
            }
        }

        // PUT api/<ReferDicom>/5
        [HttpPut("{id}")]
        public void Put(int id, [FromBody] string value)
        {
        }

        // DELETE api/<ReferDicom>/5
        [HttpDelete("{id}")]
        public void Delete(int id)
        {
        }
    }
}
