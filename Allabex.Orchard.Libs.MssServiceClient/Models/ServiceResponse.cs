using System.Collections.Generic;

namespace Allabex.Orchard.Libs.MssServiceClient.Models
{
    /// <summary>
    /// Класс для описания объекта ответа
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ServiceResponse<T>
        where T : ServiceResponseRow
    {
        /// <summary>
        /// Признак ошибки 
        /// </summary>
        public bool Error { get; set; }

        /// <summary>
        /// Срезы (строки) ответа 
        /// </summary>
        public List<T> Rows { get; set; }

        /// <summary>
        /// Holds the raw xmldata attribute of the protocol row; null when the response has none or
        /// the HTTP call failed.
        /// </summary>
        public string Protocol { get; internal set; }
    }
}
