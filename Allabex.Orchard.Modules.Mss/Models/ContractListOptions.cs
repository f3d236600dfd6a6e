using Microsoft.AspNetCore.Mvc;

namespace Allabex.Orchard.Modules.Mss.Models
{
    /// <summary>
    /// Фильтры списка договоров
    /// </summary>
    public class ContractListOptions
    {
        /// <summary>
        /// Поиск по номеру; приходит как Options.Search (поле поиска и ссылки пейджера)
        /// </summary>
        [ModelBinder(Name = "Search")]
        public string Number { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
    }
}
