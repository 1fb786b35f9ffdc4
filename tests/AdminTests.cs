/*
 * Tests the admin web screens through a client that keeps cookies and does not follow redirects.
 * The tests cover sign-in and sign-out, the data each screen shows, config forms whose files
 * MyConfig reads back, and ResetPass changing the password that sign-in checks. Every test shares
 * the one running program from the "program" collection fixture, so the admin account and its
 * password carry over between tests. For that reason, the ResetPass test puts the original
 * password back when it finishes.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using SmartReferPACS.Services;
using Xunit;
using static SmartReferPACS.Tests.ProgramHost;

namespace SmartReferPACS.Tests
{
    [Collection("program")]
    public class AdminTests
    {
        const string Password = "admin-secret";
        /// <summary>
        /// Static and shared by every test in the class, so only the first Admin() call expects the
        /// account-creating redirect back to Login; this relies on tests running one at a time.
        /// </summary>
        static bool _created;
        readonly ProgramHost _host;

        public AdminTests(ProgramHost host) { _host = host; }

        /// <summary>The first sign-in as admin creates the account and returns to Login; the next opens Home.</summary>
        static HttpClient Admin()
        {
            var browser = Browser();
            if (!_created)
            {
                Assert.Equal("/Account/Login", SignIn(browser, "admin", Password));
                _created = true;
            }
            Assert.Equal("/", SignIn(browser, "admin", Password));
            return browser;
        }

        /// <summary>
        /// Gives the redirect target, or null when the answer is not a redirect; .Result blocks
        /// until the call finishes.
        /// </summary>
        static string Post(HttpClient browser, string path, Dictionary<string, string> form) =>
            browser.PostAsync(path, new FormUrlEncodedContent(form)).Result.Headers.Location?.ToString();

        [Fact]
        public void Admin_signs_in_and_out()
        {
            var browser = Admin();
            Assert.Contains("Disk total", browser.GetStringAsync("/Home/Index").Result);
            // A fresh Browser, so the wrong password is tried without the admin's session cookie.
            Assert.Equal("/Account/Login", SignIn(Browser(), "admin", "wrong"));

            Assert.Equal("/Account/Login", browser.GetAsync("/Account/Logout").Result.Headers.Location.ToString());
            var after = browser.GetAsync("/Home/Index").Result;
            Assert.Equal(HttpStatusCode.Redirect, after.StatusCode);
            Assert.Contains("/Account/Login", after.Headers.Location.ToString());
        }

        [Fact]
        public void Admin_screens_show_their_data()
        {
            // Takes ten digits after the "2.25." prefix of a new UID, giving a refer number such
            // as "SR-1234567890" that no earlier run has used.
            var referNo = "SR-" + NewUid().Substring(5, 10);
            // Registers a job with the shared Token, so that /Home/Jobs has this refer number to
            // show.
            ProgramHost.Post(Url + "/api/ReferDicom", Token, new Dictionary<string, string>
            {
                ["SmartReferNo"] = referNo, ["StudyInstanceUID"] = NewUid(), ["NubmerOfStudySeriesInstance"] = "1",
            });
            var browser = Admin();
            // Each pair is a screen path and a piece of text its HTML must contain.
            foreach (var (path, shown) in new[]
            {
                ("/Home/Users", "ResetPass?username=admin"), ("/Home/Config", "value=\"PACS\""), ("/Home/ThisServer", "value=\"http://127.0.0.1:5100\""),
                ("/Home/Jobs", referNo), ("/Home/API", "api/ImportToPACS"), ("/Home/Uploads", "Uploads"), ("/Home/Privacy", "Privacy"),
                ("/Home/Error", "Request ID"), ("/OutsourceController1/Index", "Outsource"),
            })
            {
                Assert.Contains(shown, browser.GetStringAsync(path).Result);
            }
        }

        [Fact]
        public void SaveConfig_and_SaveThisConfig_write_what_MyConfig_reads()
        {
            var browser = Admin();
            // The port is posted as "04242" with a leading zero; the checks below show config.cnf
            // keeps that text while MyConfig parses it to 4242.
            Assert.Equal("/Home/Config", Post(browser, "/Home/SaveConfig", new Dictionary<string, string> { ["ip"] = "127.0.0.1", ["port"] = "04242", ["ae"] = "PACS" }));
            var values = new Dictionary<string, string>
            {
                ["ip"] = "0.0.0.0", ["port"] = "11112", ["ae"] = "SMARTPACS", ["token"] = Token, ["referapi"] = CenterUrl, ["myserverapi"] = Url,
                ["linenotifytoken"] = "line-token-2", ["centerapi"] = CenterUrl, ["linenotifyapi"] = CenterUrl + "/api/notify",
            };
            Assert.Equal("/Home/ThisServer", Post(browser, "/Home/SaveThisConfig", values));

            // MyConfig is built with the program's folder as the current directory, because
            // SaveConfig and SaveThisConfig wrote their files there.
            var config = _host.InProgramDir(() => new MyConfig());
            Assert.Contains("\"04242\"", File.ReadAllText(Path.Combine(_host.ProgramDir, "config.cnf")));
            Assert.Equal(4242, config.PacsServer.Port);
            Assert.Equal("0.0.0.0", config.StoreScp.IPaddress);
            Assert.Equal("line-token-2", config.StoreScp.LineNotifyToken);
            Assert.Equal(CenterUrl, config.StoreScp.CenterAPIUrl);
            Assert.Equal(CenterUrl + "/api/notify", config.StoreScp.LineNotifyAPIUrl);
        }

        [Fact]
        public void ResetPass_changes_the_password_that_sign_in_checks()
        {
            var browser = Admin();
            Assert.Contains("name=\"newPass\"", browser.GetStringAsync("/Home/ResetPass?username=admin").Result);

            // The answer is not checked; the two sign-ins below prove the change.
            Post(browser, "/Home/ResetPass", new Dictionary<string, string> { ["username"] = "admin", ["newPass"] = "changed" });

            Assert.Equal("/Account/Login", SignIn(Browser(), "admin", Password));
            Assert.Equal("/", SignIn(Browser(), "admin", "changed"));
            // Puts Password back, so later Admin() calls in any test still sign in.
            Post(browser, "/Home/ResetPass", new Dictionary<string, string> { ["username"] = "admin", ["newPass"] = Password });
        }
    }
}
