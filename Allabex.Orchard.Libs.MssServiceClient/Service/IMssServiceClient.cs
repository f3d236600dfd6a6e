/*
 * The operations offered by the MSS client. Tenant, contract and notification lookups each come in
 * a SNILS form and an OGRN form, both taking the key as a string, while operations are looked up
 * by a long contract id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Libs.MssServiceClient.Service
{
    /// <summary>
    /// Клиент для сервиса МСС
    /// </summary>
    public interface IMssServiceClient
    {
        Task<IList<Contract>> GetContractsBySnils(string snils);
        Task<IList<Contract>> GetContractsByOgrn(string ogrn);
        Task<Arendator> GetArendatorInfoBySnils(string snils);
        Task<Arendator> GetArendatorInfoByOgrn(string ogrn);
        Task<IList<Notification>> GetNotificationsBySnils(string snils);
        Task<IList<Notification>> GetNotificationsByOgrn(string ogrn);
        Task<IList<ContractOperation>> GetContractOperations(long contractId);
        /// <summary>
        /// The result is a success flag only; no updated data is returned.
        /// </summary>
        Task<bool> UpdateArendatorAdditionalInfoByOgrn(string ogrn, ArendatorAdditionalInfo arendatorInfo);
        Task<bool> UpdateArendatorAdditionalInfoBySnils(string snils, ArendatorAdditionalInfo arendatorInfo);
    }
}
