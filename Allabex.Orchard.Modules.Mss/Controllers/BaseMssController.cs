/*
 * Gives module controllers a shared error page: ErrorAction puts the message in ViewBag.Message
 * and renders the fixed Error view path.
 */
using Microsoft.AspNetCore.Mvc;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public abstract class BaseMssController : Controller
    {
        /// <summary>
        /// Страница ошибки с сообщением
        /// </summary>
        protected ActionResult ErrorAction(string message)
        {
            ViewBag.Message = message;
            return View("~/Views/Error/Index.cshtml");
        }
    }
}
