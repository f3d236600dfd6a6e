/*
 * Shows the error view with the exception, if any, that ASP.NET Core's exception handling recorded
 * for the failed request.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using System;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class ErrorController : Controller
    {
        public IActionResult Index()
        {
            // The feature is absent on direct requests, so Error becomes null.
            IExceptionHandlerFeature ex = HttpContext.Features.Get<IExceptionHandlerFeature>();
            ViewBag.Exception = ex?.Error;

            return View();
        }
    }
}
