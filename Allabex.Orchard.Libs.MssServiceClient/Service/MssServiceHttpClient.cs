/*
 * Wraps each MSS request in a fixed XML envelope and posts it as a form to Url plus
 * "/ExecuteMacroSignIn". FetchDataAsync builds an inner get request from a ServiceRequestObject
 * and guards it with a per-key semaphore and IMemoryCache. FetchDataByDictAsync turns a dictionary
 * into XML through XmlHelper and skips the cache. Both put the inner XML as CDATA into the
 * envelope together with the request Guid and license key. Both then call readFromService, which
 * sends the text windows-1251 encoded, gzipped and Base64-encoded, and parses the XML reply,
 * reading the rows from JSON inside it.
 */
using Microsoft.Extensions.Caching.Memory;
using Allabex.Orchard.Libs.MssServiceClient.Models;
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Allabex.Orchard.Libs.MssServiceClient.Service
{
    /// <summary>
    /// Http клиент для работы с МСС
    /// </summary>
    internal class MssServiceHttpClient : IMssServiceHttpClient
    {
        private readonly HttpClient httpClient;
        private readonly MssServiceConfig mssServiceConfig;
        private readonly IMemoryCache memoryCache;
        /// <summary>
        /// Static, so every instance shares it; one semaphore per cache key lets only one caller at
        /// a time fetch the same request, and a caller that waited can then read the freshly cached
        /// response.
        /// </summary>
        private readonly static ConcurrentDictionary<string, SemaphoreSlim> CacheSemaphores = new ();

        #region Templates
        /// <summary>
        /// Each ??? placeholder is overwritten with SetAttribute before sending; the empty vartext
        /// elements receive the inner request as CDATA and the license key as text.
        /// </summary>
        const string requestTemplate =
@"<?xml version=""1.0"" encoding=""windows-1251""?>
<bpms_macro_request>
<macro>
<proc name=""ImportFromService"" type=""service""/>
</macro>
<data>
<sys_bpms_docs>
<row guiddoc=""???"" vartext_id=""1""/>
</sys_bpms_docs>
<sys_bpms_docs_clob>
<row>
<vartext id=""1"" is_binary=""0"" filename=""request.xml""></vartext>
</row>
</sys_bpms_docs_clob>
<sys_license>
<row>
<vartext id=""SUBKEY_ID=KS""></vartext>
</row>
</sys_license>
</data>
</bpms_macro_request>";
        const string innerRequestTemplate =
@"<?xml version=""1.0"" encoding=""windows-1251""?>
<requests>
<get object=""???"">
<doc guid=""???"">
</doc>
</get>
</requests>";
        #endregion

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="options"></param>
        /// <param name="memoryCache"></param>
        public MssServiceHttpClient(HttpClient httpClient, IOptions<MssServiceConfig> options, IMemoryCache memoryCache)
        {
            this.httpClient = httpClient;
            this.memoryCache = memoryCache;
            this.mssServiceConfig = options.Value;
        }

        /// <summary>
        /// Получение данных из сервиса МСС
        /// </summary>
        /// <param name="dict"></param>
        /// <param name="rootName"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public Task<ServiceResponse<T>> FetchDataByDictAsync<T>(Dictionary<string, object> dict, string rootName, Guid guid)
            where T : ServiceResponseRow
        {
            // The template's encoding declaration says windows-1251, and readFromService sends the
            // text in that encoding.
            XmlDocument requestXml = XmlHelper.DictionaryToXmlDocument(dict, rootName);

            XmlDocument doc = new();
            doc.LoadXml(requestTemplate);
            doc.DocumentElement["data"]["sys_bpms_docs"]["row"].SetAttribute("guiddoc", guid.ToString());
            doc.DocumentElement["data"]["sys_bpms_docs_clob"]["row"]["vartext"].AppendChild(doc.CreateCDataSection(requestXml.OuterXml));
            doc.DocumentElement["data"]["sys_license"]["row"]["vartext"].InnerText = mssServiceConfig.LicenseKey;
            string request = doc.OuterXml;

            return readFromService<T>(request);
        }

        /// <summary>
        /// Получение данных из сервиса МСС
        /// </summary>
        /// <param name="requestObject"></param>
        /// <returns></returns>
        public async Task<ServiceResponse<T>> FetchDataAsync<T>(ServiceRequestObject requestObject)
            where T : ServiceResponseRow
        {
            // The key leaves out the Guid, so two requests with the same object name and values
            // share a cache entry and a semaphore.
            string cacheKey = requestObject.GetCacheKey();

            var semaphore = CacheSemaphores.GetOrAdd(cacheKey, k => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync();
            ServiceResponse<T> response;
            try
            {
                // A cached error response is not returned; the request is sent again and, if
                // caching is on, its result replaces the cached entry.
                if (memoryCache.TryGetValue(cacheKey, out response) && !response.Error)
                {
                    return response;
                }

                XmlDocument innerRequest = new();
                innerRequest.LoadXml(innerRequestTemplate);
                innerRequest.DocumentElement["get"].SetAttribute("object", requestObject.ObjectName);
                innerRequest.DocumentElement["get"]["doc"].SetAttribute("guid", requestObject.Guid.ToString());
                foreach (var kvp in requestObject.Values)
                {
                    XmlElement valueNode = innerRequest.CreateElement("value");
                    valueNode.SetAttribute("name", kvp.Key);
                    valueNode.InnerText = kvp.Value;
                    innerRequest.DocumentElement["get"]["doc"].AppendChild(valueNode);
                }

                XmlDocument doc = new();
                doc.LoadXml(requestTemplate);
                doc.DocumentElement["data"]["sys_bpms_docs"]["row"].SetAttribute("guiddoc", requestObject.Guid.ToString());
                doc.DocumentElement["data"]["sys_bpms_docs_clob"]["row"]["vartext"].AppendChild(doc.CreateCDataSection(innerRequest.OuterXml));
                doc.DocumentElement["data"]["sys_license"]["row"]["vartext"].InnerText = mssServiceConfig.LicenseKey;
                string request = doc.OuterXml;

                response = await readFromService<T>(request);
                // With HttpMemoryCacheLifeTimeMinutes at 0 or below nothing is stored, and every
                // call goes to the service, still one at a time per key. Error responses are
                // stored as well, but the check above skips them.
                if (mssServiceConfig.HttpMemoryCacheLifeTimeMinutes > 0)
                {
                    memoryCache.Set(cacheKey, response, TimeSpan.FromMinutes(mssServiceConfig.HttpMemoryCacheLifeTimeMinutes));
                }
            }
            finally
            {
                // Release and removal sit in finally, so a call that throws still frees the key
                // for later callers.
                semaphore.Release();
                CacheSemaphores.TryRemove(cacheKey, out _);
            }

            return response;
        }

        private async Task<ServiceResponse<T>> readFromService<T>(string data)
            where T : ServiceResponseRow
        {
            // Error starts as true, so a non-success HTTP status returns Error true with Rows and
            // Protocol left null.
            ServiceResponse<T> ret = new()
            {
                Error = true,
            };

            Uri endpoint = new(mssServiceConfig.Url);
            // The data field is the envelope as windows-1251 bytes, gzipped and then
            // Base64-encoded; form URL encoding then escapes Base64 characters such as +, / and =.
            FormUrlEncodedContent content = new(new Dictionary<string, string>()
            {
                { "dbServer", mssServiceConfig.DbServer },
                { "dbName", mssServiceConfig.DbName },
                { "password", mssServiceConfig.Password },
                { "userName", mssServiceConfig.UserName },
                { "data", Convert.ToBase64String(PackToArray(CodePagesEncodingProvider.Instance.GetEncoding(1251).GetBytes(data)))}
            });

            HttpResponseMessage responseMessage = await httpClient.PostAsync(endpoint + "/ExecuteMacroSignIn", content);

            if (responseMessage.IsSuccessStatusCode)
            {
                XmlDocument responseXml = new();
                // The reply is read through a StreamReader that honours a byte order mark when one
                // is present.
                using (var responseStream = responseMessage.Content.ReadAsStream())
                using (var responseXmlReader = XmlReader.Create(new StreamReader(responseStream, true)))
                {
                    responseXml.Load(responseXmlReader);
                }

                // Anything other than an error attribute of exactly "0" on the param element
                // counts as an error, including a missing param element or attribute.
                ret.Error = responseXml.DocumentElement?["param"]?.GetAttribute("error") != "0";
                ret.Protocol = responseXml.DocumentElement?["data"]?["sys_protocols"]?["row"]?.GetAttribute("xmldata");
                string dataJson = responseXml.DocumentElement?["data"]?["sys_bpms_docs_clob"]?["row"]?.InnerText;
                // A null payload or the literal "{}" gives an empty list, so after a successful
                // HTTP status Rows is never null, even when Error is true.
                if (dataJson != null && dataJson != "{}")
                {
                    ret.Rows = JsonSerializer.Deserialize<List<T>>(dataJson);
                }
                else
                {
                    ret.Rows = new List<T>();
                }
            }

            return ret;
        }

        private MemoryStream Pack(byte[] bytes)
        {
            var outStream = new System.IO.MemoryStream();
            // leaveOpen is true, so closing the gzip stream writes its trailer without closing
            // outStream, which is then rewound for the caller.
            var zipStream = new System.IO.Compression.GZipStream(outStream, System.IO.Compression.CompressionMode.Compress, true);
            zipStream.Write(bytes, 0, bytes.Length);
            zipStream.Flush();
            zipStream.Close();
            outStream.Position = 0;

            return outStream;
        }

        public byte[] PackToArray(byte[] bytes)
        {
            // The buffer is disposed after copying; ToArray returns every written byte regardless
            // of the stream position.
            using (MemoryStream zipped = Pack(bytes))
            {
                return zipped.ToArray();
            }
        }
    }
}
