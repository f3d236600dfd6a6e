using Microsoft.AspNetCore.Mvc;

namespace Allabex.Orchard.Modules.Mss.ViewModels
{
    /// <summary>
    /// Фильтр списка уведомлений
    /// </summary>
    public class NotificationListOptions
    {
        /// <summary>
        /// Поиск по теме; приходит как Options.Search (поле поиска и ссылки пейджера)
        /// </summary>
        [ModelBinder(Name = "Search")]
        public string Title { get; set; }
    }
}
