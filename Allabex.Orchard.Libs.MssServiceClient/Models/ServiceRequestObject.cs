using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Allabex.Orchard.Libs.MssServiceClient.Models
{
    /// <summary>
    /// Класс для описания объекта запроса
    /// </summary>
    public class ServiceRequestObject
    {
        /// <summary>
        /// Имя объекта
        /// </summary>
        public string ObjectName { get; set; }
        /// <summary>
        /// Guid объекта
        /// </summary>
        public Guid Guid { get; set; }
        /// <summary>
        /// Параметры объекта
        /// Имя - Значение
        /// </summary>
        public Dictionary<string, string> Values { get; set; }

        /// <summary>
        /// Ключ для памяти
        /// </summary>
        /// <returns></returns>
        public string GetCacheKey()
        {
            // The Guid is left out of the key, so identical queries share one entry; the key
            // depends on the order in which Values were added.
            return $"MSSServiceRequestObject-{ObjectName}-" + JsonSerializer.Serialize(Values);
        }
    }
}
