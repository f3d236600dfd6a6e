using System.Collections.Generic;
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Modules.Mss.Models
{
    /// <summary>
    /// Страница договоров, их число после фильтров и значения колонок для фильтров
    /// </summary>
    public class ContractsBunch
    {
        public IList<Contract> Contracts { get; set; }
        public int Total { get; set; }
        public IDictionary<string, IList<string>> UniqueColumns { get; set; }
    }

    /// <summary>
    /// Страница уведомлений и их число после фильтра
    /// </summary>
    public class NotificationsBunch
    {
        public IList<Notification> Notifications { get; set; }
        public int Total { get; set; }
    }
}
