/*
 * Holds source counts (Sources, Imported, Skipped, Failed) next to a subset of the per-source
 * counters. Unlike ImportStats, it has no FiscalResultUpdated and no skipped-row counters.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    /// <summary>
    /// Итог дозаливки всех баз прежних версий.
    /// </summary>
    internal sealed class ImportSummary
    {
        public int Sources { get; set; }
        public int Imported { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public int FiscalResultInserted { get; set; }
        public int PrepaymentInserted { get; set; }
        public int PrepaymentUpdated { get; set; }
        public int RequestCacheInserted { get; set; }
        public int DlqInserted { get; set; }
    }
}
