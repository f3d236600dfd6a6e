/*
 * Lists one page of notifications, ten per page, for the signed-in user's first arendator. It
 * loads the arendators through IMssService, fetches a notification slice with a skip derived from
 * the requested page, then builds an Orchard Core pager shape from the total and passes everything
 * to the view.
 */
using Allabex.Orchard.Modules.Mss.Services;
using Allabex.Orchard.Modules.Mss.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using OrchardCore.DisplayManagement;
using OrchardCore.Navigation;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class NotificationsController : BaseMssController
    {
        private readonly IMssService mssService;
        /// <summary>
        /// Held as dynamic so shape factory methods such as Pager can be called by name.
        /// </summary>
        private readonly dynamic New;

        public NotificationsController(IMssService mssService,
            IShapeFactory shapeFactory)
        {
            this.mssService = mssService;
            New = shapeFactory;
        }

        [Authorize]
        public async Task<ActionResult> Index(NotificationListOptions options, PagerParameters pagerParameters)
        {
            var pager = new Pager(pagerParameters, 10);
            var arendators = await mssService.GetArendatorsAsync(User);
            if (arendators.Count == 0)
                return ErrorAction("Арендатор не найден");

            // Page 3 gives skip 20 and take 10, and a missing page counts as page 1. These tens
            // must match the pager size above.
            var notificationBunch = await mssService.GetNotificationsBunchAsync(
                arendators[0], 10 * ((pagerParameters.Page ?? 1) - 1), 10, options);

            var routeData = new RouteData();
            // Puts the title search into the pager links so that paging keeps the filter.
            routeData.Values.Add("Options.Search", options.Title);

            var pagerShape = (await New.Pager(pager))
                .TotalItemCount(notificationBunch.Total)
                .TagName("ul")
                .ItemTagName("li")
                .Classes("pagination")
                .ItemClasses(new List<string> { "pager-item" })
                .RouteData(routeData);

            var model = new NotificationListViewModel
            {
                Notifications = notificationBunch.Notifications,
                Options = options,
                Pager = pagerShape,
            };

            return View(model);
        }
    }
}
