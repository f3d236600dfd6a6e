/*
 * Implements IMssService over IMssServiceClient. Every call fetches the tenant's full contract or
 * notification list from the client, then filters, counts and pages it in memory. A tenant is
 * looked up by SNILS when its type is IP and by OGRN otherwise. The user's tenants come from the
 * ESIA profile stored in the Orchard user's Properties, so only users carrying that profile get
 * any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Allabex.Orchard.Modules.Mss.Models;
using Allabex.Orchard.Modules.Mss.ViewModels;
using Microsoft.AspNetCore.Identity;
using OrchardCore.Users;
using OrchardCore.Users.Models;

namespace Allabex.Orchard.Modules.Mss.Services
{
    public class MssService : IMssService
    {
        private readonly IMssServiceClient mssServiceClient;
        private readonly UserManager<IUser> userManager;

        public MssService(IMssServiceClient mssServiceClient, UserManager<IUser> userManager)
        {
            this.mssServiceClient = mssServiceClient;
            this.userManager = userManager;
        }

        public async Task<IList<Arendator>> GetArendatorsAsync(ClaimsPrincipal user)
        {
            var arendators = new List<Arendator>();
            // Профиль ЕСИА сохраняется у пользователя при входе (Allabex.Orchard.Esia)
            if (await userManager.GetUserAsync(user) is not User trueUser
                || !trueUser.Properties.TryGetValue(nameof(EsiaUserProfile), out var profileToken)) {
                // An unknown user, or one without a stored profile, gets an empty list, which
                // ProfileController turns into its error page.
                return arendators;
            }
            var profile = profileToken.ToObject<EsiaUserProfile>();
            // The SNILS lookup is always made and added first; null results are dropped at the
            // end, so a found SNILS tenant stays at index 0.
            arendators.Add(await mssServiceClient.GetArendatorInfoBySnils(profile.SNILS));
            // OGRNS is a comma list: " 123, ,456" gives lookups for "123" and "456", because blank
            // entries are dropped and spaces trimmed; a null OGRNS gives none.
            foreach (var ogrn in (profile.OGRNS ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                arendators.Add(await mssServiceClient.GetArendatorInfoByOgrn(ogrn));
            }
            return arendators.Where(x => x != null).ToList();
        }

        public async Task<ContractsBunch> GetContractsBunchAsync(Arendator arendator, int skip, int take, ContractListOptions options, string[] uniqueColumns)
        {
            var contracts = await getContractsAsync(arendator);
            // An empty filter field matches everything; Number matches by case-insensitive
            // substring, Type and Status by exact equality. Total counts before paging, e.g. 25
            // matches with skip 20 and take 10 give 5 contracts and Total 25.
            var filtered = contracts
                .Where(x => string.IsNullOrEmpty(options.Number) || (x.Number ?? "").Contains(options.Number, StringComparison.OrdinalIgnoreCase))
                .Where(x => string.IsNullOrEmpty(options.Type) || x.Type == options.Type)
                .Where(x => string.IsNullOrEmpty(options.Status) || x.Status == options.Status)
                .ToList();
            // Each uniqueColumns name is read by reflection as a Contract property; blank values
            // are dropped and the rest sorted. A name that is not a property makes the call throw,
            // and so does a repeated name in ToDictionary.
            return new ContractsBunch
            {
                Contracts = filtered.Skip(skip).Take(take).ToList(),
                Total = filtered.Count,
                // Значения колонок берутся из всех договоров арендатора, чтобы фильтр можно было сменить
                UniqueColumns = uniqueColumns.ToDictionary(column => column, column => (IList<string>)contracts
                    .Select(x => typeof(Contract).GetProperty(column).GetValue(x)?.ToString())
                    .Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x).ToList())
            };
        }

        public async Task<Contract> GetContractAsync(Arendator arendator, long id)
        {
            // Reloads the tenant's whole list and picks by Id, so an id outside this tenant's
            // contracts gives null.
            return (await getContractsAsync(arendator)).FirstOrDefault(x => x.Id == id);
        }

        public Task<IList<ContractOperation>> GetContractOperationsAsync(long id)
        {
            return mssServiceClient.GetContractOperations(id);
        }

        public async Task<NotificationsBunch> GetNotificationsBunchAsync(Arendator arendator, int skip, int take, NotificationListOptions options)
        {
            // Title is matched as a case-insensitive substring of Theme; paging and Total work as
            // for contracts.
            var notifications = arendator.Type == ArendatorType.IP
                ? await mssServiceClient.GetNotificationsBySnils(arendator.Snils)
                : await mssServiceClient.GetNotificationsByOgrn(arendator.Ogrn);
            var filtered = notifications
                .Where(x => string.IsNullOrEmpty(options.Title) || (x.Theme ?? "").Contains(options.Title, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return new NotificationsBunch
            {
                Notifications = filtered.Skip(skip).Take(take).ToList(),
                Total = filtered.Count
            };
        }

        private Task<IList<Contract>> getContractsAsync(Arendator arendator)
        {
            return arendator.Type == ArendatorType.IP
                ? mssServiceClient.GetContractsBySnils(arendator.Snils)
                : mssServiceClient.GetContractsByOgrn(arendator.Ogrn);
        }
    }
}
