/*
 * Client for two HTTP APIs: the local server API, queried by HN or StudyInstanceUID, and the
 * center API that receives uploaded studies. The constructor copies the token and both base URLs
 * from MyConfig once, so a configuration change applies only to instances created afterwards.
 * SendDicomToServer is the upload step that TimedHostedService calls for each complete study
 * folder.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dicom;
using SmartReferPACS.Models;
using System.IO;
namespace SmartReferPACS.Services
{
    public class WebServices
    {
        private string tokenAPI;
        private string myApiUrl;
        private string centerApiUrl;

        public WebServices()
        {
            MyConfig config = new MyConfig();
            tokenAPI = config.StoreScp.MyAPIToken;
            myApiUrl = config.StoreScp.MyAPIUrl;
            centerApiUrl = config.StoreScp.CenterAPIUrl;
        }
        /// <summary>
        /// Returns null both for the fixed no-images reply and for any reply that fails to parse,
        /// so callers can't tell the two apart.
        /// </summary>
        public List<JObject> FindDicom(string hn)
        {
            var _url = myApiUrl + "/api/search";
            var client = new RestClient(_url);
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("token", tokenAPI);
            // Sends the hn field as multipart form data even though no file is attached.
            request.AlwaysMultipartFormData = true;
            request.AddParameter("hn", hn);
            IRestResponse response = client.Execute(request);

            try
            {
                if (response.Content != "ไม่มีภาพ")
                {
                    var result = response.Content;
                    // The reply is the JSON array wrapped in an extra pair of quotes with escaped
                    // inner quotes. Dropping the first and last characters and every backslash
                    // leaves the bare array; any backslash inside a value is stripped as well.
                    result = result.Substring(1, result.Length - 2);
                    result = result.Replace("\\", "");
                    var ret = JsonConvert.DeserializeObject<List<JObject>>(result);
                    return ret;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the StudyInstanceUID to the getdicomfile endpoint and returns nothing from the
        /// reply.
        /// </summary>
        public void GetDicomFile(string StudyInstanceUID)
        {
            var _url = myApiUrl + "/api/getdicomfile";
            var client = new RestClient(_url);
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("token", tokenAPI);
            request.AlwaysMultipartFormData = true;
            request.AddParameter("StudyInstanceUID", StudyInstanceUID);

            IRestResponse response = client.Execute(request);
        }

        /// <summary>
        /// Returns true without sending when the folder is missing or empty, so the caller then
        /// marks the job sent.
        /// </summary>
        public bool SendDicomToServer(ReferDicom data)
        {
            var SEND_DICOM_PATH = "DICOM_SENDBOX";
            // The folder is named by the study's UID, the same folders TimedHostedService scans.
            var path = SEND_DICOM_PATH + Path.DirectorySeparatorChar + data.StudyInstanceUID;
            if (Directory.Exists(path))
            {
                var listfile = Directory.GetFiles(path);
                if (listfile.Length > 0)
                {
                    var client = new RestClient(centerApiUrl + "/api/uploaddicom");
                    client.Timeout = -1;
                    var request = new RestRequest(Method.POST);
                    request.AddHeader("token", "YOUR_UPLOAD_TOKEN");

                    request.AddParameter("Pcufrom", data.PcuForm);
                    request.AddParameter("PcuTo", data.PcuTo);
                    request.AddParameter("ReferNo", data.ReferNo);
                    request.AddParameter("SmartReferNo", data.SmartReferNo);
                    request.AddParameter("UserUpload", data.UserName);
                    request.AddParameter("Cid", data.Cid);
                    request.AddParameter("HN", data.HN);
                    // Job fields go as form fields alongside the files; PcuForm is sent under the
                    // key Pcufrom.
                    request.AddParameter("Fullname", data.Fullname);


                    foreach (var file in listfile)
                    {
                        // Every file in the folder is attached under the same field name, files.
                        request.AddFile("files", file);
                    }
                    IRestResponse response = client.Execute(request);
                    // A failed request keeps the folder, so the files can be sent again.
                    if (!response.IsSuccessful)
                    {
                        return false;
                    }
                    // Runs only after success and removes the study folder with all its files.
                    Directory.Delete(path, true);
                }

            }
            return true;

        }
    }
}
