/*
 * Client for a central REST service at CenterAPIUrl. It finds referrals, lists a folder's files
 * and downloads one file, each by a GET request with a token header. Find and GetFileList expect
 * the body to be a JSON string that wraps JSON, and they unwrap it before parsing.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;

namespace SmartReferPACS.Services
{
    public class PACSCenterServer
    {
        /// <summary>
        /// Read once for each instance from this_config.cnf; construction throws if that file is
        /// missing.
        /// </summary>
        private string HOST_URL = new MyConfig().StoreScp.CenterAPIUrl;
        private string HOST_TOKEN = "YOUR_HOST_TOKEN";

        public JArray Find(string ReferNo,string Username)
        {
            var client = new RestClient(HOST_URL+"/api/find?SmartReferNo="+ReferNo+ "&userFullname="+ Username);
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", HOST_TOKEN);
            IRestResponse response = client.Execute(request);
            string content = response.Content;
            // Drops the first and last characters and removes every backslash. Example: the body
            // "[{\"id\":1}]" becomes [{"id":1}]. A body shorter than two characters throws here.
            content = content.Substring(1, content.Length - 2);
            content = content.Replace("\\","");

            var json = JArray.Parse(content);
            return json;
        }

        public JObject GetFileList(string folderName, string UserGetfile)
        {
            var client = new RestClient(HOST_URL+"/api/downloaddicom?id=" + folderName + "&userDownload="+UserGetfile);
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", HOST_TOKEN);
            IRestResponse response = client.Execute(request);
            string content = response.Content;
            content = content.Substring(1, content.Length - 2);
            content = content.Replace("\\", "");

            var json = JObject.Parse(content);
            Console.WriteLine(response.Content);
            return json;
        }

        public byte[] Downloadfile(string foldername , string fileName)
        {
            var client = new RestClient(HOST_URL+"/api/getfile?folderName="+foldername+"&fileName="+ fileName);
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", HOST_TOKEN);
            // The raw response bytes are returned as they are, with no unwrapping.
            byte[] bytes = client.DownloadData(request);

            return bytes;
        }
    }
}
