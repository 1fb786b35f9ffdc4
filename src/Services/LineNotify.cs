/*
 * Posts one message as multipart form data, with the given token as a bearer credential, to the
 * notification URL. The URL is read from this_config.cnf on every call.
 */
using System;
using RestSharp;

namespace SmartReferPACS.Services
{
    public class LineNotify
    {
        public bool SendMessage(string token, string message)
        {
            var client = new RestClient(new MyConfig().StoreScp.LineNotifyAPIUrl);
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddHeader("Authorization", "Bearer " + token);
            request.AlwaysMultipartFormData = true;
            request.AddParameter("message", message);
            IRestResponse response = client.Execute(request);
            Console.WriteLine(response.Content);

            // true is returned whatever the response; the response body is only written to the
            // console.
            return true;
        }
    }
}
