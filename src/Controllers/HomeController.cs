/*
 * Administrator-only pages for running the server. They list users and reset passwords in the
 * SQLite store, show pending refer jobs, and report summed disk space. Config and ThisServer load
 * a JSON file, if it exists, into ViewData for their view. SaveConfig and SaveThisConfig overwrite
 * the same two files from form fields and redirect back, so each read/write pair shares one file
 * name. A missing file leaves ViewData empty rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SmartReferPACS.Models;
using SmartReferPACS.Services;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
namespace SmartReferPACS.Controllers
{
    /// <summary>
    /// The role comes from the claim AccountController grants only to the local admin login.
    /// </summary>
    [Authorize(Roles = "Administrator")]
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        private IHostingEnvironment hostingEnv;


        /// <summary>
        /// Relative file names resolve against the process's current directory.
        /// </summary>
        public string FILE_CONFIG = "config.cnf";
        public string FILE_CONFIG_THIS_SERVER = "this_config.cnf";
        public HomeController(ILogger<HomeController> logger, IHostingEnvironment env)
        {
            _logger = logger;
            hostingEnv = env;
        }

        public IActionResult Users()
        {
            using var db = new SQLiteDbContext();

            var data = db.Users;
            // ToList runs the query now, because the context is disposed when the method returns,
            // before the view renders.
            ViewData["data"] = data.ToList();
            return View();
        }
        public IActionResult Index()
        {
            // Totals cover every drive on the machine; for example, a 500 GB and a 1000 GB drive
            // report 1500 GB total.
            var drives = DriveInfo.GetDrives();
            long freesize = 0;
            long totalSize = 0;

            foreach (var drive in drives)
            {
                Console.WriteLine(drive.Name);
                // Drives that aren't ready, such as an empty removable drive, are skipped because
                // their sizes can't be read.
                if (drive.IsReady == true)
                {
                    Console.WriteLine(drive.TotalSize);
                }
                if (drive.IsReady == true)
                {
                    totalSize = totalSize + drive.TotalSize;
                    // AvailableFreeSpace counts only the space usable by the current account,
                    // which can be less than the drive's total free space.
                    freesize = freesize + drive.AvailableFreeSpace;
                }
            }
            // The view reads both sums, in bytes, by the keys total and free.
            var disk = new Dictionary<string, long>()
            { { "total", totalSize }, { "free", freesize } };
            ViewData["disk"] = disk;
            return View();
        }

        public IActionResult Privacy()
        {
            return View();
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

        public IActionResult Config()
        {

            var filename = FILE_CONFIG;
            if (System.IO.File.Exists(filename))
            {
                string text = System.IO.File.ReadAllText(filename);

                // The file must hold a JSON object; malformed text throws here.
                JObject ret = JsonConvert.DeserializeObject<JObject>(text);
                ViewData["data"] = ret;
            }
            return View();
        }

        public IActionResult API()
        {
            return View();
        }
        public IActionResult Uploads()
        {
            return View();
        }

        public IActionResult ThisServer()
        {
            var filename = FILE_CONFIG_THIS_SERVER;
            if (System.IO.File.Exists(filename))
            {
                string text = System.IO.File.ReadAllText(filename);

                JObject ret = JsonConvert.DeserializeObject<JObject>(text);
                ViewData["data"] = ret;
            }

            return View();
        }
        /// <summary>
        /// Values are stored as the strings received, null included, and the whole file is
        /// replaced.
        /// </summary>
        public IActionResult SaveConfig(string ip, string port, string ae)
        {

            var filename = FILE_CONFIG;
            var json = new JObject();
            json.Add("ip", ip);
            json.Add("port", port);
            json.Add("ae", ae);

            string json2text = JsonConvert.SerializeObject(json);
            System.IO.File.WriteAllText(filename, json2text);
            return RedirectToAction("Config");
        }

        /// <summary>
        /// Writes all nine settings as one JSON object, replacing the file that ThisServer reads.
        /// </summary>
        public IActionResult SaveThisConfig(string ip, string port, string ae, string token, string referapi, string myserverapi, string linenotifytoken, string centerapi, string linenotifyapi)
        {

            var filename = FILE_CONFIG_THIS_SERVER;
            var json = new JObject();
            json.Add("ip", ip);
            json.Add("port", port);
            json.Add("ae", ae);
            json.Add("token", token);
            json.Add("referapi", referapi);
            json.Add("myserverapi", myserverapi);
            json.Add("linenotifytoken", linenotifytoken);
            json.Add("centerapi", centerapi);
            json.Add("linenotifyapi", linenotifyapi);

            string json2text = JsonConvert.SerializeObject(json);
            System.IO.File.WriteAllText(filename, json2text);

            return RedirectToAction("ThisServer");
        }

        public IActionResult Jobs()
        {
            using var db = new SQLiteDbContext();
            // Only jobs not yet marked Send, which TimedHostedService still has to upload.
            var data = from d in db.ReferJob
                       where d.Send == false
                       select d;
            ViewData["data"] = data.ToList();
            return View();
        }

        public IActionResult ResetPass(string username, string newPass)
        {
            // A request without both fields, such as the first page load, just shows the form.
            if (username != null && newPass != null)
            {
                using var db = new SQLiteDbContext();
                // Single throws when no user, or more than one, has this name, so an unknown name
                // fails the request.
                db.Users.Single(u => u.Username == username).Password = newPass;
                db.SaveChanges();
                return RedirectToAction("Users");
            }
            return View();
        }

    }
}
