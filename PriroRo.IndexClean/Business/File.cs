/*
 * Document shape read from the file index, which maps only the file id.
 */
using Nest;

namespace PriroRo.IndexClean.Business
{
    [ElasticsearchType(Name = "_doc")]
    public class File
    {
        public long FileId { get; set; }
    }
}
