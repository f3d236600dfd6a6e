/*
 * Wraps one process-wide pair of Elasticsearch clients behind static methods: a low-level client
 * for deletes and a NEST client for search, cat and bulk. Both are built once when the static
 * field initializes, from a comma-separated URL list, with a default host when none is configured.
 * Most methods return the response or reduce it to a bool; only delete-by-query and bulk report
 * failures themselves.
 */
using Colorful;
using Elasticsearch.Net;
using Nest;
using Nest.JsonNetSerializer;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriroRo.IndexClean.Infrastructure
{
    public class ESClient
    {
        /// <summary>
        /// The static initializer creates it, so configuration is read at first use of ESClient,
        /// and a bad URL then shows up as a type initialization exception.
        /// </summary>
        private static ESClient _esClient = new ESClient();
        public const string IndexFile = "file";
        public const string IndexFolder = "folder";
        private IElasticLowLevelClient _elasticLowLevelClient;
        private ElasticClient _elasticClient;

        public ESClient()
        {
            var host = ConfigHelper.ESUrl ?? "http://es:9200";
            _elasticLowLevelClient =
           new ElasticLowLevelClient(
               new ConnectionSettings(new StaticConnectionPool(host.Split(",").Select(x => new Uri(x)), true, null),
                   new Nest.ConnectionSettings.SourceSerializerFactory((b, ss) =>
                   {
                       // Null properties are left out of serialized documents.
                       return new JsonNetSerializer(b, ss, () => new JsonSerializerSettings
                       {
                           NullValueHandling = NullValueHandling.Ignore
                       });
                   })));
            _elasticClient =
               new ElasticClient(
                   new ConnectionSettings(new StaticConnectionPool(host.Split(",").Select(x => new Uri(x)), true, null),
                       new Nest.ConnectionSettings.SourceSerializerFactory((b, ss) =>
                       {
                           return new JsonNetSerializer(b, ss, () => new JsonSerializerSettings
                           {
                               NullValueHandling = NullValueHandling.Ignore
                           });
                       })));
        }

        public static async Task DeleteByQueryAsync(string index, string jsonBody)
        {
            // The body is sent as raw JSON, so the caller's string alone decides which documents
            // match.
            var rep = await _esClient._elasticLowLevelClient.DeleteByQueryAsync<DeleteByQueryResponse>(index, PostData.String(jsonBody));
            // Failures are printed only when the whole call is unsuccessful: the call's own reason
            // when no document failed, else each document's; per-document failures in an otherwise
            // successful call are not reported.
            if (!rep.ApiCall.Success)
            {
                if (!rep.Failures.Any())
                    Colorful.Console.WriteLine("索引" + index + "删除失败" + (rep.ServerError?.Error?.Reason ?? rep.OriginalException?.Message), Color.Red);
                // Failures print from parallel workers, so their order is not kept.
                Parallel.ForEach(rep.Failures, (BulkIndexByScrollFailure item) =>
                {
                    Colorful.Console.WriteLine("索引" + item.Index + "--" + item.Id + "删除失败" + item.Cause?.CausedBy?.Reason, Color.Red);
                });
            }
        }

        public static async Task<bool> DeleteByIdAsync(string index, string id)
        {
            var rep = await _esClient._elasticLowLevelClient.DeleteAsync<DeleteResponse>(index, id);
            return rep.IsValid;
        }

        public static async Task<ISearchResponse<T>> SearchAsync<T>(Func<SearchDescriptor<T>, ISearchRequest> selector = null,
             CancellationToken cancellationToken = default(CancellationToken)) where T : class
        {
            return await _esClient._elasticClient.SearchAsync<T>(selector, cancellationToken);

        }


        public static async Task<CatResponse<CatIndicesRecord>> CatIndicesAsync()
        {
            return await _esClient._elasticClient.Cat.IndicesAsync();
        }

        public static async Task<DeleteByQueryResponse> ClearIndexAsync(string index)
        {
            // match_all removes every document but keeps the index and its mapping.
            var json = "{\"query\": { \"match_all\": { } }}";
            return await _esClient._elasticLowLevelClient.DeleteByQueryAsync<DeleteByQueryResponse>(index, PostData.String(json));
        }


        /// <summary>
        /// Blocks the calling thread until BulkAll reports either an error, which is rethrown, or completion.
        /// </summary>
        public static void Bulk<T>(string index, System.Collections.Generic.IEnumerable<T> data) where T : class
        {
            // BulkAll sends the data in pages and calls the observer for each page.
            var bulkAll = _esClient._elasticClient.BulkAll(data, descriptor => descriptor
                      .Index(index));


            // With a count of 1, whichever of the error or completion callbacks fires first
            // releases the wait.
            var countdownEvent = new CountdownEvent(1);
            Exception exception = null;
            var bulkAllObserver = new BulkAllObserver(
                response => { LogHelper.Info(string.Format("Indexed {0} with {1} retries", response.Page, response.Retries)); },
                ex =>
                {
                    LogHelper.Error("BulkAll Error : {0}", ex);
                    exception = ex;
                    countdownEvent.Signal();
                },
                () =>
                {
                    LogHelper.Info("BulkAll Finished");
                    countdownEvent.Signal();
                });

            bulkAll.Subscribe(bulkAllObserver);

            // Waits with no timeout until a callback signals.
            countdownEvent.Wait();
            if (exception != null)
            {
                LogHelper.Error("BulkHotelGeo Error : {0}", exception);
                // Rethrows the observed error on the calling thread.
                throw exception;
            }

        }


    }

}
