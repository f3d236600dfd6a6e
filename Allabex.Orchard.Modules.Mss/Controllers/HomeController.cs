/*
 * Sends requests for the module root or Home path on to the profile page.
 */
using Microsoft.AspNetCore.Mvc;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class HomeController : Controller
    {
        [Route("/mss")]
        [Route("/mss/Home")]
        public ActionResult Index()
        {
            return RedirectToAction("Index", "Profile");
        }
    }
}
