/*
 * Renders this controller's Index view with no data.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace SmartReferPACS.Controllers
{
    public class OutsourceController1 : Controller
    {
        public IActionResult Index()
        {
            return View();
        }
    }
}
