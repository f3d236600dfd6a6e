/*
 * The tenant cabinet's data service: find the tenants tied to a signed-in user, page and filter
 * one tenant's contracts and notifications, and fetch a single contract or a contract's
 * operations.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Modules.Mss.Models;
using Allabex.Orchard.Modules.Mss.ViewModels;

namespace Allabex.Orchard.Modules.Mss.Services
{
    public interface IMssService
    {
        /// <summary>
        /// Арендаторы пользователя: по СНИЛС и по каждому ОГРН его профиля ЕСИА
        /// </summary>
        Task<IList<Arendator>> GetArendatorsAsync(ClaimsPrincipal user);
        /// <summary>
        /// uniqueColumns names Contract properties whose distinct values come back as filter
        /// choices.
        /// </summary>
        Task<ContractsBunch> GetContractsBunchAsync(Arendator arendator, int skip, int take, ContractListOptions options, string[] uniqueColumns);
        Task<Contract> GetContractAsync(Arendator arendator, long id);
        Task<IList<ContractOperation>> GetContractOperationsAsync(long id);
        Task<NotificationsBunch> GetNotificationsBunchAsync(Arendator arendator, int skip, int take, NotificationListOptions options);
    }
}
