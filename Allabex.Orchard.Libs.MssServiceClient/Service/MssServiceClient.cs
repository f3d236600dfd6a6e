/*
 * Turns lookups by snils, ogrn or contract id into MSS request objects, sends them through
 * IMssServiceHttpClient and maps the returned rows onto domain models. Contract and notification
 * lookups first ask IMssServiceCache, and they write back only results whose response carries no
 * error flag; tenant info and contract operations skip that cache. Every request object uses the
 * same object name, with a "type" value choosing the kind of data and "InternalEOD" set to "true".
 * Row fields are copied one to one, except dates, which go through parseDate, and the tenant type
 * and agreement flag, which are derived from strings. Updates of extra tenant data go through the
 * dictionary-based fetch instead.
 */
using System;
using System.Globalization;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient.Models;
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Allabex.Orchard.Libs.MssServiceClient.Service
{
    /// <summary>
    /// Клиент для сервиса МСС
    /// </summary>
    public class MssServiceClient : IMssServiceClient
    {
        /// <summary>
        /// Read once in the constructor, and only Url and LicenseKey are checked, by
        /// DoValidateConfig.
        /// </summary>
        private readonly MssServiceConfig mssServiceConfig;
        private readonly IMssServiceHttpClient mssServiceHttpClient;
        private readonly IMssServiceCache mssServiceCache;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="options"></param>
        /// <param name="mssServiceHttpClient"></param>
        /// <param name="mssServiceCache"></param>
        public MssServiceClient(IOptions<MssServiceConfig> options, IMssServiceHttpClient mssServiceHttpClient, IMssServiceCache mssServiceCache)
        {
            mssServiceConfig = options.Value;
            this.mssServiceHttpClient = mssServiceHttpClient;

            // Validation runs before the cache is stored, so a blank Url or LicenseKey throws
            // OptionsValidationException and no client is built.
            DoValidateConfig();

            this.mssServiceCache = mssServiceCache;
        }

        #region Contracts

        /// <summary>
        /// Получение информации о договорах арендатора по СНИЛС
        /// </summary>
        /// <param name="snils">СНИЛС</param>
        /// <returns></returns>
        public async Task<IList<Contract>> GetContractsBySnils(string snils)
        {
            // A null from the cache is taken as a miss; any non-null list, even an empty one, is
            // returned as is without calling the service.
            IList<Contract> contracts = await mssServiceCache.GetContractsAsync("snils", snils);
            if (contracts != null)
            {
                return contracts;
            }

            // A new Guid goes into each request but not into its memory-cache key, so repeated
            // lookups for the same snils can still be answered by the HTTP client's memory cache.
            var reqObject = new ServiceRequestObject
            {
                Guid = Guid.NewGuid(),
                ObjectName = "выписка",
                Values = new() {
                    { "type", "TPAL" },
                    { "InternalEOD", "true" },
                    { "snils", snils }
                }
            };

            var response = await mssServiceHttpClient.FetchDataAsync<ContractServiceResponseRow>(reqObject);
            // An error response with no rows still yields an empty list, but only a normal result
            // is cached here.
            contracts = getContractsFromResponse(response);
            if (!response.Error)
            {
                // The snils is used as given, both as the cache key and in the request; unlike
                // GetArendatorInfoBySnils, dashes and spaces are not stripped here.
                await mssServiceCache.SetContractsAsync("snils", snils, contracts);
            }

            return contracts;
        }

        /// <summary>
        /// Получение информации о договорах арендатора по ОГРН
        /// </summary>
        /// <param name="ogrn">ОГРН</param>
        /// <returns></returns>
        public async Task<IList<Contract>> GetContractsByOgrn(string ogrn)
        {
            // Same flow as GetContractsBySnils, with "ogrn" as both the cache category and the
            // request value name.
            IList<Contract> contracts = await mssServiceCache.GetContractsAsync("ogrn", ogrn);
            if (contracts != null)
            {
                return contracts;
            }

            var reqObject = new ServiceRequestObject
            {
                Guid = Guid.NewGuid(),
                ObjectName = "выписка",
                Values = new()
                {
                    { "type", "TPAL" },
                    { "InternalEOD", "true" },
                    { "ogrn", ogrn }
                }
            };

            var response = await mssServiceHttpClient.FetchDataAsync<ContractServiceResponseRow>(reqObject);
            contracts = getContractsFromResponse(response);
            // An error response is still mapped and returned but not cached, so the next call asks
            // the service again.
            if (!response.Error)
            {
                await mssServiceCache.SetContractsAsync("ogrn", ogrn, contracts);
            }

            return contracts;
        }

        /// <summary>
        /// Получение информации об арендаторе по СНИЛС
        /// </summary>
        /// <param name="snils">СНИЛС</param>
        /// <returns></returns>
        public async Task<Arendator> GetArendatorInfoBySnils(string snils)
        {
            Arendator arendator = null;
            // Null, empty or blank input returns null before any request is made.
            if (string.IsNullOrWhiteSpace(snils))
            {
                return arendator;
            }

            // Dashes and spaces are removed from the snils before sending, so an input of
            // "111-222-333 44" is sent as "11122233344".
            var reqObject = new ServiceRequestObject
            {
                Guid = Guid.NewGuid(),
                ObjectName = "выписка",
                Values = new()
                {
                    { "type", "TINFO" },
                    { "InternalEOD", "true" },
                    { "snils", snils.Replace("-", "").Replace(" ", "") }
                }
            };

            // The tenant lookup does not use IMssServiceCache, so each call reaches the HTTP
            // client, which may still answer from its memory cache.
            var response = await mssServiceHttpClient.FetchDataAsync<ArendatorServiceResponseRow>(reqObject);

            arendator = getArendatorFromResponse(response);

            return arendator;
        }

        /// <summary>
        /// Получение информации об арендаторе по ОГРН
        /// </summary>
        /// <param name="ogrn">ОГРН</param>
        /// <returns></returns>
        public async Task<Arendator> GetArendatorInfoByOgrn(string ogrn)
        {
            Arendator arendator = null;
            // Unlike the snils variant, the ogrn is sent unchanged.
            if (string.IsNullOrWhiteSpace(ogrn))
            {
                return arendator;
            }

            var reqObject = new ServiceRequestObject
            {
                Guid = Guid.NewGuid(),
                ObjectName = "выписка",
                Values = new()
                {
                    { "type", "TINFO" },
                    { "InternalEOD", "true" },
                    { "ogrn", ogrn }
                }
            };

            var response = await mssServiceHttpClient.FetchDataAsync<ArendatorServiceResponseRow>(reqObject);

            // Null here covers an error response as well as an empty result.
            arendator = getArendatorFromResponse(response);

            return arendator;
        }

        #endregion

        #region Notifications

        /// <summary>
        /// Получение уведомлений арендатора
        /// </summary>
        /// <param name="snils">СНИЛС арендатора</param>
        /// <returns></returns>
        public async Task<IList<Notification>> GetNotificationsBySnils(string snils)
        {
            // Follows the contract flow: a cache hit returns early, and a fresh result is cached
            // only when the response carries no error flag.
            IList<Notification> notifications = await mssServiceCache.GetNotificationsAsync("snils", snils);
            if (notifications != null)
            {
                return notifications;
            }

            var reqObject = new ServiceRequestObject
            {
                Guid = Guid.NewGuid(),
                ObjectName = "выписка",
                Values = new() {
                    { "type", "MAI2L" },
                    { "InternalEOD", "true" },
                    { "snils", snils }
                }
            };

            var response = await mssServiceHttpClient.FetchDataAsync<NotificationServiceResponseRow>(reqObject);
            notifications = getNotificationsFromResponse(response);
            if (!response.Error)
            {
                await mssServiceCache.SetNotificationsAsync("snils", snils, notifications);
            }

            return notifications;
        }

        /// <summary>
        /// Получение уведомлений арендатора
        /// </summary>
        /// <param name="ogrn">ОГРН арендатора</param>
        /// <returns></returns>
        public async Task<IList<Notification>> GetNotificationsByOgrn(string ogrn)
        {
            // Same as GetNotificationsBySnils, keyed and requested by "ogrn".
            IList<Notification> notifications = await mssServiceCache.GetNotificationsAsync("ogrn", ogrn);
            if (notifications != null)
            {
                return notifications;
            }

            var reqObject = new ServiceRequestObject
            {
                Guid = Guid.NewGuid(),
                ObjectName = "выписка",
                Values = new() {
                    { "type", "MAI2L" },
                    { "InternalEOD", "true" },
                    { "ogrn", ogrn }
                }
            };

            var response = await mssServiceHttpClient.FetchDataAsync<NotificationServiceResponseRow>(reqObject);
            notifications = getNotificationsFromResponse(response);
            if (!response.Error)
            {
                await mssServiceCache.SetNotificationsAsync("ogrn", ogrn, notifications);
            }

            return notifications;
        }

        #endregion

        /// <summary>
        /// Получение операций пофинансовой истории по договору
        /// </summary>
        /// <param name="contractId">ID договора аренды</param>
        /// <returns></returns>
        public async Task<IList<ContractOperation>> GetContractOperations(long contractId)
        {
            // No IMssServiceCache step here; the contract id is sent as a string under "pcLink",
            // for example 42 becomes "42".
            var reqObject = new ServiceRequestObject
            {
                Guid = Guid.NewGuid(),
                ObjectName = "выписка",
                Values = new()
                {
                    { "type", "OPERL" },
                    { "InternalEOD", "true" },
                    { "pcLink", contractId.ToString() }
                }
            };

            var response = await mssServiceHttpClient.FetchDataAsync<ContractOperationServiceResponseRow>(reqObject);
            // Rows keep the order the service returned them in, unlike contracts, which are
            // sorted.
            return getContractOperationsFromResponse(response);
        }

        private IList<Notification> getNotificationsFromResponse(ServiceResponse<NotificationServiceResponseRow> mssResponse)
        {
            List<Notification> notifications = new();
            // An error response has null Rows and yields an empty list, so callers cannot tell
            // failure from no notifications; it is not cached.
            if (mssResponse.Rows != null)
            {
                foreach (var row in mssResponse.Rows)
                {
                    // Only link, sent_at, theme and text are copied; a sent_at that is not an
                    // eight-digit yyyyMMdd value leaves Sended null.
                    Notification notification = new()
                    {
                        Id = row.link,
                        Sended = parseDate(row.sent_at),
                        Theme = row.theme,
                        Text = row.text
                    };
                    notifications.Add(notification);
                }
            }

            return notifications;
        }

        private Arendator getArendatorFromResponse(ServiceResponse<ArendatorServiceResponseRow> mssResponse)
        {
            // Each guard returns null: no response, an error flag, or no rows. An HTTP failure
            // leaves Rows null but also leaves Error set, so the Error check must run before
            // Rows.Count is read.
            if (mssResponse == null)
            {
                return null;
            }

            if (mssResponse.Error)
            {
                return null;
            }

            if (mssResponse.Rows.Count == 0)
            {
                return null;
            }

            // Only the first row is used; any further rows are ignored.
            var row = mssResponse.Rows.First();

            // corr_type must equal "ИП" exactly to give ArendatorType.IP; any other value, null
            // included, gives UR. has_active_agreement is true only for the string "1". Recipient
            // reuses sname. The document line joins type, series and number with single spaces,
            // null parts becoming empty: "A", "12", "345" give "A 12 345", and three nulls give
            // two spaces.
            return new Arendator
            {
                Id = row.link,
                Type = row.corr_type == "ИП" ? ArendatorType.IP : ArendatorType.UR,
                Snils = row.snils,
                Ogrn = row.ogrn,
                Inn = row.inn,
                Kpp = row.kpp,
                ShortName = row.sname,
                FullName = row.name,
                LegalAddress = row.corr_address,
                RealAddress = row.postal_address,
                Phone = row.corr_phone,
                Email = row.corr_email,
                BankDetails = new BankDetails
                {
                    Recipient = row.sname,
                    BankName = row.in_bank,
                    Bik = row.bank_bik,
                    CorrAccount = row.corr_acc,
                    Account = row.ras_account
                },
                IdentificationDocument = row.doc_type + " " + row.doc_ser + " " + row.doc_num,
                HasActiveAgreement = row.has_active_agreement == "1"
            };
        }

        private IList<Contract> getContractsFromResponse(ServiceResponse<ContractServiceResponseRow> mssResponse)
        {
            List<Contract> contracts = new();
            if (mssResponse.Rows != null)
            {
                // Rows are sorted by a_date, then a_number, then link before mapping. a_date is
                // still the raw yyyyMMdd string here, so plain string order matches date order for
                // well-formed values, while null sorts first.
                foreach (var row in mssResponse.Rows.OrderBy(x => x.a_date).ThenBy(x => x.a_number).ThenBy(x => x.link))
                {
                    // Date, DateStart, DateEnd and DateCancel each go through parseDate and become
                    // null when missing or malformed; the other fields are copied unchanged.
                    var contract = new Contract()
                    {
                        Id = row.link,
                        Type = row.a_type_n,
                        Mode = row.mode,
                        Number = row.a_number,
                        Date = parseDate(row.a_date),
                        Status = row.a_status_name,
                        PayPeriod = row.nach_p_name,
                        DateStart = parseDate(row.a_date_b),
                        DateEnd = parseDate(row.a_date_e),
                        DateCancel = parseDate(row.a_date_canc),
                        AboutObject = row.obj_n,
                        AboutArea = row.area,
                        AboutAddress = row.obj_addr,
                        AboutSumma = row.summa,
                        DebtBase = row.saldo_a,
                        DebtPenalties = row.saldo_p,
                        DebtPercentsForUse = row.saldo_prc,
                        DebtPercentsForInstalments = row.saldo_ras,
                        DebtFines = row.saldo_s,
                        BenefitName = row.benefit_name,
                        DelayName = row.delay_name,
                        ExecutorFullName = row.isp,
                        ExecutorPosition = row.post,
                        ExecutorPhone = row.phone
                    };
                    contracts.Add(contract);
                }
            }

            return contracts;
        }

        private IList<ContractOperation> getContractOperationsFromResponse(ServiceResponse<ContractOperationServiceResponseRow> mssResponse)
        {
            List<ContractOperation> contractOperations = new();
            if (mssResponse.Rows != null)
            {
                foreach (var row in mssResponse.Rows)
                {
                    // ContractId comes from each row's pcLink, not from the requested contract id.
                    var contractOperation = new ContractOperation()
                    {
                        Id = row.link,
                        ContractId = row.pcLink,
                        OperationType = row.otype,
                        Date = parseDate(row.rdate),
                        Note = row.dnote,
                        Period = row.period,
                        SumA = row.sum_a,
                        SumP = row.sum_p,
                        SumS = row.sum_s,
                        SumPrc = row.sum_prc,
                        SumRas = row.sum_ras
                    };
                    contractOperations.Add(contractOperation);
                }
            }

            return contractOperations;
        }

        private DateTime? parseDate(string yyyymmdd)
        {
            DateTime dt;

            // Accepts exactly eight digits in yyyyMMdd order under the invariant culture; null,
            // empty text, separators, extra characters or an impossible value such as month 13
            // return null instead of throwing.
            if (DateTime.TryParseExact(yyyymmdd, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt;
            }

            return null;
        }

        private void DoValidateConfig()
        {
            // Only Url and LicenseKey are required; DbServer, DbName, UserName and Password may be
            // empty and are still sent as form fields by the HTTP client.
            if (string.IsNullOrWhiteSpace(mssServiceConfig.Url) || 
                string.IsNullOrWhiteSpace(mssServiceConfig.LicenseKey))
            {
                throw new OptionsValidationException("MssServiceConfig", typeof(MssServiceConfig), new[] { "Настройки для MssServiceConfig не заданы" });
            }
        }

        #region Arendators

        /// <summary>
        /// Builds a nested dictionary that XmlHelper turns into an lka_corr_additional element
        /// holding snils, ogrn and an additionals element with two additional children, each having
        /// a name and a value.
        /// </summary>
        private async Task<bool> UpdateArendatorAdditionalInfo(string snils, string ogrn, ArendatorAdditionalInfo arendatorInfo)
        {
            // A null Phone or Email is dropped by XmlHelper, which writes only int and string
            // values, so that additional element keeps its name but gets no value child.
            var dict = new Dictionary<string, object>
            {
                { "snils", snils },
                { "ogrn", ogrn },
                { "additionals", new Dictionary<string, object>
                    {
                        { "additional", new List<Dictionary<string, object>>
                            {
                                new Dictionary<string, object>
                                {
                                    { "name", "additional_phone" },
                                    { "value", arendatorInfo.Phone }
                                },
                                new Dictionary<string, object>
                                {
                                    { "name", "additional_mail" },
                                    { "value", arendatorInfo.Email }
                                }
                            }
                        }
                    }
                }
            };

            // Goes through FetchDataByDictAsync, which has no memory cache or per-key lock, with a
            // fresh Guid for the envelope.
            var result = await mssServiceHttpClient.FetchDataByDictAsync<ServiceResponseRow>(dict, "lka_corr_additional", Guid.NewGuid());

            // True only when the service answered with error "0"; an HTTP failure also leaves
            // Error set and so gives false.
            return !result.Error;
        }

        /// <summary>
        /// Обновление дополнительных данных арендатора по ОГРН
        /// </summary>
        /// <param name="ogrn">ОГРН арендатора</param>
        /// <param name="arendatorInfo">Дополнительные данные по арендатору</param>
        /// <returns></returns>
        public Task<bool> UpdateArendatorAdditionalInfoByOgrn(string ogrn, ArendatorAdditionalInfo arendatorInfo)
        {
            // The empty snils still produces an empty snils element; only ogrn carries a value.
            return UpdateArendatorAdditionalInfo("", ogrn, arendatorInfo);
        }

        /// <summary>
        /// Обновление дополнительных данных арендатора по СНИЛС
        /// </summary>
        /// <param name="snils">СНИЛС арендатора</param>
        /// <param name="arendatorInfo">Дополнительные данные по арендатору</param>
        /// <returns></returns>
        public Task<bool> UpdateArendatorAdditionalInfoBySnils(string snils, ArendatorAdditionalInfo arendatorInfo)
        {
            // Mirror of the ogrn variant, with ogrn sent empty.
            return UpdateArendatorAdditionalInfo(snils, "", arendatorInfo);
        }

        #endregion
    }
}
