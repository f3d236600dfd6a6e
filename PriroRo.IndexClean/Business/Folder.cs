/*
 * Describes one folder both as an Elasticsearch document and as the row shape read from the
 * database, so database rows can be bulk-indexed and index hits can be checked against the
 * database.
 */
using Nest;
using Newtonsoft.Json;
using System;

namespace PriroRo.IndexClean.Business
{
     /// <summary>
     /// IdProperty makes FolderId the document id, which is the id the cleanup in FolderIndex
     /// deletes by, after converting it to a string.
     /// </summary>
     [ElasticsearchType(Name = "_doc",IdProperty ="FolderId")]
    public class Folder
    {  
    

        /// <summary>
        /// Each JSON name equals a column alias in FolderIndex.GetIndexTaskAsync, and
        /// foldercreatetime and folderid are also the sort fields used for search_after paging, so
        /// renaming one side alone makes them differ.
        /// </summary>
        [JsonProperty("foldercode")]
        public string FolderCode { get; set; }
        [JsonProperty("folderid")]
        public long FolderId { get; set; }
        [JsonProperty("foldercreateoperator")]
        public long FolderCreateOperator { get; set; }
        [JsonProperty("foldercreatorname")]
        public string FolderCreatorName { get; set; }
        /// <summary>
        /// The indexing query formats this as text with '%Y-%m-%dT%T': year-month-day, a T, then
        /// hours:minutes:seconds, with no zone offset.
        /// </summary>
        [JsonProperty("foldercreatetime")]
        public DateTime FolderCreateTime { get; set; }
        [JsonProperty("foldermodifyoperator")]
        public long FolderModifyOperator { get; set; }
        [JsonProperty("foldereditorname")]
        public string FolderEditorName { get; set; }
        [JsonProperty("foldermodifytime")]
        public DateTime FolderModifyTime { get; set; }
        [JsonProperty("foldername")]
        public string FolderName { get; set; }
        [JsonProperty("folderpath")]
        public string FolderPath { get; set; }
        [JsonProperty("folderremark")]
        public string FolderRemark { get; set; }
        [JsonProperty("foldersize")]
        public long FolderSize { get; set; }
        [JsonProperty("foldertype")]
        public long FolderType { get; set; }
        [JsonProperty("parentfolderid")]
        public long ParentFolderId { get; set; }
          [JsonProperty("isdeleted")]
        public bool IsDeleted { get; set; }
    }
}
