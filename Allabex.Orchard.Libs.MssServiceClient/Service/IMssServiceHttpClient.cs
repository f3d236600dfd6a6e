/*
 * A low-level fetch in two forms: one takes a typed request object, the other a dictionary of
 * fields plus a root name and a Guid. Both return a ServiceResponse whose rows are one of the
 * ServiceResponseRow models.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Allabex.Orchard.Libs.MssServiceClient.Models;

namespace Allabex.Orchard.Libs.MssServiceClient.Service
{
    /// <summary>
    /// Http клиент для работы с МСС
    /// </summary>
    public interface IMssServiceHttpClient
    {
        Task<ServiceResponse<T>> FetchDataAsync<T>(ServiceRequestObject requestObject)
            where T : ServiceResponseRow;

        Task<ServiceResponse<T>> FetchDataByDictAsync<T>(Dictionary<string, object> dict, string rootName, Guid guid)
            where T : ServiceResponseRow;
    }
}
