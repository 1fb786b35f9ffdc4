/*
 * Forwards a study download request to ConPACS when the caller's token header matches the
 * configured API token. The form field StudyInstanceUID names the study to fetch. The GET, PUT and
 * DELETE actions return fixed placeholder values or do nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using SmartReferPACS.Services;

// For more information on enabling Web API for empty projects, visit https://go.microsoft.com/fwlink/?LinkID=397860

namespace SmartReferPACS.Controllers.API
{
    [Route("api/[controller]")]
    [ApiController]
    public class GetDicomFile : ControllerBase
    {
        // GET: api/<GetDicomFile>
        [HttpGet]
        public IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        // GET api/<GetDicomFile>/5
        [HttpGet("{id}")]
        public string Get(int id)
        {
            return "value";
        }

        // POST api/<GetDicomFile>
        [HttpPost]
        public async System.Threading.Tasks.Task Post([FromHeader] string token, [FromForm] string StudyInstanceUID)
        {
            // A new MyConfig is built on every request and only its StoreScp section is read, to
            // get the expected token.
            MyConfig config = new MyConfig();
            StoreScpConfig scpConfig = config.StoreScp;
            
            // On a mismatched or missing token the action just returns, so the caller gets no sign
            // that nothing was fetched.
            if (token == scpConfig.MyAPIToken)
            {
                // DownloadImage gets null as its first argument and the posted study UID as its
                // second, and the request waits for it to finish.
                ConPACS conpacs = new ConPACS();
                //ดึงภาพ จาก catrhanPACS มาไว้ ที่ Smartpacs
                await conpacs.DownloadImage(null,StudyInstanceUID);
            }
        }

        // PUT api/<GetDicomFile>/5
        [HttpPut("{id}")]
        public void Put(int id, [FromBody] string value)
        {
        }

        // DELETE api/<GetDicomFile>/5
        [HttpDelete("{id}")]
        public void Delete(int id)
        {
        }
    }
}
