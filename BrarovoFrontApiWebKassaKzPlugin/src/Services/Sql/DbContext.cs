/*
 * Maps one SQLite file per cash box through linq2db and keeps its tables: shifts, schema version,
 * connection data, request cache, fiscal result cache, the prepayment fiscal operation journal,
 * the dead letter queue, the receipt context cache and the import log. The public constructor
 * resolves the file from the plugin data storage directory and the cash box number. OpenFile and
 * CreateForTests take a full path and also build the schema, which EnsureDatabaseCreated does by
 * creating missing tables, adding missing columns, creating indexes and writing the version row.
 * Every data method wraps its work in ExecuteDatabaseOperation, which runs the lambda in a
 * transaction with up to three attempts. The queries combine the request cache, the prepayment
 * journal, the dead letter queue and the fiscal results to report undelivered cheques, refunds and
 * repeat closings of an order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Data.Common;
using System.Linq;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Brarovo.Front.Api.WebKassaKzPlugin.Helpers;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    /// <summary>
    /// dbcontext
    /// </summary>
    internal class DbContext : DataConnection, IDisposable
    {
        /// <summary>
        /// The _logger.
        /// </summary>
        private readonly IPluginLogger _logger;

        /// <summary>
        /// Полный путь к используемому файлу SQLite (для логов и диагностики).
        /// </summary>
        private readonly string _databasePath;

        /// <summary>
        /// Gets the shift table.
        /// </summary>
        public ITable<Shift> ShiftTable => this.GetTable<Shift>();

        /// <summary>
        /// Gets the version table.
        /// </summary>
        public ITable<VersionDb> VersionTable => this.GetTable<VersionDb>();

        /// <summary>
        /// Gets the connection data table.
        /// </summary>
        public ITable<ConnectionData> ConnectionDataTable => this.GetTable<ConnectionData>();

        /// <summary>
        /// Gets the request cache table.
        /// </summary>
        public ITable<RequestCache> RequestCacheTable => this.GetTable<RequestCache>();

        /// <summary>
        /// Кэш последних ответов kkm/check / kkm/refund.
        /// </summary>
        public ITable<FiscalResultCache> FiscalResultCacheTable => this.GetTable<FiscalResultCache>();

        /// <summary>
        /// Транзакционный журнал этапов фискализации предоплат кассы, обслуживаемой этим local DB.
        /// </summary>
        public ITable<PrepaymentFiscalOperation> PrepaymentFiscalOperationTable => this.GetTable<PrepaymentFiscalOperation>();

        /// <summary>
        /// Dead letter rows are never counted as pending: GetUndeliveredPrepaymentCheques and
        /// GetUndeliveredSaleCheques append their external check numbers to the lost list.
        /// </summary>
        public ITable<DeadLetterQueue> DeadLetterQueueTable => this.GetTable<DeadLetterQueue>();

        /// <summary>
        /// Локальный контекст чека по кассе (UniqueNumber).
        /// </summary>
        public ITable<ReceiptContextCache> ReceiptContextCacheTable => this.GetTable<ReceiptContextCache>();

        /// <summary>
        /// Журнал старта и финала applier ComboImport (идемпотентность по пути файла).
        /// </summary>
        public ITable<ImportLog> ImportLogTable => this.GetTable<ImportLog>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DbContext"/> class.
        /// </summary>
        /// <param name="logger">IPluginLogger logger.</param>
        /// <param name="cashBoxNo">Номер RMS (имя файла WKO-x.sqlite).</param>
        /// <param name="pluginContext">PluginContext pluginContext.</param>
        public DbContext(IPluginLogger logger, string cashBoxNo, IPluginContext pluginContext)
            : base(new DataOptions().UseSQLite(
                $"Data Source={GetDbPath(cashBoxNo, pluginContext)};Version=3;Mode=ReadWriteCreate;Cache=Private;Foreign Keys=True;journal_mode=WAL;"))
        {
            // C# runs the base initializer first, so the connection options already exist when the
            // null logger check throws.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The path is resolved a second time because the base initializer cannot store it in a
            // field; both calls pass the same arguments to the resolver.
            _databasePath = GetDbPath(cashBoxNo, pluginContext);
            _logger.Debug($"DbContext :: подключение к базе кассы '{cashBoxNo}' | Путь={_databasePath}");
            // This constructor does not call EnsureDatabaseCreated. Only the file-path constructor
            // below builds the schema itself.
            ApplyConnectionPragmas();
        }

        /// <summary>
        /// Создаёт контекст над одним файлом SQLite (для тестов и диагностики).
        /// </summary>
        internal static DbContext CreateForTests(IPluginLogger logger, string sqliteDatabaseFullPath)
        {
            // Does exactly what OpenFile does; the separate name only marks the test entry point.
            return OpenFile(logger, sqliteDatabaseFullPath);
        }

        /// <summary>
        /// Открывает контекст над произвольным файлом SQLite.
        /// </summary>
        internal static DbContext OpenFile(IPluginLogger logger, string sqliteDatabaseFullPath)
        {
            // An empty or whitespace-only path is rejected with ArgumentNullException as well, not
            // only a null one.
            if (string.IsNullOrWhiteSpace(sqliteDatabaseFullPath))
            {
                throw new ArgumentNullException(nameof(sqliteDatabaseFullPath));
            }

            // The int argument 1 selects the private constructor, whose signature then differs
            // from the public (logger, string, IPluginContext) one.
            return new DbContext(logger, sqliteDatabaseFullPath, testConstructorSentinel: 1);
        }

        /// <summary>
        /// Полный путь к файлу БД (для тестов и логов).
        /// </summary>
        internal string DatabasePath => _databasePath;

        /// <summary>
        /// This file-path constructor takes the path as given and builds or upgrades the schema at
        /// once, unlike the public constructor.
        /// </summary>
        private DbContext(IPluginLogger logger, string sqliteDatabaseFullPath, int testConstructorSentinel)
            : base(new DataOptions().UseSQLite(
                $"Data Source={sqliteDatabaseFullPath};Version=3;Mode=ReadWriteCreate;Cache=Private;Foreign Keys=True;journal_mode=WAL;"))
        {
            // OpenFile is the only caller shown, and it always passes 1; any other value throws
            // before the logger is checked.
            if (testConstructorSentinel != 1)
            {
                throw new ArgumentOutOfRangeException(nameof(testConstructorSentinel));
            }

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _databasePath = sqliteDatabaseFullPath;
            _logger.Debug($"DbContext (tests) :: путь к базе: {sqliteDatabaseFullPath}");
            ApplyConnectionPragmas();
            EnsureDatabaseCreated();
        }

        /// <summary>
        /// A null pluginContext throws NullReferenceException here, inside the base constructor
        /// call, before the body runs.
        /// </summary>
        private static string GetDbPath(string cashBoxNo, IPluginContext pluginContext) =>
            SqliteDatabasePathResolver.Resolve(
                pluginContext.GetDataStorageDirectoryPath(),
                cashBoxNo);

        /// <summary>
        /// Ожидание блокировки БД при конкурирующих соединениях.
        /// </summary>
        private void ApplyConnectionPragmas()
        {
            // With busy_timeout set to 5000 ms, SQLite retries a locked database for up to five
            // seconds before failing with SQLITE_BUSY, instead of failing at once.
            this.Execute("PRAGMA busy_timeout = 5000;");
        }

        /// <summary>
        /// Проверка и создание базы данных SQLite и таблиц
        /// </summary>
        internal void EnsureDatabaseCreated()
        {
            // Becomes true only when a table is created. UpdateTable's return value is not read,
            // so added columns show only in UpdateTable's own log lines.
            bool updated = false;
            // Проверка и создание таблицы Order
            if (!TableExists<Shift>())
            {
                // A fresh table takes its full column set from the mapping, so it needs no column
                // check.
                this.CreateTable<Shift>();
                updated = true;
            }
            else
            {
                // An existing table keeps its data and only gets the mapped columns it lacks.
                UpdateTable<Shift>();
            }
            // Проверка и создание таблицы VersionDb
            if (!TableExists<VersionDb>())
            {
                this.CreateTable<VersionDb>();
                updated = true;
            }
            else
            {
                UpdateTable<VersionDb>();
            }
            // Проверка и создание таблицы ConnectionData
            if (!TableExists<ConnectionData>())
            {
                this.CreateTable<ConnectionData>();
                updated = true;
            }
            else
            {
                UpdateTable<ConnectionData>();
            }
            // Проверка и создание таблицы RequestData
            if (!TableExists<RequestCache>())
            {
                this.CreateTable<RequestCache>();
                // All index statements use IF NOT EXISTS, so running them on every start is
                // harmless.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_IsSent_Created ON RequestCache(IsSent, CreatedDateTime);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_Order_Prepay_Refund ON RequestCache(OrderId, PrepaymentId, Refund);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_Order_Prepay_Flow ON RequestCache(OrderId, PrepaymentId, FlowType);");
                updated = true;
            }
            else
            {
                UpdateTable<RequestCache>();
                // The same indexes are repeated in the else branch so that a database created
                // before an index existed also gets it.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_IsSent_Created ON RequestCache(IsSent, CreatedDateTime);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_Order_Prepay_Refund ON RequestCache(OrderId, PrepaymentId, Refund);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_Order_Prepay_Flow ON RequestCache(OrderId, PrepaymentId, FlowType);");
            }

            // Кэш последних ответов фискализации (по заказу/внешнему закрытию).
            if (!TableExists<FiscalResultCache>())
            {
                this.CreateTable<FiscalResultCache>();
                // Supports lookups of fiscal results by external check number.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_FiscalResultCache_External ON FiscalResultCache(ExternalCheckNumber);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_FiscalResultCache_Order_Prepay_Refund_Final_Updated ON FiscalResultCache(OrderId, PrepaymentId, Refund, IsFinal, UpdatedDateTime);");
                updated = true;
            }
            else
            {
                UpdateTable<FiscalResultCache>();
                // Repeated for existing tables, as with the request cache.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_FiscalResultCache_External ON FiscalResultCache(ExternalCheckNumber);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_FiscalResultCache_Order_Prepay_Refund_Final_Updated ON FiscalResultCache(OrderId, PrepaymentId, Refund, IsFinal, UpdatedDateTime);");
            }

            if (!TableExists<PrepaymentFiscalOperation>())
            {
                this.CreateTable<PrepaymentFiscalOperation>();
                // The first index matches the (OrderId, ChequeId, PrepaymentId, FlowType,
                // ProcessState) filters; the third serves the ExternalCheckNumber and FlowType
                // lookup in UpsertPrepaymentFiscalOperation.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_Order_Cheque_Prepay_Flow_State ON PrepaymentFiscalOperation(OrderId, ChequeId, PrepaymentId, FlowType, ProcessState);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_Order_Prepay_Refund ON PrepaymentFiscalOperation(OrderId, PrepaymentId, IsRefund);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_External_Flow ON PrepaymentFiscalOperation(ExternalCheckNumber, FlowType);");
                updated = true;
            }
            else
            {
                UpdateTable<PrepaymentFiscalOperation>();
                // Repeated for existing tables.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_Order_Cheque_Prepay_Flow_State ON PrepaymentFiscalOperation(OrderId, ChequeId, PrepaymentId, FlowType, ProcessState);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_Order_Prepay_Refund ON PrepaymentFiscalOperation(OrderId, PrepaymentId, IsRefund);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_External_Flow ON PrepaymentFiscalOperation(ExternalCheckNumber, FlowType);");
            }

            if (!TableExists<DeadLetterQueue>())
            {
                this.CreateTable<DeadLetterQueue>();
                // Serves scans of dead letters by time and error code.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_DeadLetterQueue_Created_Error ON DeadLetterQueue(CreatedDateTime, ErrorCode);");
                updated = true;
            }
            else
            {
                UpdateTable<DeadLetterQueue>();
                // Repeated for existing tables.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_DeadLetterQueue_Created_Error ON DeadLetterQueue(CreatedDateTime, ErrorCode);");
            }

            if (!TableExists<ReceiptContextCache>())
            {
                this.CreateTable<ReceiptContextCache>();
                // The unique index allows one cache row per cash box, which
                // UpsertReceiptContextMerge relies on when it reads the row with FirstOrDefault.
                // If an existing table already holds duplicates, SQLite refuses to create the
                // index and the statement throws.
                this.Execute("CREATE UNIQUE INDEX IF NOT EXISTS idx_ReceiptContextCache_Cashbox ON ReceiptContextCache(CashboxUniqueNumber);");
                updated = true;
            }
            else
            {
                UpdateTable<ReceiptContextCache>();
                // On an existing table with duplicate CashboxUniqueNumber values, this throws and
                // stops the schema check.
                this.Execute("CREATE UNIQUE INDEX IF NOT EXISTS idx_ReceiptContextCache_Cashbox ON ReceiptContextCache(CashboxUniqueNumber);");
            }

            if (!TableExists<ImportLog>())
            {
                this.CreateTable<ImportLog>();
                // Serves ImportLog lookups by SourcePath and Status.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_ImportLog_Source ON ImportLog(SourcePath, Status);");
                updated = true;
            }
            else
            {
                UpdateTable<ImportLog>();
                // Repeated for existing tables.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_ImportLog_Source ON ImportLog(SourcePath, Status);");
            }

            // Обновление или добавление записи в VersionDb
            VersionTable.InsertOrUpdate(
                () => new VersionDb { Version = braratroExtensions.VersionDb },
                x => new VersionDb { Version = braratroExtensions.VersionDb },
                () => new VersionDb { Id = 1 });
            // Before this log line, InsertOrUpdate keyed on Id 1 inserts the version row on a
            // fresh database or overwrites its Version, so row 1 always holds
            // braratroExtensions.VersionDb afterwards.
            _logger.Info($"DbContext.EnsureDatabaseCreated :: схема проверена | Provider={DataProvider.Name} Updated={updated} Version={braratroExtensions.VersionDb}");
        }

        /// <summary>
        /// Метод для обновления структуры таблицы, если отсутствуют колонки
        /// </summary>
        private bool UpdateTable<T>() where T : class
        {
            // Set to true when at least one column is added.
            bool changed = false;
            // Any failure is logged and rethrown, so EnsureDatabaseCreated stops at the first
            // table that cannot be upgraded.
            try
            {
                // Получаем дескриптор сущности для типа T
                var entityDescriptor = MappingSchema.GetEntityDescriptor(typeof(T));

                // Получаем имя таблицы
                var tableName = this.GetTable<T>().TableName;

                foreach (var column in entityDescriptor.Columns)
                {
                    var columnName = column.ColumnName;
                    var columnType = GetSQLiteDataType(column);
                    var isNullable = IsNullableType(column.MemberType);
                    // SQLite refuses to add a NOT NULL column without a non-null default, so
                    // non-nullable members get one. Example: an int member becomes "INTEGER NOT
                    // NULL DEFAULT 0", a DateTime? member becomes just "DATETIME".
                    var defaultValueClause = isNullable ? "" : $" NOT NULL DEFAULT {GetSQLiteDefaultValue(column)}";

                    // Проверяем наличие колонки в таблице
                    var columnExists = this.Execute<int>($@"
                SELECT COUNT(*)
                FROM pragma_table_info('{tableName}')
                WHERE name = '{columnName}'") > 0;

                    // Rows that already exist get the default value in the new column.
                    if (!columnExists)
                    {
                        // Добавляем отсутствующую колонку
                        this.Execute($"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType}{defaultValueClause};");
                        // The column is logged as soon as it is added, so a later failure in the
                        // loop still leaves earlier columns logged.
                        changed = true;
                        _logger.Info($"DbContext.UpdateTable :: добавлена колонка | Table={tableName} Column={columnName} Type={columnType}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs through the static PluginContext.Log rather than _logger, then rethrows the
                // original exception.
                PluginContext.Log.Error($" :: {ex.Message}", ex);
                throw;
            }

            // Returns true when at least one column was added.
            return changed;
        }

        /// <summary>
        /// Проверяет, является ли тип nullable.
        /// </summary>
        private bool IsNullableType(Type type)
        {
            // Only string and Nullable<T> count as nullable. Any other class type, such as byte[],
            // is treated as non-nullable and gets NOT NULL with a default.
            return type == typeof(string) || Nullable.GetUnderlyingType(type) != null;
        }

        /// <summary>
        /// Получает тип данных для SQLite на основе типа колонки.
        /// </summary>
        private string GetSQLiteDataType(ColumnDescriptor column)
        {
            // Removing Nullable first makes int? map like int.
            var type = Nullable.GetUnderlyingType(column.MemberType) ?? column.MemberType; // Учитываем nullable типы

            // Only int and long map to INTEGER here. Other integer types such as short or byte are
            // not listed and fall through to TEXT.
            if (type == typeof(int) || type == typeof(long))
                return "INTEGER";
            if (type == typeof(bool))
                return "BOOLEAN";
            if (type == typeof(DateTime))
                return "DATETIME";
            if (type == typeof(Guid))
                return "TEXT"; // Для UUID лучше использовать TEXT
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
                return "DECIMAL";
            // SQLite gives both TEXT and NVARCHAR text affinity; the choice only changes the
            // declared type name.
            if (type == typeof(string))
                return column.DataType == DataType.Text ? "TEXT" : "NVARCHAR";
            // Enums are checked after the exact type matches and are stored as their numeric
            // values.
            if (type.IsEnum)
                return "INTEGER"; // Перечисления обычно хранятся как целые числа
            // Any type not matched above is declared as TEXT.
            return "TEXT";
        }

        /// <summary>
        /// Получает значение по умолчанию для типа колонки.
        /// </summary>
        private string GetSQLiteDefaultValue(ColumnDescriptor column)
        {
            var type = Nullable.GetUnderlyingType(column.MemberType) ?? column.MemberType; // Учитываем nullable типы

            // Rows that existed before the column was added read this minimum date.
            if (type == typeof(DateTime))
                return "'0001-01-01 00:00:00'"; // Минимальная дата в SQLite
            // Guid columns default to Guid.Empty, quoted in its string form.
            if (type == typeof(Guid))
                return $"'{Guid.Empty}'"; // Пустой UUID
            if (type == typeof(string))
                return "''"; // Пустая строка
            // bool defaults to 0 (false), and enums default to their 0 value.
            return "0"; // Для int, bool, decimal и других числовых типов
        }

        /// <summary>
        /// Проверяет, существует ли таблица для указанного типа сущности.
        /// </summary>
        private bool TableExists<T>() where T : class
        {
            try
            {
                // Uses the mapped table name, so a name set by mapping attributes is honored
                // rather than the CLR type name.
                var tableName = MappingSchema.GetEntityDescriptor(typeof(T)).Name.Name;
                string sql = @"SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName";
                // No matching row yields null from FirstOrDefault, which counts as the table not
                // existing.
                return !string.IsNullOrEmpty(this.Query<string>(sql, new { tableName }).FirstOrDefault());
            }
            catch (Exception ex)
            {
                // Logged without the exception object and then rethrown, so the schema check
                // stops.
                PluginContext.Log.Error($"Ошибка при проверке существования таблицы {typeof(T).Name}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Освобождает ресурсы и закрывает соединение с базой данных.
        /// </summary>
        public void Dispose()
        {
            // Closes the connection held by DataConnection.
            base.Dispose(); // Закрывает соединение с базой данных
            // Suppresses finalization of this instance.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Выполняет операцию с базой данных с поддержкой транзакций и механизма повторных попыток.
        /// Если операция не удается после нескольких попыток, выбрасывается исключение.
        /// </summary>
        /// <typeparam name="T">Тип возвращаемого значения операции</typeparam>
        /// <param name="func">Функция, содержащая операцию с базой данных</param>
        /// <returns>Результат выполнения операции</returns>
        /// <exception cref="Exception">Если все попытки выполнения операции не удались</exception>
        private T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            // Frame 1 is the method that called this helper, such as OpenShift. Its name is used
            // only in log lines.
            var frame = new StackTrace().GetFrame(1);
            string callerName = frame.GetMethod().Name;

            T result = default;
            int i = 0;
            // Each operation gets three attempts in total, not three retries after the first.
            int maxRetries = 3;
            Exception lastException = null;

            // The outer catch handles exceptions that escape the loop itself, for example from
            // logging.
            try
            {
                while (i < maxRetries)
                {
                    try
                    {
                        // Each attempt runs in its own transaction, or inside the caller's
                        // when one is already open (a nested operation). If func throws, the
                        // transaction is disposed without Commit and rolls back, so a failed
                        // attempt leaves none of its writes behind. func may run up to three
                        // times, so anything it does outside the database happens again on each
                        // retry.
                        using (var transaction = Transaction == null ? BeginTransaction() : null)
                        {
                            _logger.Trace($"Sql.{callerName} :: начало.");
                            result = func();
                            // When the call joined a caller's transaction, transaction is null, so
                            // nothing commits here and the outer operation commits or rolls back
                            // everything.
                            transaction?.Commit();
                            _logger.Trace($"Sql.{callerName} :: завершено.");
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                        _logger.Error($"Sql.{callerName} :: попытка {i + 1} операции с базой не удалась: {ExceptionMessages(ex)}");
                        // Retry timing: attempt 1 fails, so i=1 and the thread sleeps 100 ms;
                        // attempt 2 fails, i=2, sleep 200 ms; attempt 3 fails, i=3 and the loop
                        // breaks without sleeping. That gives at most 300 ms of waiting.
                        i++;

                        if (i >= maxRetries)
                        {
                            _logger.Error($"Sql.{callerName} :: все попытки не удались.");
                            break;
                        }

                        // Thread.Sleep blocks the calling thread during the wait.
                        System.Threading.Thread.Sleep(100 * i); // нарастающая задержка
                    }
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.Error($"Sql.{callerName} :: ошибка базы данных: {ExceptionMessages(ex)}");
            }

            if (lastException != null)
            {
                // Rethrows the last attempt's exception; because it uses throw with a variable,
                // the stack trace restarts at this line.
                throw lastException;
            }

            return result;
        }

        /// <summary>
        /// Рекурсивно собирает все сообщения из исключения и его вложенных исключений
        /// </summary>
        /// <param name="ex">Исключение для анализа</param>
        /// <returns>Строка со всеми сообщениями</returns>
        private static string ExceptionMessages(Exception ex)
        {
            // Builds the text recursively. For an exception A with inner B, the result is
            // A.ToString() + "  " + B.ToString().
            if (ex.InnerException == null)
                return ex.ToString();

            return ex.ToString() + "  " + ExceptionMessages(ex.InnerException);
        }

        /// <summary>
        /// Методы для работы с таблицей Shift
        /// </summary>
        public void OpenShift(string cashier)
        {
            // ClearSentRequestCache finds the transaction opened here and joins it, so deleting
            // sent requests and inserting the shift commit together or roll back together.
            ExecuteDatabaseOperation<object>(() =>
            {
                // Old successful responses must never become a fallback for the newly opened shift.
                ClearSentRequestCache();
                // A null Closed and ClosedCashier mark the shift as open. Opened uses local time.
                this.Insert(new Shift
                {
                    Opened = DateTime.Now,
                    Closed = null,
                    OpenedCashier = cashier,
                    ClosedCashier = null
                });

                // The object type argument only satisfies the generic helper; null is discarded.
                return null;
            });
        }

        /// <summary>
        /// Методы для работы с таблицей RequestData
        /// </summary>
        public void ClearSentRequestCache()
        {
            // When called alone this runs in its own transaction; from OpenShift it joins the
            // caller's.
            ExecuteDatabaseOperation<object>(() =>
            {
                // Только успешные запросы удаляем; ожидающие (IsSent = false) должны оставаться.

                RequestCacheTable.Where(x => x.IsSent).Delete();

                // Rows with IsSent false stay queued for delivery.
                return null;
            });
        }


        /// <summary>
        /// Создаёт или обновляет транзакционную запись этапа кэширования фискальной операции по внешнему номеру чека.
        /// </summary>
        public void UpsertPrepaymentFiscalOperation(PrepaymentFiscalOperation operation)
        {
            ExecuteDatabaseOperation<object>(() =>
            {
                // Because the check is inside the retried lambda, a null operation is logged and
                // retried three times before ArgumentNullException reaches the caller.
                if (operation == null)
                {
                    throw new ArgumentNullException(nameof(operation));
                }

                _logger.Trace($"DbContext.UpsertPrepaymentFiscalOperation :: начало | ExternalCheckNumber={operation.ExternalCheckNumber} OrderId={operation.OrderId} ChequeId={operation.ChequeId} PrepaymentId={operation.PrepaymentId} FlowType={operation.FlowType} State={operation.ProcessState} IsRefund={operation.IsRefund}");

                var now = DateTime.Now;
                // Rows are keyed by ExternalCheckNumber together with FlowType, so the same check
                // number under another flow type is a separate row.
                var existing = PrepaymentFiscalOperationTable
                    .FirstOrDefault(x => x.ExternalCheckNumber == operation.ExternalCheckNumber && x.FlowType == operation.FlowType);

                if (existing == null)
                {
                    // A CreatedDateTime set by the caller is kept; only the default value is
                    // replaced with now. These writes change the caller's object.
                    operation.CreatedDateTime = operation.CreatedDateTime == default ? now : operation.CreatedDateTime;
                    operation.UpdatedDateTime = now;
                    this.Insert(operation);
                    _logger.Trace($"DbContext.UpsertPrepaymentFiscalOperation :: вставка | ExternalCheckNumber={operation.ExternalCheckNumber} FlowType={operation.FlowType}");
                    return null;
                }

                // The update overwrites every listed column, including the JSON fields even when
                // they are null. ExternalCheckNumber, FlowType and CreatedDateTime keep their
                // stored values.
                PrepaymentFiscalOperationTable
                    .Where(x => x.Id == existing.Id)
                    .Set(x => x.OrderId, operation.OrderId)
                    .Set(x => x.ChequeId, operation.ChequeId)
                    .Set(x => x.PrepaymentId, operation.PrepaymentId)
                    .Set(x => x.CashSum, operation.CashSum)
                    .Set(x => x.CardSum, operation.CardSum)
                    .Set(x => x.ResultSum, operation.ResultSum)
                    .Set(x => x.ProcessState, operation.ProcessState)
                    .Set(x => x.IsRefund, operation.IsRefund)
                    .Set(x => x.ContainsOrderItems, operation.ContainsOrderItems)
                    .Set(x => x.RequestBodyJson, operation.RequestBodyJson)
                    .Set(x => x.ResponseJson, operation.ResponseJson)
                    .Set(x => x.UpdatedDateTime, now)
                    .Update();
                _logger.Trace($"DbContext.UpsertPrepaymentFiscalOperation :: обновление | Id={existing.Id} ExternalCheckNumber={operation.ExternalCheckNumber} FlowType={operation.FlowType}");
                return null;
            });
        }

        /// <summary>
        /// Возвращает предоплаты заказа, по которым ещё не было успешного возврата.
        /// </summary>
        public PrepaymentFiscalOperation[] GetUnrefundedPrepayments(Guid orderId)
        {
            // Returns payment-flow rows not flagged IsRefund, oldest first, and an empty array
            // when there are none.
            return ExecuteDatabaseOperation(() =>
            {
                _logger.Trace($"DbContext.GetUnrefundedPrepayments :: запрос | OrderId={orderId}");
                var rows = PrepaymentFiscalOperationTable
                    .Where(x => x.OrderId == orderId && x.FlowType == FiscalOperationFlowType.PrepaymentPayment && !x.IsRefund)
                    .OrderBy(x => x.CreatedDateTime)
                    .ToArray();
                _logger.Trace($"DbContext.GetUnrefundedPrepayments :: результат | OrderId={orderId} Count={rows.Length}");
                return rows;
            });
        }

        /// <summary>
        /// Возвращает первую попытку платежа по выбранной предоплате, если она еще не была возвращена.
        /// </summary>
        public PrepaymentFiscalOperation GetUnrefundedPrepayment(Guid orderId, Guid prepaymentId)
        {
            // When several attempts exist for the prepayment, the earliest by CreatedDateTime
            // wins. Returns null when there is none.
            return ExecuteDatabaseOperation(() =>
            {
                _logger.Trace($"DbContext.GetUnrefundedPrepayment :: запрос | OrderId={orderId} PrepaymentId={prepaymentId}");
                var row = PrepaymentFiscalOperationTable
                    .Where(x => x.OrderId == orderId && x.PrepaymentId == prepaymentId && x.FlowType == FiscalOperationFlowType.PrepaymentPayment && !x.IsRefund)
                    .OrderBy(x => x.CreatedDateTime)
                    .FirstOrDefault();
                _logger.Trace($"DbContext.GetUnrefundedPrepayment :: результат | OrderId={orderId} PrepaymentId={prepaymentId} Found={row != null}");
                return row;
            });
        }

        /// <summary>
        /// Неотправленные чеки предоплат заказа: ожидающие доставки и потерянные
        /// (просроченные либо попавшие в очередь мёртвых писем). Возвращённые предоплаты
        /// не учитываются; при заданном <paramref name="prepaymentIds"/> — только перечисленные.
        /// </summary>
        public UndeliveredCheques GetUndeliveredPrepaymentCheques(Guid orderId, IEnumerable<Guid> prepaymentIds = null)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var now = DateTime.Now;
                // A prepayment counts as refunded if it has a PrepaymentRefund row or a payment
                // row flagged IsRefund.
                var refunded = new HashSet<Guid>(
                    PrepaymentFiscalOperationTable
                        .Where(x => x.OrderId == orderId && x.PrepaymentId != null
                                    && (x.FlowType == FiscalOperationFlowType.PrepaymentRefund || x.IsRefund))
                        .Select(x => x.PrepaymentId.Value)
                        .ToArray());
                // A null prepaymentIds applies no filter. An empty collection gives an empty set,
                // so nothing matches and both lists come back empty.
                var expected = prepaymentIds == null ? null : new HashSet<Guid>(prepaymentIds);
                // Rows without a prepayment never match.
                bool Matches(Guid? prepaymentId) => prepaymentId.HasValue
                    && !refunded.Contains(prepaymentId.Value)
                    && (expected == null || expected.Contains(prepaymentId.Value));
                // Only unsent, non-refund requests of this order that carry a prepayment are
                // considered.
                var rows = RequestCacheQueries.NotSent(RequestCacheTable)
                    .Where(x => x.OrderId == orderId && x.PrepaymentId != null && !x.Refund);
                // The pairs are loaded first and then filtered in memory, because Matches uses
                // local HashSets that linq2db cannot translate to SQL.
                string[] MatchingCorrelationIds(System.Linq.IQueryable<RequestCache> items) =>
                    items.Select(x => new { x.CorrelationId, x.PrepaymentId }).ToArray()
                        .Where(x => Matches(x.PrepaymentId)).Select(x => x.CorrelationId).ToArray();
                // Both splits use the same now, captured once, so pending and lost are judged at
                // the same moment.
                var pending = MatchingCorrelationIds(RequestCacheQueries.NotExpired(rows, now));
                var lost = MatchingCorrelationIds(RequestCacheQueries.Expired(rows, now));
                // Чеки из очереди мёртвых писем считаются потерянными, а не ожидающими.
                var dead = DeadLetterQueueTable
                    .Where(x => x.OrderId == orderId && x.PrepaymentId != null && !x.Refund)
                    .Select(x => new { x.ExternalCheckNumber, x.PrepaymentId }).ToArray()
                    .Where(x => Matches(x.PrepaymentId)).Select(x => x.ExternalCheckNumber).ToArray();
                // Lost mixes request correlation ids with dead-letter check numbers. Example:
                // pending ["c1"], expired ["c2"], dead ["X-1"] gives Pending ["c1"] and Lost
                // ["c2", "X-1"].
                var result = new UndeliveredCheques(pending, lost.Concat(dead).ToArray());
                _logger.Trace($"DbContext.GetUndeliveredPrepaymentCheques :: результат | OrderId={orderId} Pending={result.Pending.Length} Lost={result.Lost.Length}");
                return result;
            });
        }

        /// <summary>
        /// Аналог <see cref="GetUndeliveredPrepaymentCheques"/> для продаж: ожидающие
        /// доставки и потерянные финальные чеки заказа.
        /// </summary>
        public UndeliveredCheques GetUndeliveredSaleCheques(Guid orderId)
        {
            // Request cache rows here are selected by the FinalPayment flow type only, while the
            // dead-letter side filters on PrepaymentId null and not Refund.
            return ExecuteDatabaseOperation(() =>
            {
                var now = DateTime.Now;
                var rows = RequestCacheQueries.NotSent(RequestCacheTable)
                    .Where(x => x.OrderId == orderId && x.FlowType == FiscalOperationFlowType.FinalPayment);
                var pending = RequestCacheQueries.NotExpired(rows, now).Select(x => x.CorrelationId).ToArray();
                var lost = RequestCacheQueries.Expired(rows, now).Select(x => x.CorrelationId).ToArray();
                // Очередь мёртвых писем — чек продажи без предоплаты.
                var dead = DeadLetterQueueTable
                    .Where(x => x.OrderId == orderId && x.PrepaymentId == null && !x.Refund)
                    .Select(x => x.ExternalCheckNumber)
                    .ToArray();
                // Lost lists expired correlation ids first, then dead-letter check numbers.
                var result = new UndeliveredCheques(pending, lost.Concat(dead).ToArray());
                _logger.Trace($"DbContext.GetUndeliveredSaleCheques :: результат | OrderId={orderId} Pending={result.Pending.Length} Lost={result.Lost.Length}");
                return result;
            });
        }

        /// <summary>
        /// Возвращает автоматические возвраты предоплат, относящиеся к финальному чеку заказа.
        /// </summary>
        public PrepaymentFiscalOperation[] GetAutoRefundedPrepaymentsForFinalPayment(Guid orderId)
        {
            // Example: payment row "A1" flagged IsRefund and a PrepaymentRefund row
            // "a1-auto-refund" give A1 in the result, since matching ignores case. Payment "B2"
            // flagged IsRefund with no "B2-auto-refund" row is left out.
            return ExecuteDatabaseOperation(() =>
            {
                _logger.Trace($"DbContext.GetAutoRefundedPrepaymentsForFinalPayment :: запрос | OrderId={orderId}");
                var refundedPayments = PrepaymentFiscalOperationTable
                    .Where(x => x.OrderId == orderId && x.FlowType == FiscalOperationFlowType.PrepaymentPayment && x.IsRefund)
                    .OrderBy(x => x.CreatedDateTime)
                    .ToArray();
                // Returning early avoids the second query when nothing was refunded.
                if (refundedPayments.Length == 0)
                {
                    _logger.Trace($"DbContext.GetAutoRefundedPrepaymentsForFinalPayment :: результат | OrderId={orderId} Count=0");
                    return Array.Empty<PrepaymentFiscalOperation>();
                }

                // Builds the refund check numbers expected for automatic refunds. Rows with a
                // blank check number are skipped.
                var autoRefundNumbers = new HashSet<string>(
                    refundedPayments
                        .Where(x => !string.IsNullOrWhiteSpace(x.ExternalCheckNumber))
                        .Select(x => x.ExternalCheckNumber + "-auto-refund"),
                    StringComparer.OrdinalIgnoreCase);
                var refunds = PrepaymentFiscalOperationTable
                    .Where(x => x.OrderId == orderId && x.FlowType == FiscalOperationFlowType.PrepaymentRefund)
                    .ToArray();
                // Keeps only the expected numbers that exist as actual refund rows.
                var matchedAutoRefundNumbers = new HashSet<string>(
                    refunds
                        .Where(x => !string.IsNullOrWhiteSpace(x.ExternalCheckNumber) && autoRefundNumbers.Contains(x.ExternalCheckNumber))
                        .Select(x => x.ExternalCheckNumber),
                    StringComparer.OrdinalIgnoreCase);

                // Returned in CreatedDateTime order, inherited from the first query.
                var rows = refundedPayments
                    .Where(x => !string.IsNullOrWhiteSpace(x.ExternalCheckNumber)
                                && matchedAutoRefundNumbers.Contains(x.ExternalCheckNumber + "-auto-refund"))
                    .ToArray();
                _logger.Trace($"DbContext.GetAutoRefundedPrepaymentsForFinalPayment :: результат | OrderId={orderId} Count={rows.Length}");
                return rows;
            });
        }

        /// <summary>
        /// Returns the newest payment row that covered order items and was later flagged IsRefund,
        /// or null when there is none.
        /// </summary>
        public PrepaymentFiscalOperation GetRefundedCoveringPrepayment(Guid orderId)
        {
            return ExecuteDatabaseOperation(() => PrepaymentFiscalOperationTable
                .Where(x => x.OrderId == orderId
                            && x.FlowType == FiscalOperationFlowType.PrepaymentPayment
                            && x.IsRefund
                            && x.ContainsOrderItems)
                .OrderByDescending(x => x.CreatedDateTime)
                .FirstOrDefault());
        }

        /// <summary>
        /// Помечает этап предоплаты как возвращённый и сохраняет состояние и ответ.
        /// </summary>
        public void MarkPrepaymentRefunded(int id, FiscalOperationProcessState state, string responseJson = null)
        {
            // Matches by Id only. An unknown Id updates nothing, and a null responseJson replaces
            // the stored response with null.
            ExecuteDatabaseOperation<object>(() =>
            {
                _logger.Trace($"DbContext.MarkPrepaymentRefunded :: обновление | Id={id} State={state}");
                PrepaymentFiscalOperationTable
                    .Where(x => x.Id == id)
                    .Set(x => x.IsRefund, true)
                    .Set(x => x.ProcessState, state)
                    .Set(x => x.ResponseJson, responseJson)
                    .Set(x => x.UpdatedDateTime, DateTime.Now)
                    .Update();

                return null;
            });
        }

        /// <summary>
        /// Moves only Queued, non-refund payment rows to Sent. A repeated call, or a row in any
        /// other state, updates zero rows.
        /// </summary>
        public void MarkPrepaymentPaymentSent(string externalCheckNumber, string responseJson)
        {
            ExecuteDatabaseOperation<object>(() =>
            {
                var query = PrepaymentFiscalOperationTable
                    .Where(x => x.ExternalCheckNumber == externalCheckNumber
                                && x.FlowType == FiscalOperationFlowType.PrepaymentPayment
                                && x.ProcessState == FiscalOperationProcessState.Queued
                                && !x.IsRefund)
                    .Set(x => x.ProcessState, FiscalOperationProcessState.Sent)
                    .Set(x => x.UpdatedDateTime, DateTime.Now);

                // A blank response leaves the stored ResponseJson unchanged.
                if (!string.IsNullOrWhiteSpace(responseJson))
                {
                    query = query.Set(x => x.ResponseJson, responseJson);
                }

                // Update returns the affected row count, which is only logged.
                var updated = query.Update();
                _logger.Trace($"DbContext.MarkPrepaymentPaymentSent :: обновление | ExternalCheckNumber={externalCheckNumber} Updated={updated}");
                return null;
            });
        }

        /// <summary>
        /// Частичное слияние в WKO-x.sqlite: существующий JSON загружается и дополняется данными из <paramref name="patch"/>.
        /// </summary>
        public void UpsertReceiptContextMerge(string cashBoxNo, ReceiptContextData patch)
        {
            // Blank input returns before any database access, so nothing is written.
            if (string.IsNullOrWhiteSpace(cashBoxNo) || patch == null)
            {
                return;
            }

            ExecuteDatabaseOperation<object>(() =>
            {
                // The unique index on CashboxUniqueNumber allows at most one row per cash box.
                var existing = ReceiptContextCacheTable.FirstOrDefault(x => x.CashboxUniqueNumber == cashBoxNo);
                ReceiptContextData current;
                if (existing != null && !string.IsNullOrWhiteSpace(existing.PayloadJson))
                {
                    // A null result from FromJson falls back to an empty object.
                    current = existing.PayloadJson.FromJson<ReceiptContextData>() ?? new ReceiptContextData();
                }
                else
                {
                    current = new ReceiptContextData();
                }

                // The read, the merge and the write happen in one transaction, so the patch is
                // applied to the payload that was just loaded.
                current.MergeFrom(patch);
                var json = current.ToJson();
                var now = DateTime.Now;
                // The first write for a cash box inserts a row; later writes replace the whole
                // PayloadJson with the merged result.
                if (existing == null)
                {
                    this.Insert(new ReceiptContextCache { CashboxUniqueNumber = cashBoxNo, PayloadJson = json, UpdatedDateTime = now });
                }
                else
                {
                    ReceiptContextCacheTable
                        .Where(x => x.Id == existing.Id)
                        .Set(x => x.PayloadJson, json)
                        .Set(x => x.UpdatedDateTime, now)
                        .Update();
                }

                _logger.Trace($"DbContext.UpsertReceiptContextMerge :: ok | CashBoxNo={cashBoxNo}");
                return null;
            });
        }

        /// <summary>
        /// Читает кэш контекста из БД WKO-x (если записи нет — пустой объект).
        /// </summary>
        public ReceiptContextData GetReceiptContextData(string cashBoxNo)
        {
            // A blank cash box number returns an empty object without querying.
            if (string.IsNullOrWhiteSpace(cashBoxNo))
            {
                return new ReceiptContextData();
            }

            return ExecuteDatabaseOperation(() =>
            {
                var row = ReceiptContextCacheTable.FirstOrDefault(x => x.CashboxUniqueNumber == cashBoxNo);
                if (row == null || string.IsNullOrWhiteSpace(row.PayloadJson))
                {
                    return new ReceiptContextData();
                }

                // The ?? after the call also turns a null operation result into an empty object.
                return row.PayloadJson.FromJson<ReceiptContextData>() ?? new ReceiptContextData();
            }) ?? new ReceiptContextData();
        }

        /// <summary>
        /// Находит уже фискализированную продажу по заказу (и, если
        /// предоставлена, по привязанной предоплате; иначе — без предоплаты).
        /// </summary>
        internal FiscalResultCache FindSourceSale(Guid orderId, Guid? prepaymentId = null)
        {
            // Returns the newest final, non-refund fiscal result for the order, or null.
            return ExecuteDatabaseOperation(() =>
            {
                var rows = FiscalResultCacheTable
                    .Where(x => x.IsFinal && !x.Refund && x.OrderId == orderId);
                // Guid.Empty counts as no prepayment. Example: prepaymentId Guid.Empty matches
                // only rows with PrepaymentId null, not rows that stored Guid.Empty.
                rows = prepaymentId != null && prepaymentId.Value != Guid.Empty
                    ? rows.Where(x => x.PrepaymentId == prepaymentId.Value)
                    : rows.Where(x => x.PrepaymentId == null);
                return rows.OrderByDescending(x => x.UpdatedDateTime).FirstOrDefault();
            });
        }

        /// <summary>
        /// Предоплаты заказа, покрывающие позиции заказа.
        /// </summary>
        private IQueryable<PrepaymentFiscalOperation> CoveringPrepayments(Guid orderId) =>
            PrepaymentFiscalOperationTable
                .Where(x => x.OrderId == orderId
                            && x.FlowType == FiscalOperationFlowType.PrepaymentPayment
                            && x.ContainsOrderItems
                            && x.PrepaymentId != null);

        /// <summary>
        /// Takes the newest payment row covering order items, whether or not it was later refunded,
        /// and returns the newest final, non-refund fiscal result for that prepayment. Returns null
        /// if either is missing.
        /// </summary>
        internal FiscalResultCache FindCoveringPrepaymentSale(Guid orderId) =>
            ExecuteDatabaseOperation(() =>
            {
                var covering = CoveringPrepayments(orderId)
                    .OrderByDescending(x => x.CreatedDateTime)
                    .FirstOrDefault();
                if (covering == null)
                {
                    return null;
                }

                return FiscalResultCacheTable
                    .Where(x => x.IsFinal && !x.Refund && x.OrderId == orderId && x.PrepaymentId == covering.PrepaymentId)
                    .OrderByDescending(x => x.UpdatedDateTime)
                    .FirstOrDefault();
            });

        /// <summary>
        /// Идемпотентность повторных закрытий заказа:
        /// возвращает последний успешный финальный платёж по заказу.
        /// </summary>
        public CheckResponse TryGetSuccessfulFinalPayment(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                // The empty-id check runs inside the retried lambda, after the transaction is
                // opened.
                if (orderId == Guid.Empty)
                {
                    return null;
                }

                // Here a stored Guid.Empty also counts as no prepayment, and rows without a check
                // number are skipped.
                var row = FiscalResultCacheTable
                    .Where(x => x.OrderId == orderId
                                && x.IsFinal
                                && !x.Refund
                                && (x.PrepaymentId == null || x.PrepaymentId == Guid.Empty)
                                && x.CheckNumber != null
                                && x.CheckNumber != "")
                    .OrderByDescending(x => x.UpdatedDateTime)
                    .FirstOrDefault();
                if (row == null)
                {
                    return null;
                }

                // The stored full response is preferred when it parses and has a check number.
                if (!string.IsNullOrWhiteSpace(row.ResponseJson))
                {
                    var responseDto = row.ResponseJson.FromJson<CheckResponse>();
                    if (responseDto != null && !string.IsNullOrWhiteSpace(responseDto.CheckNumber))
                    {
                        return responseDto;
                    }
                }

                // Otherwise a response is rebuilt from the columns: a null ShiftNumber becomes 0,
                // and OfflineMode fills both offline properties.
                return new CheckResponse
                {
                    CheckNumber = row.CheckNumber,
                    TicketUrl = row.TicketUrl,
                    TicketPrintUrl = row.TicketPrintUrl,
                    ShiftNumber = row.ShiftNumber ?? 0,
                    DateTime = row.DateTime,
                    CashboxOfflineMode = row.OfflineMode,
                    OfflineMode = row.OfflineMode
                };
            });
        }

        /// <summary>
        /// Returns a query that runs only when it is enumerated, on this connection. DateTime.Now
        /// is read when PendingRequests is called, not when the query runs.
        /// </summary>
        public IQueryable<RequestCache> PendingRequests() =>
            RequestCacheQueries.NotExpired(RequestCacheQueries.NotSent(RequestCacheTable), DateTime.Now);

        /// <summary>
        /// Последний ожидающий отправки финальный KKM-запрос заказа (без предоплаты).
        /// </summary>
        public RequestCache TryGetQueuedFinalPayment(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                if (orderId == Guid.Empty)
                {
                    return null;
                }

                // The highest Id means the most recently inserted request. Rows with a null
                // FlowType also count as final payments.
                return PendingRequests()
                    .Where(x => x.OrderId == orderId
                                && !x.Refund
                                && x.PrepaymentId == null
                                && (x.FlowType == FiscalOperationFlowType.FinalPayment || x.FlowType == null))
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefault();
            });
        }

        /// <summary>
        /// Проверяет, есть ли в очереди ожидающая отправки продажа по заказу:
        /// по указанной предоплате либо без предоплаты или по покрывающей предоплате.
        /// </summary>
        public bool IsSaleInOfflineQueue(Guid orderId, Guid? prepaymentId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                if (orderId == Guid.Empty)
                {
                    return false;
                }

                var rows = PendingRequests()
                    .Where(x => x.OrderId == orderId && !x.Refund);
                // With a real prepayment id, only requests for that prepayment count.
                if (prepaymentId != null && prepaymentId.Value != Guid.Empty)
                {
                    return rows.Any(x => x.PrepaymentId == prepaymentId.Value);
                }

                var covering = CoveringPrepayments(orderId);
                // covering stays an IQueryable, so linq2db turns it into a subquery. Example: a
                // request for prepayment P counts only if P has a payment row covering order
                // items.
                return rows.Any(x => x.PrepaymentId == null
                                     || covering.Any(p => p.PrepaymentId == x.PrepaymentId));
            });
        }
    }
}
