/*
 * Signs users in with a cookie. The name admin is checked against the local SQLite Users table and
 * gets the Administrator role. Every other name is posted to the SmartRefer API's login endpoint
 * and gets the User role plus claims taken from its reply. A successful check signs a claims
 * identity in under the Cookies scheme and redirects to that role's area; any failed check
 * redirects back to Login.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using SmartReferPACS.Services;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using RestSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SmartReferPACS.Models;
namespace SmartReferPACS.Controllers
{
    public class AccountController : Controller
    {
        private readonly ILogger<AccountController> _logger;
        public AccountController(ILogger<AccountController> logger)
        {
            _logger = logger;
        }
        public IActionResult Index()
        {
            return View();
        }

        public IActionResult Login()
        {
            return View();
        }

        public async System.Threading.Tasks.Task<IActionResult> CheckLoginAsync(string username, string password)
        {
            // Only the exact, case-sensitive name admin takes the local path; every other name,
            // null included, goes to the remote API.
            if (username == "admin")
            {
                using var db = new SQLiteDbContext();
                // Matches username and password exactly; the query runs only when ToList executes
                // it below.
                var qr = from u in db.Users
                         where u.Username == username && u.Password == password
                         select u;
                if (qr.ToList().Count > 0)
                {
                    // This Administrator role claim is what HomeController's Authorize attribute
                    // requires.
                    var claimsIdentity = new ClaimsIdentity(new[] { new Claim(ClaimsIdentity.DefaultNameClaimType, username), new Claim(ClaimsIdentity.DefaultRoleClaimType, "Administrator") }, "Cookies");
                    var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
                    await HttpContext.SignInAsync("Cookies", claimsPrincipal);
                    return RedirectToAction("Index", "Home");
                }
                else
                {
                    // When the table has no admin row yet, this failed attempt stores one with the
                    // password just given, so the next login with that password succeeds.
                    if (!db.Users.Any(u => u.Username == "admin"))
                    {
                        db.Users.Add(new User
                        {
                            Username = "admin",
                            Password = password
                        });
                        db.SaveChanges();
                    }
                    return RedirectToAction("Login");
                }
            }
            else
            {

                MyConfig config = new MyConfig();
                var url = config.StoreScp.SmartReferAPIUrl + "/login";
                var client = new RestClient(url);
                // A value of -1 sets no client timeout, so a stalled API keeps this request
                // waiting.
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("username", username);
                request.AddParameter("password", password);
                IRestResponse response = client.Execute(request);
                JObject ret = JsonConvert.DeserializeObject<JObject>(response.Content);
                // Convert.ToBoolean turns a null reply or a missing ok into false, so an
                // unparsable reply and a rejected login both end at the Login redirect.
                if (Convert.ToBoolean(ret?["ok"]))
                {
                    _logger.LogInformation("fullname:" + ret["payload"]["info"][0]["fullname"].ToString());
                }
                else
                {
                    return RedirectToAction("Login");
                }


                if (Convert.ToBoolean(ret["ok"]))
                {
                    // The claims read fullname and hcode from the first entry of payload.info and
                    // the gateway token from payload, so a reply missing any of them throws
                    // instead of signing in.
                    var claimsIdentity = new ClaimsIdentity(new[] { new Claim(ClaimsIdentity.DefaultNameClaimType, username),new Claim("FullName",ret["payload"]["info"][0]["fullname"].ToString()),new Claim("hcode",ret["payload"]["info"][0]["hcode"].ToString()),new Claim("token",ret["payload"]["gateway_token"].ToString()) ,new Claim(ClaimsIdentity.DefaultRoleClaimType, "User") }, "Cookies");
                    var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
                    await HttpContext.SignInAsync("Cookies", claimsPrincipal);
                    // Remote users land on the User controller, since Home admits only
                    // Administrator.
                    return RedirectToAction("Index", "User");
                }
                else
                {
                    return RedirectToAction("Login");
                }
            }
        }

        public async System.Threading.Tasks.Task<IActionResult> LogoutAsync()
        {
            // Removes the Cookies-scheme cookie that CheckLoginAsync set.
            await HttpContext.SignOutAsync("Cookies");
            return RedirectToAction("Login");
        }

        public IActionResult AccessDenied()
        {
            return RedirectToAction("Login");
        }
    }
}
