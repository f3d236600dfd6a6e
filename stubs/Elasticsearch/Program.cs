// Stand-in for an Elasticsearch 7.17 server: a small in-memory server on loopback that answers the
// calls PriroRo.IndexClean's client sends, and PUT {index}/_doc/{id} for seeding documents.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ElasticsearchStub
{
    public class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>The server with its routes; "--urls http://127.0.0.1:9200" chooses where it listens.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var store = new ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>>();
            ConcurrentDictionary<string, JsonObject> Index(string name) =>
                store.GetOrAdd(name, _ => new ConcurrentDictionary<string, JsonObject>());

            app.Use(async (context, next) =>
            {
                context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
                await next();
            });

            app.MapMethods("/", new[] { "GET", "HEAD" }, () => Results.Json(new
            {
                name = "stub",
                cluster_name = "elasticsearch",
                cluster_uuid = "stub",
                version = new { number = "7.17.5", build_flavor = "default", build_type = "tar", lucene_version = "8.11.1",
                    minimum_wire_compatibility_version = "6.8.0", minimum_index_compatibility_version = "6.0.0-beta1" },
                tagline = "You Know, for Search"
            }));

            // Always answers with a JSON array, while Elasticsearch's _cat APIs give a text table
            // unless format=json is asked. Only these eight columns are filled, with fixed health,
            // status and shard counts.
            app.MapGet("/_cat/indices", () => Results.Json(store.OrderBy(x => x.Key).Select(x => new Dictionary<string, string>
            {
                ["health"] = "green", ["status"] = "open", ["index"] = x.Key, ["uuid"] = x.Key, ["pri"] = "1", ["rep"] = "0",
                ["docs.count"] = x.Value.Count.ToString(CultureInfo.InvariantCulture), ["docs.deleted"] = "0"
            })));

            app.MapPut("/{index}/_doc/{id}", async (string index, string id, HttpRequest request) =>
            {
                var created = !Index(index).ContainsKey(id);
                Index(index)[id] = JsonNode.Parse(await ReadAsync(request)).AsObject();
                return Results.Json(Result(index, id, created ? "created" : "updated"), statusCode: created ? 201 : 200);
            });

            app.MapDelete("/{index}/_doc/{id}", (string index, string id) =>
                Index(index).TryRemove(id, out _)
                    ? Results.Json(Result(index, id, "deleted"))
                    : Results.Json(Result(index, id, "not_found"), statusCode: 404));

            // Only query, sort, search_after and size are read from the body. Options that
            // Elasticsearch honours, such as from and _source filtering, are ignored here.
            app.MapPost("/{index}/_search", async (string index, HttpRequest request) =>
            {
                var body = await ReadBodyAsync(request);
                var sort = (body["sort"] as JsonArray ?? new JsonArray()).Select(SortField).ToList();
                var matching = Index(index).Where(x => Matches(body["query"], x.Value)).ToList();
                IEnumerable<KeyValuePair<string, JsonObject>> hits = matching;
                if (sort.Count > 0)
                {
                    var ordered = sort[0].Descending
                        ? matching.OrderByDescending(x => Key(x.Value, sort[0].Field), KeyComparer)
                        : matching.OrderBy(x => Key(x.Value, sort[0].Field), KeyComparer);
                    foreach (var s in sort.Skip(1))
                        ordered = s.Descending
                            ? ordered.ThenByDescending(x => Key(x.Value, s.Field), KeyComparer)
                            : ordered.ThenBy(x => Key(x.Value, s.Field), KeyComparer);
                    hits = ordered;
                    if (body["search_after"] is JsonArray after)
                        hits = hits.Where(x => IsAfter(sort.Select(s => Key(x.Value, s.Field)).ToList(), after, sort));
                }
                var size = body["size"]?.GetValue<int>() ?? 10;
                var page = hits.Take(size).Select(x => new JsonObject
                {
                    ["_index"] = index, ["_type"] = "_doc", ["_id"] = x.Key, ["_score"] = null,
                    ["_source"] = x.Value.DeepClone(),
                    ["sort"] = new JsonArray(sort.Select(s => ToNode(Key(x.Value, s.Field))).ToArray())
                });
                return Results.Json(new JsonObject
                {
                    ["took"] = 1, ["timed_out"] = false,
                    ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 },
                    ["hits"] = new JsonObject
                    {
                        ["total"] = new JsonObject { ["value"] = matching.Count, ["relation"] = "eq" },
                        ["max_score"] = null,
                        ["hits"] = new JsonArray(page.ToArray<JsonNode>())
                    }
                });
            });

            app.MapPost("/{index}/_delete_by_query", async (string index, HttpRequest request) =>
            {
                var body = await ReadBodyAsync(request);
                var docs = Index(index);
                var ids = docs.Where(x => Matches(body["query"], x.Value)).Select(x => x.Key).ToList();
                var deleted = ids.Count(id => docs.TryRemove(id, out _));
                return Results.Json(new
                {
                    took = 1, timed_out = false, total = ids.Count, deleted, batches = 1, version_conflicts = 0, noops = 0,
                    retries = new { bulk = 0, search = 0 }, throttled_millis = 0, requests_per_second = -1.0,
                    throttled_until_millis = 0, failures = Array.Empty<object>()
                });
            });

            app.MapPost("/{index}/_bulk", (string index, HttpRequest request) => BulkAsync(index, request));
            app.MapPost("/_bulk", (HttpRequest request) => BulkAsync(null, request));

            async Task<IResult> BulkAsync(string index, HttpRequest request)
            {
                var lines = (await ReadAsync(request)).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var items = new JsonArray();
                var errors = false;
                // Each action line is taken with the next line as its document. A delete action
                // has no document line in Elasticsearch, so here it throws the pairs out of step.
                // An update's body is stored as given instead of being merged.
                for (var i = 0; i + 1 < lines.Length; i += 2)
                {
                    var action = JsonNode.Parse(lines[i]).AsObject().First();
                    var meta = action.Value.AsObject();
                    var target = meta["_index"]?.GetValue<string>() ?? index;
                    var id = meta["_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
                    if (target != target.ToLowerInvariant())
                    {
                        // As Elasticsearch does, an index name must be lowercase: the item is refused.
                        errors = true;
                        items.Add(new JsonObject { [action.Key] = new JsonObject { ["_index"] = target, ["_id"] = id, ["status"] = 400,
                            ["error"] = new JsonObject { ["type"] = "invalid_index_name_exception", ["reason"] = "Invalid index name [" + target + "], must be lowercase" } } });
                        continue;
                    }
                    var created = !Index(target).ContainsKey(id);
                    Index(target)[id] = JsonNode.Parse(lines[i + 1]).AsObject();
                    var item = JsonSerializer.SerializeToNode(Result(target, id, created ? "created" : "updated")).AsObject();
                    item["status"] = created ? 201 : 200;
                    items.Add(new JsonObject { [action.Key] = item });
                }
                return Results.Json(new JsonObject { ["took"] = 1, ["errors"] = errors, ["items"] = items });
            }

            return app;
        }

        /// <summary>
        /// Every write answers _version 1 and _seq_no 0, while Elasticsearch raises both on each
        /// write of a document.
        /// </summary>
        private static object Result(string index, string id, string result) => new
        {
            _index = index, _type = "_doc", _id = id, _version = 1, result,
            _shards = new { total = 1, successful = 1, failed = 0 }, _seq_no = 0, _primary_term = 1
        };

        private static async Task<string> ReadAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            return await reader.ReadToEndAsync();
        }

        private static async Task<JsonObject> ReadBodyAsync(HttpRequest request)
        {
            var text = await ReadAsync(request);
            return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
        }

        private record Sort(string Field, bool Descending);

        /// <summary>Reads {"field":{"order":"asc"}} or {"field":"desc"} or "field".</summary>
        private static Sort SortField(JsonNode node)
        {
            if (node is JsonValue) return new Sort(node.GetValue<string>(), false);
            var pair = node.AsObject().First();
            var order = pair.Value is JsonObject o ? o["order"]?.GetValue<string>() : pair.Value?.GetValue<string>();
            return new Sort(pair.Key, order == "desc");
        }

        /// <summary>match_all (or no query) and terms are the queries the client sends.</summary>
        private static bool Matches(JsonNode query, JsonObject doc)
        {
            if (query == null || query["match_all"] != null) return true;
            if (query["terms"] is JsonObject terms)
                return terms.All(t => t.Value.AsArray().Any(v => Equals(Key(v), Key(doc[t.Key]))));
            // Any other query, though Elasticsearch supports it, is refused here.
            throw new BadHttpRequestException("query not supported: " + query.ToJsonString());
        }

        /// <summary>
        /// The sort and compare value of a field: numbers as numbers, ISO date texts as epoch milliseconds
        /// (as a date field sorts), other texts as they are.
        /// </summary>
        private static object Key(JsonObject doc, string field) => Key(doc[field]);

        private static object Key(JsonNode node)
        {
            if (node is not JsonValue value) return null;
            if (value.TryGetValue(out double number)) return number;
            if (value.TryGetValue(out bool flag)) return flag ? 1d : 0d;
            var text = value.GetValue<string>();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
                return (double)new DateTimeOffset(date, TimeSpan.Zero).ToUnixTimeMilliseconds();
            return text;
        }

        private static JsonNode ToNode(object key) => key switch
        {
            double d when d == Math.Floor(d) => JsonValue.Create((long)d),
            double d => JsonValue.Create(d),
            string s => JsonValue.Create(s),
            _ => null
        };

        private static readonly Comparer<object> KeyComparer = Comparer<object>.Create(Compare);

        /// <summary>Missing values sort last; numbers before texts.</summary>
        private static int Compare(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : 1) : -1;
            if (a is double x && b is double y) return x.CompareTo(y);
            if (a is double) return -1;
            if (b is double) return 1;
            return string.CompareOrdinal((string)a, (string)b);
        }

        private static bool IsAfter(List<object> keys, JsonArray after, List<Sort> sort)
        {
            for (var i = 0; i < keys.Count && i < after.Count; i++)
            {
                var c = Compare(keys[i], Key(after[i]));
                if (c != 0) return sort[i].Descending ? c < 0 : c > 0;
            }
            return false;
        }
    }
}
