using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using LinqToDB;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    // Дозаливка операций из БД других версий плагина в текущую базу.

    internal sealed class PreviousDatabaseImporter
    {
        private const string LogPrefix = "ImportFromPreviousDatabases";

        private readonly DbContext _target;
        private readonly IPluginLogger _logger;
        private readonly ImportSummary _summary = new ImportSummary();

        private Dictionary<string, FiscalResultCache> _fiscalResults;
        private Dictionary<string, PrepaymentFiscalOperation> _prepayments;
        private HashSet<string> _requestKeys;
        private HashSet<string> _deadLetterKeys;

        private PreviousDatabaseImporter(DbContext target, IPluginLogger logger)
        {
            _target = target;
            _logger = logger;
        }

        /// <summary>
        /// Each call builds a new importer, so the key caches and totals never outlive one run.
        /// </summary>
        public static ImportSummary Import(
            DbContext target,
            string cashBoxNo,
            IPluginLogger logger)
        {
            // A null target or blank cash box number returns an empty summary and logs nothing.
            if (target == null || string.IsNullOrWhiteSpace(cashBoxNo))
            {
                return new ImportSummary();
            }

            var importer = new PreviousDatabaseImporter(target, logger);
            importer.ImportAll(cashBoxNo);
            return importer._summary;
        }

        private void ImportAll(string cashBoxNo)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Older databases are looked for only in the folder that holds the target
                // database.
                var directory = Path.GetDirectoryName(_target.DatabasePath);
                var sources = SqliteDatabasePathResolver.EnumerateSourceDatabases(
                    directory,
                    cashBoxNo);

                // Sources counts every database found, including skipped and failed ones.
                _summary.Sources = sources.Count;

                foreach (var source in sources)
                {
                    ImportSource(source);
                }
            }
            catch (Exception ex)
            {
                // Дозаливку лучше пропустить, чем не дать запуститься: плагин обязан
                // подняться на пустой базе.
                _logger?.Warn(
                    "ImportFromPreviousDatabases :: дозаливка прервана | " +
                    "Message=" + ex.Message,
                    null);
            }

            _logger?.Info(
                $"{LogPrefix} :: готово | " +
                $"CashBoxNo={cashBoxNo} Sources={_summary.Sources} " +
                $"Imported={_summary.Imported} Skipped={_summary.Skipped} " +
                $"Failed={_summary.Failed} FiscalResult +{_summary.FiscalResultInserted} " +
                $"Prepayment +{_summary.PrepaymentInserted} " +
                $"(обновлено {_summary.PrepaymentUpdated}) " +
                $"RequestCache +{_summary.RequestCacheInserted} " +
                $"Dlq +{_summary.DlqInserted} " +
                $"DurationMs={stopwatch.ElapsedMilliseconds}",
                null);
        }

        private void ImportSource(SourceDatabase source)
        {
            var stopwatch = Stopwatch.StartNew();
            // Zero size and DateTime.MinValue stay in place if reading the fingerprint throws, so
            // the failure log can still be written.
            long size = 0L;
            DateTime lastWriteUtc = DateTime.MinValue;

            try
            {
                // The fingerprint is size plus last write time, counting the -wal file. A
                // 40960-byte database with an 8192-byte -wal gives size 49152 and the later of the
                // two times.
                ReadFingerprint(source.Path, out size, out lastWriteUtc);
                // Both "Success" and "Failed" skip the source, so a file that failed once is
                // retried only after its size or write time changes.
                var previousStatus = FindPreviousStatus(source.Path, size, lastWriteUtc);

                if (previousStatus != null)
                {
                    _summary.Skipped++;
                    var reason = previousStatus == "Success"
                        ? "уже залит"
                        : "ранее не прочитан";
                    _logger?.Info(
                        $"{LogPrefix} :: Source={source.Path} Version={source.PluginVersion} " +
                        $"skipped ({reason}, не менялся)",
                        null);
                    return;
                }

                FiscalResultCache[] fiscalResults;
                PrepaymentFiscalOperation[] prepayments;
                RequestCache[] pending;
                DeadLetterQueue[] deadLetters;
                // Rows are read from the snapshot's path, not from the source file, and that
                // context is disposed before the target transaction opens.
                using (var snapshot = SqliteFileSnapshot.Create(source.Path))
                using (var sourceContext = DbContext.OpenFile(_logger, snapshot.Path))
                {
                    fiscalResults = sourceContext.FiscalResultCacheTable
                        .OrderBy(x => x.Id).ToArray();
                    prepayments = sourceContext.PrepaymentFiscalOperationTable
                        .OrderBy(x => x.Id).ToArray();
                    // Непереданные заявки: фискальный результат, если он уже есть,
                    // фронт видел и так, если нет — попадает новому плагину в очередь
                    pending = sourceContext.RequestCacheTable
                        .Where(x => x.IsSent == false)
                        .OrderBy(x => x.Id).ToArray();
                    deadLetters = sourceContext.DeadLetterQueueTable
                        .OrderBy(x => x.Id).ToArray();
                }

                // The key caches load once and serve every source, so a row repeated across two
                // older databases is inserted only once.
                EnsureTargetKeysLoaded();
                var stats = new ImportStats();

                // Any failure resets the caches and rethrows to the outer catch, which counts the
                // source as failed.
                try
                {
                    using (var transaction = _target.BeginTransaction())
                    {
                        MergeFiscalResults(fiscalResults, stats);
                        MergePrepayments(prepayments, stats);
                        MergePendingRequests(pending, stats);
                        MergeDeadLetters(deadLetters, stats);

                        // The success log row is in the same transaction as the merged data, so
                        // they commit or roll back together.
                        _target.Insert(new ImportLog
                        {
                            SourcePath = source.Path,
                            SourceSize = size,
                            SourceLastWriteUtc = lastWriteUtc,
                            ImportedDateTime = DateTime.Now,
                            FiscalResultCount = stats.FiscalResultInserted,
                            PrepaymentCount = stats.PrepaymentInserted,
                            RequestCacheCount = stats.RequestCacheInserted,
                            DlqCount = stats.DlqInserted,
                            Status = "Success"
                        });

                        transaction.Commit();
                    }
                }
                catch
                {
                    // Кэш ключей трогался внутри транзакции, при откате залитого в нее
                    // строка должна снова залиться при следующем источнике
                    ResetTargetKeys();
                    throw;
                }

                // Totals are added only after commit, so a rolled-back source adds nothing but a
                // Failed count.
                _summary.Imported++;
                _summary.FiscalResultInserted += stats.FiscalResultInserted;
                _summary.PrepaymentInserted += stats.PrepaymentInserted;
                _summary.PrepaymentUpdated += stats.PrepaymentUpdated;
                _summary.RequestCacheInserted += stats.RequestCacheInserted;
                _summary.DlqInserted += stats.DlqInserted;

                _logger?.Info(
                    $"{LogPrefix} :: Source={source.Path} Version={source.PluginVersion} " +
                    $"FiscalResult +{stats.FiscalResultInserted} " +
                    $"(обновлено {stats.FiscalResultUpdated}, " +
                    $"пропущено {stats.FiscalResultSkipped}) " +
                    $"Prepayment +{stats.PrepaymentInserted} " +
                    $"(обновлено {stats.PrepaymentUpdated}, " +
                    $"пропущено {stats.PrepaymentSkipped}) " +
                    $"RequestCache +{stats.RequestCacheInserted} " +
                    $"(пропущено {stats.RequestCacheSkipped}) " +
                    $"Dlq +{stats.DlqInserted} (пропущено {stats.DlqSkipped}) " +
                    $"DurationMs={stopwatch.ElapsedMilliseconds}",
                    null);
            }
            catch (Exception ex)
            {
                _summary.Failed++;
                _logger?.Warn(
                    $"{LogPrefix} :: источник не залит | " +
                    $"Source={source.Path} Version={source.PluginVersion} " +
                    $"Message={ex.Message}",
                    null);
                // The transaction is already disposed here, so the failure log row is written on
                // its own.
                TryWriteFailure(source.Path, size, lastWriteUtc, ex);
            }
        }

        private void EnsureTargetKeysLoaded()
        {
            if (_fiscalResults != null)
            {
                return;
            }

            // Keys compare ordinally, which means case-sensitive and exact. When the target
            // already holds two rows with one key, the later one read stays in the cache.
            _fiscalResults = new Dictionary<string, FiscalResultCache>(StringComparer.Ordinal);
            foreach (var row in _target.FiscalResultCacheTable.AsEnumerable())
            {
                _fiscalResults[FiscalResultKey(row)] = row;
            }

            _prepayments = new Dictionary<string, PrepaymentFiscalOperation>(StringComparer.Ordinal);
            foreach (var row in _target.PrepaymentFiscalOperationTable.AsEnumerable())
            {
                _prepayments[PrepaymentKey(row)] = row;
            }

            _requestKeys = new HashSet<string>(
                _target.RequestCacheTable.AsEnumerable().Select(RequestCacheKey),
                StringComparer.Ordinal);
            _deadLetterKeys = new HashSet<string>(
                _target.DeadLetterQueueTable.AsEnumerable().Select(DeadLetterKey),
                StringComparer.Ordinal);
        }

        private void ResetTargetKeys()
        {
            _fiscalResults = null;
            _prepayments = null;
            _requestKeys = null;
            _deadLetterKeys = null;
        }

        private void MergeFiscalResults(FiscalResultCache[] rows, ImportStats stats)
        {
            foreach (var row in rows)
            {
                var key = FiscalResultKey(row);
                if (_fiscalResults.TryGetValue(key, out var existing))
                {
                    // Финальный результат из источника заменяет нефинальный
                    if (row.IsFinal && !existing.IsFinal)
                    {
                        _target.FiscalResultCacheTable
                            .Where(x => x.Id == existing.Id)
                            .Set(x => x.IsFinal, true)
                            .Set(x => x.CheckNumber, row.CheckNumber)
                            .Set(x => x.TicketUrl, row.TicketUrl)
                            .Set(x => x.TicketPrintUrl, row.TicketPrintUrl)
                            .Set(x => x.ShiftNumber, row.ShiftNumber)
                            .Set(x => x.DateTime, row.DateTime)
                            .Set(x => x.OfflineMode, row.OfflineMode)
                            .Set(x => x.ResponseJson, row.ResponseJson)
                            .Set(x => x.UpdatedDateTime, row.UpdatedDateTime)
                            .Update();

                        // The cached row is marked too, so a later source with the same final
                        // result counts as skipped.
                        existing.IsFinal = true;
                        stats.FiscalResultUpdated++;
                    }
                    else
                    {
                        stats.FiscalResultSkipped++;
                    }

                    continue;
                }

                // The new target identity replaces the source Id, so a later update for this key
                // goes to the right target row.
                row.Id = _target.InsertWithInt32Identity(row);
                _fiscalResults[key] = row;
                stats.FiscalResultInserted++;
            }
        }

        private void MergePrepayments(PrepaymentFiscalOperation[] rows, ImportStats stats)
        {
            foreach (var row in rows)
            {
                var key = PrepaymentKey(row);
                if (_prepayments.TryGetValue(key, out var existing))
                {
                    // Возврат из источника дописывается в уже залитую строку
                    if (row.IsRefund && !existing.IsRefund)
                    {
                        _target.PrepaymentFiscalOperationTable
                            .Where(x => x.Id == existing.Id)
                            .Set(x => x.IsRefund, true)
                            .Set(x => x.ProcessState, row.ProcessState)
                            .Set(x => x.ResponseJson, row.ResponseJson)
                            .Set(x => x.UpdatedDateTime, row.UpdatedDateTime)
                            .Update();

                        // The cached row is marked so later sources do not apply the refund again.
                        existing.IsRefund = true;
                        stats.PrepaymentUpdated++;
                    }
                    else
                    {
                        stats.PrepaymentSkipped++;
                    }

                    continue;
                }

                row.Id = _target.InsertWithInt32Identity(row);
                _prepayments[key] = row;
                stats.PrepaymentInserted++;
            }
        }

        private void MergePendingRequests(RequestCache[] rows, ImportStats stats)
        {
            // This is built from the key cache after MergeFiscalResults, so final results just
            // merged from the same source already count. Merging requests first would let already
            // fiscalised requests back into the queue.
            var doneCorrelationIds = new HashSet<string>(
                _fiscalResults.Values
                    .Where(x => x.IsFinal &&
                           !string.IsNullOrWhiteSpace(x.ExternalCheckNumber))
                    .Select(x => x.ExternalCheckNumber),
                StringComparer.Ordinal);

            foreach (var row in rows)
            {
                // A request already done is skipped without adding its key; any other request adds
                // its key here, so later duplicates are skipped.
                if ((!string.IsNullOrWhiteSpace(row.CorrelationId) &&
                     doneCorrelationIds.Contains(row.CorrelationId)) ||
                    !_requestKeys.Add(RequestCacheKey(row)))
                {
                    stats.RequestCacheSkipped++;
                    continue;
                }

                // The source Id is cleared before insert. It is not read back because these rows
                // are never updated during the merge.
                row.Id = 0;
                _target.Insert(row);
                stats.RequestCacheInserted++;
            }
        }

        private void MergeDeadLetters(DeadLetterQueue[] rows, ImportStats stats)
        {
            foreach (var row in rows)
            {
                if (!_deadLetterKeys.Add(DeadLetterKey(row)))
                {
                    stats.DlqSkipped++;
                    continue;
                }

                row.Id = 0;
                _target.Insert(row);
                stats.DlqInserted++;
            }
        }

        // Без внешнего номера ключ собирается из кассы, номера чека и признака возврата
        internal static string FiscalResultKey(FiscalResultCache row)
        {
            if (string.IsNullOrWhiteSpace(row.ExternalCheckNumber))
            {
                // The "K" and "E" prefixes keep the two key forms from colliding. Without an
                // external number the key reads like "K|cashbox|check|refund flag".
                return "K|" + row.CashboxUniqueNumber + "|" + row.CheckNumber + "|" + row.Refund;
            }

            return "E|" + row.ExternalCheckNumber;
        }

        // Продажа и возврат одной предоплаты различаются типом операции
        internal static string PrepaymentKey(PrepaymentFiscalOperation row)
        {
            if (string.IsNullOrWhiteSpace(row.ExternalCheckNumber))
            {
                // Without an external number, the creation time in ticks is part of the key, so
                // operations differing only in that time stay distinct.
                return "K|" + Format(row.OrderId) + "|" + Format(row.PrepaymentId) +
                       "|" + ((int)row.FlowType) + "|" + row.CreatedDateTime.Ticks;
            }

            return "E|" + row.ExternalCheckNumber + "|" + ((int)row.FlowType);
        }

        internal static string RequestCacheKey(RequestCache row)
        {
            if (string.IsNullOrWhiteSpace(row.CorrelationId))
            {
                // A missing flow type leaves an empty last segment, which differs from any numeric
                // flow type.
                return "K|" + Format(row.OrderId) + "|" + Format(row.ChequeId) +
                       "|" + Format(row.PrepaymentId) + "|" + row.Refund + "|" +
                       (row.FlowType.HasValue ? ((int)row.FlowType.Value).ToString() : string.Empty);
            }

            return "C|" + row.CorrelationId;
        }

        internal static string DeadLetterKey(DeadLetterQueue row)
        {
            // All three fields must match for a dead letter to count as a duplicate.
            return row.SourceRequestId + "|" + row.ExternalCheckNumber + "|" +
                   row.CreatedDateTime.Ticks;
        }

        private static string Format(Guid? value)
        {
            // "N" gives 32 hex digits without hyphens; null gives an empty string.
            return value.HasValue ? value.Value.ToString("N") : string.Empty;
        }

        private static void ReadFingerprint(string path, out long size, out DateTime lastWriteUtc)
        {
            var fileInfo = new FileInfo(path);
            size = fileInfo.Length;
            lastWriteUtc = fileInfo.LastWriteTimeUtc;

            // Изменения в режиме WAL лежат в -wal до чекпоинта
            var walInfo = new FileInfo(path + "-wal");
            // Without a -wal file, the main file alone is the fingerprint.
            if (!walInfo.Exists)
            {
                return;
            }

            size += walInfo.Length;
            if (walInfo.LastWriteTimeUtc > lastWriteUtc)
            {
                lastWriteUtc = walInfo.LastWriteTimeUtc;
            }
        }

        // Время из журнала приводится к UTC: Local переводится, остальное считается UTC.
        // Совпадением считается расхождение меньше миллисекунды.
        private string FindPreviousStatus(string path, long size, DateTime lastWriteUtc)
        {
            // Path and size must match exactly in the query. Write times are compared in memory
            // after conversion to UTC.
            var statuses = _target.GetTable<ImportLog>()
                .Where(x => x.SourcePath == path && x.SourceSize == size)
                .AsEnumerable()
                .Where(x => Math.Abs((AsUtc(x.SourceLastWriteUtc) - lastWriteUtc).TotalMilliseconds) < 1.0)
                .Select(x => x.Status)
                .ToArray();

            // Успешная дозаливка перевешивает записанные позднее аварийные попытки
            if (statuses.Contains("Success"))
            {
                return "Success";
            }

            return statuses.Contains("Failed") ? "Failed" : null;
        }

        private static DateTime AsUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        // Если журнал ошибки записать не удалось, остается только предупреждение
        private void TryWriteFailure(string path, long size, DateTime lastWriteUtc, Exception error)
        {
            try
            {
                _target.Insert(new ImportLog
                {
                    SourcePath = path,
                    SourceSize = size,
                    SourceLastWriteUtc = lastWriteUtc,
                    ImportedDateTime = DateTime.Now,
                    Status = "Failed",
                    Error = error.ToString()
                });
            }
            catch (Exception ex)
            {
                _logger?.Warn(
                    "ImportFromPreviousDatabases :: не записан журнал ошибки | " +
                    $"Source={path} Message={ex.Message}",
                    null);
            }
        }
    }
}
