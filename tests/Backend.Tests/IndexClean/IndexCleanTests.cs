/*
 * Tests the index-clean console program against an Elasticsearch stub and the MySQL test database.
 * EsServer starts the stub once per process and sets the environment variables the program reads
 * for the index URL and connection string. Each test clears and fills database tables with
 * RepositoryHelper and index documents with Seed. It then runs one business routine with console
 * output captured by Output, and checks the surviving document ids with Ids and the log text. The
 * shared collection keeps these tests from running in parallel, since they share tables, indexes
 * and the global Console.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PriroRo.IndexClean.Business;
using PriroRo.IndexClean.Infrastructure;
using Xunit;

namespace Backend.Tests.IndexClean
{
    /// <summary>
    /// Starts the Elasticsearch stand-in once on a free loopback port and points the program at it and
    /// at the test database (environment variables win over appsettings.json).
    /// </summary>
    public class EsServer
    {
        /// <summary>
        /// Static initialisation runs Start once, on the first use of EsServer.
        /// </summary>
        public static readonly string Url = Start();
        /// <summary>
        /// Field initialisers run in text order, so Url is already set when the client's base
        /// address is built.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url) };

        private static string Start()
        {
            // Port 0 gets a free port from the system. The listener is stopped at once so the stub
            // can bind that port.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            // Blocks until the stub is listening, so no test reaches it early.
            ElasticsearchStub.Program.Build(new[] { "--urls", url }).StartAsync().Wait();
            // Set only after the stub is up. Tests read EsServer.Url first so these variables
            // exist before the program reads its configuration.
            Environment.SetEnvironmentVariable("ESUrl", url);
            Environment.SetEnvironmentVariable("ConnectionStrings:MySQLConnectionString",
                "Server=localhost;Port=3306;Database=priroro2v5;User Id=priroro;Password=priroro;SslMode=Disabled;Allow User Variables=true;");
            return url;
        }
    }

    [Collection("IndexClean")]
    public class IndexCleanTests
    {
        /// <summary>
        /// Empties the index with a match-all delete-by-query, then PUTs each document. Calling it
        /// with no documents only empties the index.
        /// </summary>
        private static async Task Seed(string index, params string[] documents)
        {
            await EsServer.Http.PostAsync($"/{index}/_delete_by_query", Json("{\"query\":{\"match_all\":{}}}"));
            foreach (var doc in documents)
            {
                // The id comes from the field named after the index plus "id". For index "file",
                // {"fileid":1} is stored at /file/_doc/1.
                var id = JsonNode.Parse(doc)[index + "id"].ToString();
                (await EsServer.Http.PutAsync($"/{index}/_doc/{id}", Json(doc))).EnsureSuccessStatusCode();
            }
        }

        private static StringContent Json(string text) => new StringContent(text, Encoding.UTF8, "application/json");

        private static async Task<string[]> Ids(string index)
        {
            // Size 100 asks for more hits than any test seeds, so every document comes back.
            var body = JsonNode.Parse(await (await EsServer.Http.PostAsync($"/{index}/_search", Json("{\"size\":100}"))).Content.ReadAsStringAsync());
            // Ids are sorted as strings, which keeps the assertions independent of hit order.
            return body["hits"]["hits"].AsArray().Select(h => h["_id"].ToString()).OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Console.Out is global, so the original writer is put back in finally even when the
        /// action throws.
        /// </summary>
        private static async Task<string> Output(Func<Task> action)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { await action(); }
            finally { Console.SetOut(original); }
            return writer.ToString();
        }

        [Fact]
        public async Task Key1_DeletesFileEntriesOfMissingOrDeletedRows()
        {
            // Forces EsServer's static start before the program reads ESUrl.
            _ = EsServer.Url;
            // Row 1 is deleted, rows 2 and 3 are live, and document 4 has no row at all.
            await RepositoryHelper.ExecuteAsync("delete from dms_file; insert into dms_file (file_id, file_isDeleted) values (1,1),(2,0),(3,0)");
            // The first entry by date is an orphan too: it is checked apart from the paged ones.
            await Seed("file", "{\"fileid\":1,\"filecreatetime\":\"2020-01-01T00:00:00\"}", "{\"fileid\":2,\"filecreatetime\":\"2020-01-02T00:00:00\"}",
                "{\"fileid\":3,\"filecreatetime\":\"2020-01-03T00:00:00\"}", "{\"fileid\":4,\"filecreatetime\":\"2020-01-04T00:00:00\"}");

            var log = await Output(() => new FileIndex().ExecuteAsync());

            // Documents 1 (deleted row) and 4 (missing row) are removed. The log reports 2 found
            // and 0 failed.
            Assert.Equal(new[] { "2", "3" }, await Ids("file"));
            Assert.Contains("异常索引file数量：2,失败：0", log);
        }

        [Fact]
        public async Task FileCleanUpByQuery_DeletesEntriesOfDeletedRowsBeforeReturningAndReportsAFailedCall()
        {
            _ = EsServer.Url;
            // Rows 1 and 3 are deleted, so only document 2 should survive the delete-by-query.
            await RepositoryHelper.ExecuteAsync("delete from dms_file; insert into dms_file (file_id, file_isDeleted) values (1,1),(2,0),(3,1)");
            await Seed("file", "{\"fileid\":1}", "{\"fileid\":2}", "{\"fileid\":3}");

            await Output(() => new FileIndex().ExecuteByQueryAsync());
            // An unknown query is refused: the call fails as a whole, with no document failures.
            var log = await Output(() => ESClient.DeleteByQueryAsync("file", "{\"query\":{\"nosuch\":{}}}"));

            // The deletions are visible right after ExecuteByQueryAsync returns.
            Assert.Equal(new[] { "2" }, await Ids("file"));
            Assert.Contains("索引file删除失败", log);
        }

        [Fact]
        public async Task Key2_DeletesFolderEntriesOfMissingOrDeletedRows()
        {
            _ = EsServer.Url;
            await RepositoryHelper.ExecuteAsync("delete from dms_folder; insert into dms_folder (folder_id, folder_isDeleted) values (14,0),(15,1)");
            await Seed("folder", "{\"folderid\":14,\"foldercreatetime\":\"2020-01-01T00:00:00\"}", "{\"folderid\":15,\"foldercreatetime\":\"2020-01-02T00:00:00\"}",
                "{\"folderid\":16,\"foldercreatetime\":\"2020-01-03T00:00:00\"}");

            var log = await Output(() => new FolderIndex().ExecuteAsync());

            Assert.Equal(new[] { "14" }, await Ids("folder"));
            Assert.Contains("异常索引folder数量：2,失败：0", log);
        }

        [Fact]
        public async Task Key3_MovesFilesInIndexState1ToState4()
        {
            _ = EsServer.Url;
            // Rows 1 and 3 are in index state 1, so two rows should move to state 4 and row 2
            // should stay at 0.
            await RepositoryHelper.ExecuteAsync("delete from dms_file; insert into dms_file (file_id, file_indexState) values (1,1),(2,0),(3,1)");

            Assert.Equal(2, await new FileIndex().ChangeFileToFailureState());
            Assert.Equal(2, await RepositoryHelper.CountAsync("select count(1) from dms_file where file_indexState=4"));
            Assert.Equal(1, await RepositoryHelper.CountAsync("select count(1) from dms_file where file_indexState=0"));
            // A connection string of the caller's own wins over the configured one.
            var other = Environment.GetEnvironmentVariable("ConnectionStrings:MySQLConnectionString").Replace("priroro2v5", "information_schema");
            // The configured connection string with the database name replaced must reach that
            // other database.
            Assert.Equal("information_schema", (await RepositoryHelper.QueryAsync<string>("select database()", other)).Single());
        }

        [Fact]
        public async Task Key4_PrintsIndicesWithDocumentCounts()
        {
            // Seed goes through EsServer.Http, which starts the stub even without touching Url.
            await Seed("file", "{\"fileid\":7,\"filecreatetime\":\"2020-01-01T00:00:00\"}", "{\"fileid\":8,\"filecreatetime\":\"2020-01-01T00:00:00\"}");

            var table = await Output(() => new ESIndex().ShowIndexListAsync());

            Assert.Contains("DocsCount", table);
            // Matches the table row for index file: 2, then 0, then green.
            Assert.Matches(@"\| 2 +\| 0 +\| green +\| file ", table);
        }

        [Fact]
        public async Task Key5_EmptiesTheIndexChosenByNumber()
        {
            await Seed("folder", "{\"folderid\":20,\"foldercreatetime\":\"2020-01-01T00:00:00\"}");
            await Seed("file", "{\"fileid\":9,\"filecreatetime\":\"2020-01-01T00:00:00\"}");
            string[] list = null;

            // ShowIndexSelectAsync prints "number:name" lines and returns the names; the printed
            // number is the name's position in the array.
            var shown = await Output(async () => list = await new ESIndex().ShowIndexSelectAsync());
            var chosen = Array.IndexOf(list, "folder");
            // Only the chosen index is cleared, so the file index keeps document 9.
            await Output(() => new ESIndex().ClearIndexAsync(list[chosen]));

            Assert.Contains($"{chosen}:folder", shown);
            Assert.Empty(await Ids("folder"));
            Assert.Equal(new[] { "9" }, await Ids("file"));
        }

        [Fact]
        public async Task Key6_RebuildsFolderIndexFromLiveRowsAbove13()
        {
            _ = EsServer.Url;
            // Folder 13 is not above 13 and folder 15 is deleted, so a rebuild should index only
            // 14 and 16.
            await RepositoryHelper.ExecuteAsync("delete from dms_folder; insert into dms_folder (folder_id, folder_name, folder_isDeleted, folder_createTime) " +
                "values (13,'root',0,'2020-01-01'),(14,'a',0,'2020-01-02 10:30:00'),(15,'b',1,'2020-01-03'),(16,'c',0,'2020-01-04')");
            // Seed with no documents only empties the folder index.
            await Seed("folder");

            await Output(() => new FolderIndex().ExecuteIndexAsync());

            Assert.Equal(new[] { "14", "16" }, await Ids("folder"));
            // An empty query returns the rebuilt documents; the first hit's source must have the
            // three folder fields.
            var search = await EsServer.Http.PostAsync("/folder/_search", Json("{}"));
            var source = JsonNode.Parse(await search.Content.ReadAsStringAsync())["hits"]["hits"][0]["_source"];
            Assert.True(source["foldercreatetime"] != null && source["foldername"] != null && source["folderid"] != null);
            // A refused bulk reaches the caller: the index name must be lowercase.
            await Output(async () => Assert.ThrowsAny<Exception>(() => ESClient.Bulk("Folder", new[] { new Folder { FolderId = 1 } })));
        }

        [Fact]
        public async Task Menu_ReportsBadInputAndEndsOnKey0()
        {
            _ = EsServer.Url;
            // The program's entry point is found by reflection and run with scripted console
            // input.
            var main = typeof(FileIndex).Assembly.EntryPoint;
            var input = Console.In;
            // Input "9" is an unknown key. "5" then "x" is expected to log a FormatException. "0"
            // ends the loop.
            Console.SetIn(new StringReader("9\n5\nx\n0\n"));
            try
            {
                // The synchronous call is wrapped in Task.Run so Output can take it as a
                // Func<Task>.
                var log = await Output(() => Task.Run(() => main.Invoke(null, new object[] { Array.Empty<string>() })));
                Assert.Contains("错误编号", log);
                Assert.Contains("FormatException", log);
                // The log must end with the closing message and a newline, so nothing runs after
                // key 0.
                Assert.EndsWith("结束" + Environment.NewLine, log);
            }
            finally { Console.SetIn(input); }
        }
    }
}
