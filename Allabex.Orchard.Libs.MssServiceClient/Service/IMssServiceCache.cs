using System.Collections.Generic;
using System.Threading.Tasks;
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Libs.MssServiceClient.Service
{
    /// <summary>
    /// Кеш данных МСС по типу ключа ("snils", "ogrn") и ключу; null - данных в кеше нет
    /// </summary>
    public interface IMssServiceCache
    {
        Task<IList<Contract>> GetContractsAsync(string keyType, string key);
        Task SetContractsAsync(string keyType, string key, IList<Contract> contracts);
        Task<IList<Notification>> GetNotificationsAsync(string keyType, string key);
        Task SetNotificationsAsync(string keyType, string key, IList<Notification> notifications);
    }
}
