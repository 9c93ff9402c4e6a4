/*
 * Maps one row of the ImportLog table through LinqToDB attributes, binding each property to the
 * column of the same name.
 */
using System;
using LinqToDB.Mapping;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql
{
    /// <summary>
    /// Журнал дозаливки баз прежних версий плагина: источник с тем же путём, размером и временем
    /// записи повторно не заливается.
    /// </summary>
    [Table(Name = "ImportLog")]
    internal sealed class ImportLog
    {
        /// <summary>
        /// Identity makes the database generate this key on insert, so LinqToDB leaves it out of
        /// the inserted columns and a new row can leave it unset.
        /// </summary>
        [Column(Name = "Id"), PrimaryKey, Identity]
        public int Id { get; set; }

        [Column(Name = "SourcePath")]
        public string SourcePath { get; set; }

        [Column(Name = "SourceSize")]
        public long SourceSize { get; set; }

        [Column(Name = "SourceLastWriteUtc")]
        public DateTime SourceLastWriteUtc { get; set; }

        [Column(Name = "ImportedDateTime")]
        public DateTime ImportedDateTime { get; set; }

        [Column(Name = "FiscalResultCount")]
        public int FiscalResultCount { get; set; }

        [Column(Name = "PrepaymentCount")]
        public int PrepaymentCount { get; set; }

        [Column(Name = "RequestCacheCount")]
        public int RequestCacheCount { get; set; }

        [Column(Name = "DlqCount")]
        public int DlqCount { get; set; }

        /// <summary>
        /// "Success" или "Failed".
        /// </summary>
        [Column(Name = "Status")]
        public string Status { get; set; }

        [Column(Name = "Error")]
        public string Error { get; set; }
    }
}
