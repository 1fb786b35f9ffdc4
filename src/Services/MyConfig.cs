/*
 * Reads two JSON files from the working directory into typed settings: config.cnf becomes
 * PacsServer and this_config.cnf becomes StoreScp. Loading runs in the constructor, so each new
 * MyConfig reads the files again. A missing file leaves its property null.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartReferPACS.Controllers;

namespace SmartReferPACS.Services
{
    public class MyConfig
    {
        /// <summary>
        /// These paths are relative and resolve against the process's current directory at load
        /// time. A change to them only takes effect on the next LoadConfig call.
        /// </summary>
        public string PacsServerPath = "config.cnf";
        public string StoreSCPPath = "this_config.cnf";
        public PacsServerConfig PacsServer { get; set; }

        public StoreScpConfig StoreScp { get; set; }
        public MyConfig()
        {
            LoadConfig();
        }

        /// <summary>
        /// A repeat call replaces only the properties whose file still exists; if a file has been
        /// deleted, the earlier value is kept.
        /// </summary>
        public void LoadConfig()
        {
            if (File.Exists(PacsServerPath))
            {
                string file = File.ReadAllText(PacsServerPath);
                var json = JsonConvert.DeserializeObject<JObject>(file);
                // A file that exists but lacks ip, port or ae throws a NullReferenceException
                // here. Port accepts a JSON number or a numeric string, for example 11112 or
                // "11112".
                PacsServer = new PacsServerConfig
                {
                    IPaddress = json["ip"].ToString(),
                    Port = Convert.ToInt32(json["port"]),
                    AeTitle = json["ae"].ToString()
                };
            }

            if (File.Exists(StoreSCPPath))
            {
                string file = File.ReadAllText(StoreSCPPath);
                var json = JsonConvert.DeserializeObject<JObject>(file);
                // All nine keys must be present, including the notification token and all four
                // service URLs.
                StoreScp = new StoreScpConfig
                {
                    IPaddress = json["ip"].ToString(),
                    Port = Convert.ToInt32(json["port"]),
                    AeTitle = json["ae"].ToString(),
                    SmartReferAPIUrl = json["referapi"].ToString(),
                    MyAPIToken = json["token"].ToString(),
                    MyAPIUrl = json["myserverapi"].ToString(),
                    LineNotifyToken = json["linenotifytoken"].ToString(),
                    CenterAPIUrl = json["centerapi"].ToString(),
                    LineNotifyAPIUrl = json["linenotifyapi"].ToString()
                };
            }
        }
    }

    public class PacsServerConfig
    {
        public string IPaddress { get; set; }
        public int Port { get; set; }
        public string AeTitle { get; set; }
    }

    /// <summary>
    /// Settings for this server: the address, port and AE title of its own DICOM listener, plus the
    /// tokens and URLs of the other services.
    /// </summary>
    public class StoreScpConfig
    {
        public string IPaddress { get; set; }
        public int Port { get; set; }
        public string AeTitle { get; set; }
        public string SmartReferAPIUrl { get; set; }
        public string MyAPIToken { get; set; }
        public string MyAPIUrl { get; set; }
        public string LineNotifyToken { get; set; }
        public string CenterAPIUrl { get; set; }
        public string LineNotifyAPIUrl { get; set; }
    }
}
