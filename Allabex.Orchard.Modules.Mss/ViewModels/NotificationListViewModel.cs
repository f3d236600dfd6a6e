/*
 * Model of the notifications list page: one page of notifications, the active filter and a dynamic
 * pager shape.
 */
using System.Collections.Generic;
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Modules.Mss.ViewModels
{
    public class NotificationListViewModel
    {
        public IList<Notification> Notifications { get; set; }
        public NotificationListOptions Options { get; set; }
        public dynamic Pager { get; set; }
    }
}
