/*
 * Shows the signed-in user's tenant profile, or the shared error page when IMssService finds no
 * tenant for them.
 */
using System.Threading.Tasks;
using Allabex.Orchard.Modules.Mss.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class ProfileController : BaseMssController
    {
        private readonly IMssService mssService;

        public ProfileController(IMssService mssService)
        {
            this.mssService = mssService;
        }

        [Authorize]
        public async Task<ActionResult> Index()
        {
            var arendators = await mssService.GetArendatorsAsync(User);
            if (arendators.Count == 0) {
                return ErrorAction("Арендатор не найден");
            }
            // MssService puts the SNILS tenant first, so it is shown when found, else the first
            // tenant found by OGRN.
            return View(arendators[0]);
        }
    }
}
