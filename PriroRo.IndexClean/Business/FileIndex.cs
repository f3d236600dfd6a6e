/*
 * Finds file-index documents whose file has no live row in dms_file and deletes them, and can also
 * delete the index entries of deleted rows page by page. ExecuteAsync reads the first document
 * alone, then pages through the rest with search_after in steps of 10000 and checks each id
 * against the database in parallel. ExecuteByQueryAsync counts deleted rows, splits them into
 * pages of 100 and sends one delete-by-query per page. The two counters are shared by the parallel
 * workers and change only through Interlocked. ChangeFileToFailureState bulk-updates index states
 * in the table.
 */
using PriroRo.IndexClean.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriroRo.IndexClean.Business
{
    public class FileIndex
    {
        /// <summary>
        /// Counts documents whose file has no live row; it is per instance, and each menu run
        /// creates a new FileIndex, so it starts at zero.
        /// </summary>
        int ErrorIndexCount = 0;
        /// <summary>
        /// Counts deletes that came back invalid plus exceptions thrown while checking or deleting
        /// a document.
        /// </summary>
        int ErrorIndexDeleteCount = 0;
        public async Task<IEnumerable<int>> GetTaskAsync(long page, int size)
        {
            // Offset paging with pages starting at 1: page 1 with size 100 reads rows 0–99, and
            // page 3 reads rows 200–299.
            return await RepositoryHelper.QueryAsync<int>($"select file_id  from  dms_file  where file_isDeleted=1 limit {(page - 1) * size},{size} ");
        }

        public async Task<long> GetTaskByIdAsync(long fileId)
        {
            // Non-zero when the file exists and is not deleted; callers treat 0 as an index entry
            // with nothing behind it.
            return await RepositoryHelper.CountAsync($"select count(1)  from  dms_file  where file_isDeleted=0 and  file_id={fileId}");
        }
        public async Task<long> GetTaskCountAsync()
        {
            return await RepositoryHelper.CountAsync("select count(1)  from  dms_file  where file_isDeleted=1");
        }

        /// <summary>
        /// Pages the file index in ascending filecreatetime order, then fileid for equal times;
        /// searchAfter continues after the last seen sort values.
        /// </summary>
        public async Task<Nest.ISearchResponse<T>> SearchAsync<T>(int size, object[] searchAfter = null) where T : class
        {
            // Both selectors must keep the same two sort fields, because searchAfter values are
            // positional: element 0 is filecreatetime and element 1 is fileid.
            Func<Nest.SearchDescriptor<T>, Nest.ISearchRequest> selector = sd => sd.Index(Nest.Indices.Index(ESClient.IndexFile)).Sort(sort => sort
             .Ascending(new Nest.Field("filecreatetime")).Ascending(new Nest.Field("fileid"))).Size(size);
            if (searchAfter != null)
            {
                selector = sd => sd.Index(Nest.Indices.Index(ESClient.IndexFile)).Sort(sort => sort
               .Ascending(new Nest.Field("filecreatetime")).Ascending(new Nest.Field("fileid"))).Size(size).SearchAfter(searchAfter);
            }
            return await ESClient.SearchAsync(selector);
        }

        public async Task ExecuteAsync()
        {
            // A one-hit query comes first, so the Total check and the starting sort values come
            // from the same sorted order.
            var response = await SearchAsync<File>(1);
            if (response.IsValid && response.Total > 0)
            {
                LogHelper.Info($"获取任务{response.Total}");
                var first = response.Documents.FirstOrDefault();
                if (await GetTaskByIdAsync(first.FileId) == 0)
                {
                    Interlocked.Increment(ref ErrorIndexCount);
                    LogHelper.Warn($"检测异常索引{first.FileId}");
                    //删除索引
                    if (!await ESClient.DeleteByIdAsync(ESClient.IndexFile, first.FileId.ToString()))
                    {
                        Interlocked.Increment(ref ErrorIndexDeleteCount);
                        LogHelper.Warn($"索引{ESClient.IndexFile}--{first.FileId}删除失败");
                    }
                }

                // The sort values of that first hit seed the loop, so the first 10000-document
                // page starts at the second document.
                var searchAfter = response.Hits.FirstOrDefault().Sorts.ToArray();
                while (true)
                {
                    var ret = await SearchAsync<File>(10000, searchAfter);
                    // Ends when a page is empty or the search fails; either way the run goes on to
                    // the summary log.
                    if (!ret.IsValid || !ret.Documents.Any())
                        break;
                    //批量校验，未完整则删除索引
                    System.Threading.Tasks.Parallel.ForEach(ret.Documents, new ParallelOptions { MaxDegreeOfParallelism = 2 * Environment.ProcessorCount }, (item) =>
                    {
                        try
                        {
                            if (GetTaskByIdAsync(item.FileId).Result == 0)
                            {
                                Interlocked.Increment(ref ErrorIndexCount);
                                LogHelper.Warn($"检测异常索引{item.FileId}");
                                //删除索引
                                if (!ESClient.DeleteByIdAsync(ESClient.IndexFile, item.FileId.ToString()).Result)
                                {
                                    Interlocked.Increment(ref ErrorIndexDeleteCount);
                                    LogHelper.Warn($"索引{ESClient.IndexFile}--{item.FileId}删除失败");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref ErrorIndexDeleteCount);
                            LogHelper.Error($"索引{ESClient.IndexFile}--{item.FileId}操作异常", ex);
                        }
                    });
                    // The last hit's sort values move the cursor on; deletes made in this page
                    // don't shift it, because search_after resumes from values, not from a
                    // position.
                    searchAfter = ret.Hits.Last().Sorts.ToArray();
                }
                // Prints the totals from both counters once all pages are done.
                LogHelper.Info($"异常索引{ESClient.IndexFile}数量：{ErrorIndexCount},失败：{ErrorIndexDeleteCount}");
            }
        }
        public async Task ExecuteByQueryAsync()
        {
            var count = await GetTaskCountAsync();
            LogHelper.Info($"获取任务{count}");
            if (count < 1)
                return;
            // One page is added for the remainder: 250 rows give 250/100+1 = 3 pages, and 200 rows
            // also give 3, with the last page read empty and sent as a terms query with an empty
            // array.
            var pageCount = (count / 100) + 1;
            // The upper bound is exclusive, so pages 1 through pageCount run; a failing page is
            // logged and doesn't stop the others.
            await Parallel.ForAsync(1, pageCount + 1, async (long index, CancellationToken token) =>
            {
                try
                {
                    var list = await GetTaskAsync(index, 100);
                    // The terms query is built by hand; ids 5 and 9 give {"query": {"terms":
                    // {"fileid":[5,9]}}}.
                    var arr = "{\"query\": {\"terms\": {\"fileid\":[" + string.Join(",", list) + "]}}}";
                    await ESClient.DeleteByQueryAsync(ESClient.IndexFile, arr);
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex.ToString());
                }
            });
        }

        /// <summary>
        /// 批量修改待索引状态异常索引
        /// </summary>
        /// <returns></returns>
        public async Task<int> ChangeFileToFailureState()
        {
            // Every row with index state 1 is set to 4 in one statement, and the affected-row
            // count is returned.
            return await RepositoryHelper.ExecuteAsync(" UPDATE dms_file  set file_indexState=4  where file_indexState=1");
        }
    }
}
