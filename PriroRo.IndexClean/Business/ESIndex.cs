/*
 * Lists Elasticsearch indices for the console menu and clears a chosen one. The cat-indices result
 * is either printed as a table or echoed with positions and returned as names. A position picked
 * from that array then selects the index whose documents are all deleted.
 */
using ConsoleTables;
using PriroRo.IndexClean.Infrastructure;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PriroRo.IndexClean.Business
{
    public class ESIndex
    {
        public async Task ShowIndexListAsync()
        {
            var result = await ESClient.CatIndicesAsync();
            if (result != null)
            {
                ConsoleTable
                    .From(result.Records)
                    .Configure(o => o.NumberAlignment = Alignment.Right)
                    .Write(Format.Alternative);
            }
        }
        public async Task<string[]> ShowIndexSelectAsync()
        {
            string[]  result = null;
            var ret = await ESClient.CatIndicesAsync();
            if (ret != null)
            {
                // The printed position equals the array position, so the number a user types
                // indexes straight into the returned array.
                result = ret.Records.Select((x, index) => { Console.Write($"{index}:{x.Index} "); return x.Index; }).ToArray();
            }
            return result;
        }

        public async Task ClearIndexAsync(string index)
        {
            var result = await ESClient.ClearIndexAsync(index);
            if (result.ApiCall.Success)
            {
                LogHelper.Info("操作成功");
            }
            else
            {
                LogHelper.Error("操作失败:" + result.DebugInformation);
            }
        }
    }
}
