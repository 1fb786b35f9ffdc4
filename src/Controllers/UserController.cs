/*
 * Serves the signed-in user's pages for exchanging referral images. It reads the hcode, token and
 * FullName claims to build requests to two remote services. SmartRefer calls send the user's own
 * token as a Bearer header, while central image-server calls send the controller's fixed token
 * header. Send, Receive and ImagePeview unwrap JSON that the central server returns as a quoted
 * string, and hand it to the views through ViewData["data"]. ImportDicom downloads a study folder
 * into DOWNLOADS through DownloadDicom, looks up the patient's HN, and then has
 * MoveDicomToPacsAsync push each file to the local PACS.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using SmartReferPACS.Services;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SmartReferPACS.Models;
using RestSharp.Extensions;
using System.Security.Claims;

namespace SmartReferPACS.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user; the claim lookups below assume the login put
    /// hcode, token and FullName in place.
    /// </summary>
    [Authorize]
    public class UserController : Controller
    {
        private readonly ILogger<UserController> _logger;
        /// <summary>
        /// This value is sent as the "token" header on every central-server request.
        /// </summary>
        private readonly string token = "YOUR_API_TOKEN";
        /// <summary>
        /// Built once per controller instance and shared by all actions, except ImportDicom, which
        /// builds its own.
        /// </summary>
        MyConfig config = new MyConfig();

        public UserController(ILogger<UserController> logger)
        {
            _logger = logger;
        }

        public IActionResult Index()
        {

            return View();
        }

        //ส่งต่อภาพจาก รพ.
        public IActionResult AddNewJob(string dateStart, string dateEnd)
        {
            // FirstOrDefault returns null when the claim is missing, so .Value then throws a
            // NullReferenceException.
            var hcode = this.User.Claims.FirstOrDefault(c => c.Type == "hcode").Value;
            var apikey = this.User.Claims.FirstOrDefault(c => c.Type == "token").Value;

            // The path carries the hospital code, both dates converted by ToDateSQL, and a fixed
            // 1000 segment.
            var client = new RestClient(config.StoreScp.SmartReferAPIUrl + "/referout/select/"+hcode+"/"+dateStart.ToDateSQL() +"/"+ dateEnd.ToDateSQL() +"/1000");
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "Bearer "+apikey);
            IRestResponse response = client.Execute(request);
            // The body is deserialized directly as a JSON array of objects for the view.
            List<JObject> Myobject = JsonConvert.DeserializeObject<List<JObject>>(response.Content);
            ViewData["data"] = Myobject;
            System.Console.WriteLine(response.Content);
            return View();
        }

        //ส่งภาพ ไปให้ รพ. ตามสิทธิ์
        public IActionResult Send(string dateStart, string dateEnd)
        {
            var pcucode = this.User.Claims.FirstOrDefault(c => c.Type == "hcode").Value;
            DateTime dtStart;DateTime dtEnd;

            // Today is used only when both dates are absent. If just one is given, DateTime.Parse
            // receives null and throws.
            if (dateStart == null && dateEnd == null)
            {
                dtStart = DateTime.Now;
                dtEnd = DateTime.Now;
            }
            else
            {
                dtStart = DateTime.Parse(dateStart);
                dtEnd = DateTime.Parse(dateEnd);
            }

            // ToShortDateString follows the server's current culture, so the date text in the
            // query depends on it.
            var client = new RestClient(config.StoreScp.CenterAPIUrl + "/api/getdata?pcucode=" + pcucode + "&dateStart="+dtStart.ToShortDateString() + "&dateEnd="+dtEnd.ToShortDateString());
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", token);
            IRestResponse response = client.Execute(request);
            // The body is a JSON array encoded as a JSON string. A 4-character body such as "[]"
            // with its quotes counts as empty. Otherwise the outer quotes are cut and every
            // backslash removed: "[{\"a\":1}]" becomes [{"a":1}].
            if(response.Content.Length >4)
            {
                string objJson = response.Content;
                objJson = objJson.Substring(1, objJson.Length - 2);
                objJson = objJson.Replace("\\", "");
                List<JObject> objs = JsonConvert.DeserializeObject<List<JObject>>(objJson);
                ViewData["data"] = objs;
            }
            else
            {
                ViewData["data"] = null;
            }

            return View();
        }
        public IActionResult ReferOutData(string start, string end)
        {
            
            return View();
        }
        //รับภาพที่ส่งมา
        public IActionResult Receive(string dateStart, string dateEnd)
        {
            // Same flow as Send, but against getdatain, for images sent to this hospital.
            string pcucode = this.User.Claims.FirstOrDefault(c => c.Type == "hcode").Value;
            DateTime dtStart;
            DateTime dtEnd;

            if (dateStart == null && dateEnd == null)
            {
                dtStart = DateTime.Now;
                dtEnd = DateTime.Now;
            }
            else
            {
                dtStart = DateTime.Parse(dateStart);
                dtEnd = DateTime.Parse(dateEnd);
            }
            string uri = config.StoreScp.CenterAPIUrl + "/api/getdatain?pcucode=" + pcucode + "&dateStart=" + dtStart.ToShortDateString() + "&dateEnd=" + dtEnd.ToShortDateString();
            var client = new RestClient(uri);
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", token);
            IRestResponse response = client.Execute(request);
            if (response.Content.Length > 4)
            {
                string objJson = response.Content;
                objJson = objJson.Substring(1, objJson.Length - 2);
                objJson = objJson.Replace("\\", "");
                List<JObject> objs = JsonConvert.DeserializeObject<List<JObject>>(objJson);
                ViewData["data"] = objs;
            }
            else
            {
                ViewData["data"] = null;
            }
            return View();
        }

        public IActionResult ImagePeview(string folderName, string cid)
        {
            // The user's FullName claim is passed to the server as userDownload.
            string UserDownload = this.User.Claims.FirstOrDefault(c => c.Type == "FullName").Value;
            var client = new RestClient(config.StoreScp.CenterAPIUrl + "/api/downloaddicom?id="+folderName+"&userDownload="+UserDownload);
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", token);
            IRestResponse response = client.Execute(request);
            System.Console.WriteLine(response.Content);
            string objJson = response.Content;
            JObject objs = null;
            // Only a successful response longer than one character is unwrapped and parsed;
            // otherwise objs stays null.
            if (response.IsSuccessful && objJson.Length > 1)
            {
                objJson = objJson.Substring(1, objJson.Length - 2);
                objJson = objJson.Replace("\\", "");
                objs = JsonConvert.DeserializeObject<JObject>(objJson);
            }

            // The length test runs on objJson, which is the unwrapped text after a success or the
            // raw body otherwise; anything 21 characters or shorter leaves the view without data.
            if (objJson.Length > 21)
            {
                ViewData["data"] = objs;
            }
            else
            {
                ViewData["data"] = null;
            }
            ViewData["cid"] = cid;
            return View();
        }

        public IActionResult GetImage(string folderName, string fileName)
        {
            // The preview asks for a JPEG with the same base name, so "IM001.dcm" is requested as
            // "IM001.jpg".
            var client = new RestClient(config.StoreScp.CenterAPIUrl + "/api/getimage?folderName=" + folderName + "&fileName=" + Path.GetFileNameWithoutExtension(fileName) + ".jpg");
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", token);
            request.AlwaysMultipartFormData = true;
            IRestResponse response = client.Execute(request);
            System.Console.WriteLine(response.Content);
            // Whatever bytes came back are served as image/jpeg, without checking the response
            // status.
            return File(response.RawBytes, "image/jpeg");

        }
        public async System.Threading.Tasks.Task ImportDicom(string cid, string folderName)
        {
            MyConfig config = new MyConfig();
            // Unlike the views, this import reads the SmartRefer token claim and looks up the
            // patient by cid to learn the HN that the files will be stored under.
            var apikey = this.User.Claims.FirstOrDefault(c => c.Type == "token").Value;
            var FullName = this.User.Claims.FirstOrDefault(c => c.Type == "FullName").Value;
            
            var client1 = new RestClient(config.StoreScp.SmartReferAPIUrl + "/services/patient/"+ cid);
            client1.Timeout = -1;
            var request1 = new RestRequest(Method.GET);
            request1.AddHeader("Authorization", "Bearer "+ apikey);
            IRestResponse response1 = client1.Execute(request1);
            var person = JsonConvert.DeserializeObject<List<JObject>>(response1.Content);
            System.Console.WriteLine(response1.Content);
            // The first returned patient's hn is used; an empty list throws here before anything
            // is downloaded.
            var hn = person[0]["hn"].ToString();

            string pathFolder ="DOWNLOADS"+Path.DirectorySeparatorChar +folderName;
            // A folderName such as "../x" resolves outside DOWNLOADS and ends the import before
            // any folder is created or file fetched.
            if (!IsInsideFolder("DOWNLOADS", pathFolder))
            {
                return;
            }
            if(!Directory.Exists(pathFolder))
            {
                Directory.CreateDirectory(pathFolder);
            }

            var client = new RestClient(config.StoreScp.CenterAPIUrl + "/api/downloaddicom?id=" + folderName + "&userDownload=" + FullName);
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", token);
            IRestResponse response = client.Execute(request);
            string objJson = response.Content;
            // The file list is unwrapped the same way as in Send: outer quotes cut, backslashes
            // removed.
            objJson = objJson.Substring(1, objJson.Length - 2);
            objJson = objJson.Replace("\\", "");
            JObject objs = JsonConvert.DeserializeObject<JObject>(objJson);
            var fileArr = objs["Files"].ToArray();
            for (int j=0; j< fileArr.Length; j++)
            {
                string filePath = pathFolder + Path.DirectorySeparatorChar + fileArr[j].ToString();
                // Each server-supplied file name must also stay inside the study folder; names
                // that escape it are skipped, not downloaded.
                if (!IsInsideFolder(pathFolder, filePath))
                {
                    continue;
                }
                DownloadDicom(filePath, folderName , fileArr[j].ToString());
            }
            // Sending starts only after every download has been saved.
            await MoveDicomToPacsAsync(folderName, hn);

        }
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Both paths are made absolute, and the base gets exactly one trailing separator so
            // that "DOWNLOADS2" cannot match "DOWNLOADS". For example, base "DOWNLOADS" becomes
            // "/app/DOWNLOADS/", and "DOWNLOADS/../etc" resolves to "/app/etc" and fails.
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.Ordinal);
        }
        private void DownloadDicom(string filePath,string folderName, string fileName)
        {

            var client = new RestClient(config.StoreScp.CenterAPIUrl + "/api/getfile?folderName=" + folderName + "&fileName=" + fileName );
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", token);
            // The response bytes are written to filePath, replacing any file already there.
            client.DownloadData(request).SaveAs(filePath);


        }
        private async System.Threading.Tasks.Task MoveDicomToPacsAsync(string folder, string hn)
        {
            ConPACS conpacs = new ConPACS();
            string workFolder ="DOWNLOADS"+Path.DirectorySeparatorChar + folder;
            // GetFiles lists only files directly in the folder, taken before the subfolder below
            // is created, so nested folders are never sent.
            string[] fileArray = Directory.GetFiles(workFolder);
            
            string id = Guid.NewGuid().ToString("N");
            if (!Directory.Exists(workFolder+Path.DirectorySeparatorChar+id))
            {
                Directory.CreateDirectory(workFolder + Path.DirectorySeparatorChar + id);
            }
            foreach (string file in fileArray)
            {
                // Files are sent one at a time under the patient's HN, each awaited before the
                // next.
                await conpacs.SendDicom(file, hn);
            }
        }
    }
}
