/*
 * Imports chosen DICOM files from the central server into the local PACS. After a token check, it
 * creates a fresh work folder under DOWNLOADS and asks PACSCenterServer for the referral records
 * that match the ReferNo and user. For each record it downloads every requested file name from
 * that record's folder, writes it to disk and sends it to the PACS under the target HN through the
 * injected ConPACS. When at least one record was found, it posts a LINE Notify message built from
 * the first record. The request stays open until the whole import has run.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Extensions;
using SmartReferPACS.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

// For more information on enabling Web API for empty projects, visit https://go.microsoft.com/fwlink/?LinkID=397860

namespace SmartReferPACS.Controllers.API
{
    [Route("api/[controller]")]
    [ApiController]
    public class ImportToPACSController : ControllerBase
    {
        /// <summary>
        /// The injected config supplies only the LINE Notify token; the API token check in Post
        /// reads a separately built MyConfig.
        /// </summary>
        private readonly MyConfig _config;
        private readonly ConPACS _conpacs;
        private PACSCenterServer _centerAPI = new PACSCenterServer();
        LineNotify _lineNotify = new LineNotify();
        
        public ImportToPACSController(ConPACS conpacs, MyConfig myconfig)
        {
            _conpacs = conpacs;
            _config = myconfig;
        }
        // GET: api/<ImportToPACSController>
        [HttpGet]
        public IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        /// <summary>
        /// Request body: ReferNo and UserImport select the referral records, filename lists the
        /// files to fetch from each record's folder, and TargetHN is the patient ID the files are
        /// sent under.
        /// </summary>
        public class ImportDicomData
        {
            public string ReferNo { get; set; }
            public string TargetHN { get; set; }
            public string[] filename { get; set; }
            public string UserImport { get; set; }

        }
        // POST api/<ImportToPACSController>
        [HttpPost]
        public async Task Post([FromHeader] string token,[FromBody] ImportDicomData value)
        {
            MyConfig config = new MyConfig();
            StoreScpConfig scpConfig = config.StoreScp;

            if (token == scpConfig.MyAPIToken)
            {
                // The work runs on a thread-pool task, but it is awaited, so the response is sent
                // only after every download, send and notification has completed.
                await Task.Run(async () => {

                    if (!Directory.Exists("DOWNLOADS"))
                    {
                        Directory.CreateDirectory("DOWNLOADS");
                    }
                    // The "N" format gives 32 hex digits with no hyphens, so each request writes
                    // into its own folder and concurrent imports do not share files.
                    var uuid = Guid.NewGuid().ToString("N");
                    string workfolder = "DOWNLOADS" + Path.DirectorySeparatorChar + uuid;
                    Directory.CreateDirectory(workfolder);

                    //---------download file
                    var referlist = _centerAPI.Find(value.ReferNo, value.UserImport);
                    List<string> filePathList = new List<string>();
                    // Absolute work-folder path with a trailing separator, used as the prefix in
                    // the containment check below.
                    string imageFolder = Path.GetFullPath(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "DOWNLOADS" + Path.DirectorySeparatorChar + uuid) + Path.DirectorySeparatorChar;
                    for (int i = 0; i < referlist.Count; i++)
                    {
                        JObject result = JObject.Parse(referlist[i].ToString());
                        // Each record's FolderName selects the server folder for both the file
                        // list and the downloads.
                        JObject files = _centerAPI.GetFileList(result["FolderName"].ToString(), value.UserImport);

                        var serverFiles = JArray.Parse(files["Files"].ToString());
                        // Every requested name is fetched from every record's folder. Paths depend
                        // only on the file name, so with two records and the same name, the second
                        // download replaces the first file after that file has already been sent.
                        foreach (string filename in value.filename)
                        {
                                string _imagepath = Path.GetFullPath(Directory.GetCurrentDirectory()+Path.DirectorySeparatorChar +"DOWNLOADS"+Path.DirectorySeparatorChar + uuid+Path.DirectorySeparatorChar+filename);
                                // Names such as "../x" resolve outside the work folder and fail
                                // this ordinal prefix test, so they are skipped. The trailing
                                // separator on imageFolder keeps a sibling folder whose name
                                // merely starts the same way from passing.
                                if (!_imagepath.StartsWith(imageFolder, StringComparison.Ordinal))
                                {
                                    continue;
                                }
                                // The whole file is written before SendDicom reads it from disk,
                                // and each send is awaited before the next download starts.
                                System.IO.File.WriteAllBytes(_imagepath, _centerAPI.Downloadfile(result["FolderName"].ToString(), filename));
                                await _conpacs.SendDicom(_imagepath, value.TargetHN);
                                filePathList.Add(_imagepath);
                        }
                        Console.WriteLine();
                    }
                    //Alert Import Success.
                    if (referlist.Count >0)
                    {
                        JObject result = JObject.Parse(referlist[0].ToString());
                        string messages = "รับภาพเข้า Pacs แล้ว\nReferNo=" + result["SmartReferNo"].ToString() +
                            "\nชื่อ = "+result["Fullname"].ToString()+"\nจาก =" +result["Pcufrom"].ToString() + "\nถึง = " + result["PcuTo"].ToString()+
                            "\nผู้รับเข้า = "+ value.UserImport;
                        _lineNotify.SendMessage(_config.StoreScp.LineNotifyToken, messages);
                    }
                });
            }
        }

        // PUT api/<ImportToPACSController>/5
        [HttpPut("{id}")]
        public void Put(int id, [FromBody] string value)
        {
        }

        // DELETE api/<ImportToPACSController>/5
        [HttpDelete("{id}")]
        public void Delete(int id)
        {
        }
    }
}
