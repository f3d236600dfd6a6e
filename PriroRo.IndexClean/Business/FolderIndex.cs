/*
 * Keeps the folder index in line with the dms_folder table in two directions. ExecuteAsync walks
 * the whole index in creation-time order with search_after, asks the database whether each hit
 * still has a live row with that id, and deletes the hits that have none, keeping totals in two
 * instance counters. ExecuteIndexAsync counts live rows, splits them into 1000-row pages and
 * bulk-writes those pages to the same index in parallel. The paging and count queries skip folder
 * ids of 13 and below, but the single-id check does not.
 */
using Microsoft.Extensions.Configuration;
using Nest;
using Elasticsearch.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriroRo.IndexClean.Infrastructure;

namespace PriroRo.IndexClean.Business
{
    public class FolderIndex
    {
        /// <summary>
        /// 查询Page页数据
        /// </summary>
        /// <param name="page">页数</param>
        /// <param name="size">单页条数</param>
        /// <returns>id列表</returns>
        public async Task<IEnumerable<int>> GetTaskAsync(long page, int size)
        {

            // Returns the ids of rows marked deleted. The LIMIT offset is (page - 1) * size, so
            // page is 1-based: page 3 with size 100 reads rows 200 to 299.
            return await RepositoryHelper.QueryAsync<int>(
            $"SELECT folder_id from dms_folder where folder_Id>13 and  folder_isDeleted=1 limit {(page - 1) * size},{size} ", null);

        }
      
      
        /// <summary>
        /// 查询Page页数据
        /// </summary>
        /// <param name="page">页数</param>
        /// <param name="size">单页条数</param>
        /// <returns>数据列表</returns>
        public async Task<IEnumerable<T>> GetIndexTaskAsync<T>(long page, int size)
        {

            // Reads only live rows, aliasing the columns to Folder's JSON names and formatting the
            // times as text. The Id and indextime columns have no Folder property. Page is
            // 1-based, as in GetTaskAsync.
            return await RepositoryHelper.QueryAsync<T>(
           $@"SELECT
            folder_Id as Id,
            folder_Id as folderid,
            folder_code as foldercode,
			folder_name as foldername,
			folder_parentFolderId as parentfolderid,
			folder_createOperator as foldercreateoperator,
			folder_modifyOperator as foldermodifyoperator,
			DATE_FORMAT(folder_createTime, '%Y-%m-%dT%T') as foldercreatetime,
			DATE_FORMAT(folder_modifyTime, '%Y-%m-%dT%T') as foldermodifytime,
			folder_path as folderpath,
			folder_type as foldertype,
			folder_size as foldersize,
			folder_remark as folderremark,
			folder_isDeleted as isdeleted,
			folder_createOperatorName as foldercreatorname,
			folder_modifyOperatorName as foldereditorname,
		  current_timestamp() as indextime from dms_folder where folder_Id>13 and folder_isDeleted=0 limit {(page - 1) * size},{size} ", null);

        }



        /// <summary>
        /// 根据Id查询数据
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public async Task<long> GetTaskByIdAsync(long folderId)
        {

            // Counts live rows with this id, so 0 means the row is missing or marked deleted.
            // ExecuteAsync treats 0 as an orphaned index document.
            return await RepositoryHelper.CountAsync(
                       $"select count(1)  from  dms_folder  where folder_isDeleted=0 and  folder_id={folderId}", null);
        }



        /// <summary>
        /// 获取指定大小索引文档列表
        /// </summary>
        /// <typeparam name="T">动态类型</typeparam>
        /// <param name="size">条数</param>
        /// <param name="searchAfter">排序起点</param>
        /// <returns>指定大小索引文档列表</returns>
        public async Task<ISearchResponse<T>> SearchAsync<T>(int size, object[] searchAfter = null) where T : class
        {
            // Sorting on foldercreatetime, then folderid for equal times, is what gives search_after
            // a cursor; the sort values of the last hit start the next page.
            Func<SearchDescriptor<T>, ISearchRequest> selector = sd => sd.Index(Indices.Index(ESClient.IndexFolder)).Sort(sort => sort.Ascending(new Field("foldercreatetime")).Ascending(new Field("folderid"))).Size(size);
            // Without a cursor the search returns the first page. With a cursor it returns the
            // hits that sort after those values.
            if (searchAfter != null)
            {
                selector = sd => sd.Index(Indices.Index(ESClient.IndexFolder)).Sort(sort => sort.Ascending(new Field("foldercreatetime")).Ascending(new Field("folderid"))).Size(size).SearchAfter(searchAfter);
            }

            return await ESClient.SearchAsync(selector);
        }
        /// <summary>
        /// 获取指定删除状态的数量
        /// </summary>
        /// <param name="isDeleted">删除状态</param>
        /// <returns>数量</returns>
        public async Task<long> GetTaskCountAsync(int isDeleted)
        {

            // Uses the same id filter as GetIndexTaskAsync, so the page count in ExecuteIndexAsync
            // covers the same rows that those pages read.
            return await RepositoryHelper.CountAsync(
                       $"select  count(1)  from dms_folder where folder_Id>13 and folder_isDeleted={isDeleted}", null);


        }
        /// <summary>
        /// Counts index documents with no live row. The parallel loop updates it from several
        /// threads, so it is incremented with Interlocked. It is never reset, so a second
        /// ExecuteAsync on the same instance adds to the earlier totals.
        /// </summary>
        private int ErrorIndexCount = 0;
        /// <summary>
        /// Counts deletions that returned false or threw.
        /// </summary>
        private int ErrorIndexDeleteCount = 0;
        /// <summary>
        /// 清除异常数据
        /// </summary>
        public async Task ExecuteAsync()
        {

            //索引匹配模式
            var response = await  SearchAsync<Folder>(1);
            // A one-hit search yields the first document and its sort values. The loop below
            // starts after that hit, so the first document must be checked here on its own.
            if (response.IsValid && response.Total > 0)
            {
                LogHelper.Info($"获取任务{response.Total}");

                var firstFolderId = response.Documents.FirstOrDefault().FolderId;
                if (await GetTaskByIdAsync(firstFolderId) == 0)
                {
                    System.Threading.Interlocked.Increment(ref ErrorIndexCount);
                    LogHelper.Warn($"检测异常索引{firstFolderId}");
                    if (!await ESClient.DeleteByIdAsync(ESClient.IndexFolder, firstFolderId.ToString()))
                    {
                        System.Threading.Interlocked.Increment(ref ErrorIndexDeleteCount);
                        LogHelper.Warn($"索引{ESClient.IndexFolder}--{firstFolderId}删除失败");
                    }
                }
                // The first hit's sort values (create time, then id) become the cursor for the
                // first 10000-hit page.
                var start = response.Hits.FirstOrDefault().Sorts.ToArray();

                while (true)
                {
                    var result =  await SearchAsync<Folder>(10000, start);
                    // An invalid response or an empty page ends the walk.
                    if (!result.IsValid || !result.Documents.Any())
                    {
                        break;
                    }

                    // Runs up to twice the processor count of checks at once, for example 16 on 8
                    // processors. The body is synchronous, so it waits on each task through
                    // Result.
                    Parallel.ForEach(result.Documents, new ParallelOptions() { MaxDegreeOfParallelism = 2 * ProcessorCount }, folder =>
                    {
                        try
                        {
                            if (GetTaskByIdAsync(folder.FolderId).Result == 0)
                            {

                                System.Threading.Interlocked.Increment(ref ErrorIndexCount);
                                LogHelper.Warn($"检测异常索引{folder.FolderId}");
                                if (!ESClient.DeleteByIdAsync(ESClient.IndexFolder, folder.FolderId.ToString()).Result)
                                {
                                    System.Threading.Interlocked.Increment(ref ErrorIndexDeleteCount);
                                    LogHelper.Warn($"索引{ESClient.IndexFolder}--{folder.FolderId}删除失败");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception in the check or the delete counts as a failed
                            // deletion, and the loop moves on to the next folder.
                            System.Threading.Interlocked.Increment(ref ErrorIndexDeleteCount);
                            LogHelper.Error($"索引{ESClient.IndexFolder}--{folder.FolderId}操作异常", ex);
                        }
                    });

                    // Moves the cursor to the last hit of this page. Parallel.ForEach has returned
                    // by this point, so every check for the page has finished.
                    start = result.Hits.Last().Sorts.ToArray();
                }
                // Logs the totals only after the walk ends, and only if the first search found
                // hits.
                LogHelper.Info($"异常索引{ESClient.IndexFolder}数量：{ErrorIndexCount},失败：{ErrorIndexDeleteCount}");

            }


        }
        /// <summary>
        /// Read once when the instance is created, so it is set before ExecuteAsync uses it.
        /// </summary>
        private int ProcessorCount = Environment.ProcessorCount;

        #region 索引重建
        /// <summary>
        /// 全量索引
        /// </summary>
        /// <returns></returns>
        public async Task ExecuteIndexAsync()
        {
           
            // Counts live rows only, the same set that GetIndexTaskAsync pages through.
            var taskCount = await GetTaskCountAsync(0);
            LogHelper.Info($"获取任务{taskCount}");
            if (taskCount < 1)
            {
                return;
            }

            // Integer division plus one: 2500 rows give 3 pages, and 2000 rows also give 3 pages,
            // the last of which reads no rows.
            var pageCount = taskCount / 1000 + 1;
            //多线程索引构建
            await Parallel.ForAsync(1, pageCount + 1, new ParallelOptions() { MaxDegreeOfParallelism = 10 }, async (long index, System.Threading.CancellationToken token) =>
            {
                
                // The upper bound of Parallel.ForAsync is exclusive, so pages 1 to pageCount run,
                // at most 10 at a time. A failing page is logged and the other pages still run.
                try
                {

                    //自定义类型的集合批量插入
                    ESClient.Bulk<Folder>(ESClient.IndexFolder,
                      await GetIndexTaskAsync<Folder>(index, 1000));
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex.ToString());
                }
            });


        }

        #endregion
    }
}
