/*
 * Counts, for one source database, how many rows of each table were inserted, updated or skipped.
 * Request cache and dead-letter rows have only inserted and skipped counters, with no updated
 * counter.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    /// <summary>
    /// Счётчики дозаливки одной базы-источника.
    /// </summary>
    internal sealed class ImportStats
    {
        public int FiscalResultInserted { get; set; }
        public int FiscalResultUpdated { get; set; }
        public int FiscalResultSkipped { get; set; }
        public int PrepaymentInserted { get; set; }
        public int PrepaymentUpdated { get; set; }
        public int PrepaymentSkipped { get; set; }
        public int RequestCacheInserted { get; set; }
        public int RequestCacheSkipped { get; set; }
        public int DlqInserted { get; set; }
        public int DlqSkipped { get; set; }
    }
}
