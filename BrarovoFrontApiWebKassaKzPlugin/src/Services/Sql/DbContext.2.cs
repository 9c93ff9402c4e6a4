/*
 * Stores one cash register's plugin data in its own SQLite file: shifts, cached requests, fiscal
 * results, prepayment fiscal operations, dead letters and a per-register receipt context.
 * Construction opens the connection and runs EnsureDatabaseCreated. That step creates each missing
 * table, adds any missing columns to existing ones through UpdateTable, ensures the indexes, and
 * writes the row with Id 1 in the version table to braratroExtensions.VersionDb. After that, each
 * public operation passes its work as a lambda to ExecuteDatabaseOperation. That method holds a
 * per-instance lock, opens a transaction unless one is already open, and retries up to three
 * times. Operations can nest, as OpenShift does with ClearSentRequestCache, and the inner one then
 * joins the outer transaction.
 */
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Brarovo.Front.Api.WebKassaKzPlugin.Helpers;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Resources;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql
{
    /// <summary>
    /// Each instance is one linq2db connection to one SQLite file. It must be disposed to release
    /// that connection. All of its public data methods go through ExecuteDatabaseOperation.
    /// </summary>
    internal class DbContext : DataConnection, IDisposable
    {
        /// <summary>
        /// Set once by either constructor, after a null check, so it is never null in the other
        /// methods.
        /// </summary>
        private readonly IPluginLogger _logger;

        /// <summary>
        /// Each property returns a new query root over the mapped table on every access. Queries
        /// built from it run on this connection and inside any transaction it has open.
        /// </summary>
        public ITable<Shift> ShiftTable => this.GetTable<Shift>();
        public ITable<VersionDb> VersionTable => this.GetTable<VersionDb>();
        public ITable<ConnectionData> ConnectionDataTable => this.GetTable<ConnectionData>();
        public ITable<RequestCache> RequestCacheTable => this.GetTable<RequestCache>();
        public ITable<FiscalResultCache> FiscalResultCacheTable => this.GetTable<FiscalResultCache>();
        public ITable<PrepaymentFiscalOperation> PrepaymentFiscalOperationTable => this.GetTable<PrepaymentFiscalOperation>();
        public ITable<DeadLetterQueue> DeadLetterQueueTable => this.GetTable<DeadLetterQueue>();
        public ITable<ReceiptContextCache> ReceiptContextCacheTable => this.GetTable<ReceiptContextCache>();

        //--------------------------------------------------------------------------------------------------
        private object lockShiftControlDBContext = new object();

        /// <summary>
        /// The connection string puts SQLite in WAL journal mode with foreign keys on and creates
        /// the file if it is missing. The base constructor runs before the null check below, so the
        /// path is resolved even when the logger is null. GetDbPath is evaluated twice, once for
        /// the connection and once for the log.
        /// </summary>
        public DbContext(IPluginLogger logger, string cashBoxNo) : base(new DataOptions().UseSQLite($"Data Source={GetDbPath(cashBoxNo)};Version=3;Mode=ReadWriteCreate;Cache=Private;Foreign Keys=True;journal_mode=WAL;"))
        {
            if (logger == null)
                throw new ArgumentNullException("logger");

            _logger = logger;
            _logger.Debug($"DbContext to CashBox '{cashBoxNo}' called. DB path: {GetDbPath(cashBoxNo)}");

            // Schema work runs inside the constructor, so any table, column or index failure
            // surfaces as an exception from new DbContext and no instance is returned.
            EnsureDatabaseCreated();
        }

        /// <summary>
        /// Конструктор для интеграционных тестов: используется свой SQLite-файл, не трогая данные POS/плагина в «боевом» каталоге.
        /// </summary>
        internal static DbContext CreateForTests(IPluginLogger logger, string sqliteDatabaseFullPath)
        {
            // A blank path is rejected here, before any connection is built. The literal 1 passed
            // below only selects the private overload, because both constructors otherwise take a
            // logger and a string.
            if (string.IsNullOrWhiteSpace(sqliteDatabaseFullPath))
                throw new ArgumentNullException(nameof(sqliteDatabaseFullPath));
            return new DbContext(logger, sqliteDatabaseFullPath, 1);
        }

        private DbContext(IPluginLogger logger, string sqliteDatabaseFullPath, int testConstructorSentinel) : base(new DataOptions().UseSQLite($"Data Source={sqliteDatabaseFullPath};Version=3;Mode=ReadWriteCreate;Cache=Private;Foreign Keys=True;journal_mode=WAL;"))
        {
            // Any sentinel other than 1 is rejected, so the overload cannot be reached with an
            // arbitrary number.
            if (testConstructorSentinel != 1)
            {
                throw new ArgumentOutOfRangeException(nameof(testConstructorSentinel));
            }

            if (logger == null)
                throw new ArgumentNullException("logger");

            _logger = logger;
            _logger.Debug($"DbContext (tests) :: DB path: {sqliteDatabaseFullPath}");

            EnsureDatabaseCreated();
        }

        /// <summary>
        /// Путь к базе данных
        /// </summary>
        /// <param name="cashBoxNo">Номер кассы</param>
        private static string GetDbPath(string cashBoxNo)
        {
            // The file name is the register number followed by "_001.db" in the plugin's data
            // storage directory, e.g. register "12" gives "12_001.db". A null number concatenates
            // as empty and gives "_001.db".
            var dbPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), cashBoxNo + "_001" + ".db");
            return dbPath;
        }

        /// <summary>
        /// Вставка таблиц БД
        /// </summary>
        private void EnsureDatabaseCreated()
        {
            // This flag becomes true only when a whole table is created. Columns added by
            // UpdateTable do not set it, because that method's return value is ignored below.
            var schemaTouched = false;

            // Проверка таблицы Смена
            if (!TableExists<Shift>())
            {
                this.CreateTable<Shift>();
                schemaTouched = true;
            }
            else
            {
                // An existing table keeps its data. UpdateTable only appends the model columns
                // that are missing.
                UpdateTable<Shift>();
            }

            // Проверка таблицы Версия
            if (!TableExists<VersionDb>())
            {
                this.CreateTable<VersionDb>();
                schemaTouched = true;
            }
            else
            {
                UpdateTable<VersionDb>();
            }
            
            // Проверка таблицы Данные для входа
            if (!TableExists<ConnectionData>())
            {
                this.CreateTable<ConnectionData>();
                schemaTouched = true;
            }
            else
            {
                UpdateTable<ConnectionData>();
            }

            // Проверка таблицы Кеш запросов
            if (!TableExists<RequestCache>())
            {
                this.CreateTable<RequestCache>();
                // The same index statements also run in the branch for an existing table, so a
                // table that predates an index still gets it. IF NOT EXISTS turns every rerun into
                // a no-op.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_IsSent_Created ON RequestCache(IsSent, CreatedDateTime);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_Order_Prepay_Refund ON RequestCache(OrderId, PrepaymentId, Refund);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_Order_Prepay_Flow ON RequestCache(OrderId, PrepaymentId, FlowType);");
                schemaTouched = true;
            }
            else
            {
                UpdateTable<RequestCache>();
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_IsSent_Created ON RequestCache(IsSent, CreatedDateTime);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_Order_Prepay_Refund ON RequestCache(OrderId, PrepaymentId, Refund);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_RequestCache_Order_Prepay_Flow ON RequestCache(OrderId, PrepaymentId, FlowType);");
            }

            // Проверка таблицы FiscalResultCache
            if (!TableExists<FiscalResultCache>())
            {
                this.CreateTable<FiscalResultCache>();
                // The index on ExternalCheckNumber supports lookups of fiscal results by that
                // number. The composite index follows the column order used by order, prepayment
                // and refund filters.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_FiscalResultCache_External ON FiscalResultCache(ExternalCheckNumber);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_FiscalResultCache_Order_Prepay_Refund_Final_Updated ON FiscalResultCache(OrderId, PrepaymentId, Refund, IsFinal, UpdatedDateTime);");
                schemaTouched = true;
            }
            else
            {
                UpdateTable<FiscalResultCache>();
                this.Execute("CREATE INDEX IF NOT EXISTS idx_FiscalResultCache_External ON FiscalResultCache(ExternalCheckNumber);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_FiscalResultCache_Order_Prepay_Refund_Final_Updated ON FiscalResultCache(OrderId, PrepaymentId, Refund, IsFinal, UpdatedDateTime);");
            }

            if (!TableExists<PrepaymentFiscalOperation>())
            {
                this.CreateTable<PrepaymentFiscalOperation>();
                // The external-number and flow index matches the (ExternalCheckNumber, FlowType)
                // lookup in UpsertPrepaymentFiscalOperation. It is not unique, so the database
                // itself does not stop two rows sharing that pair.
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_Order_Cheque_Prepay_Flow_State ON PrepaymentFiscalOperation(OrderId, ChequeId, PrepaymentId, FlowType, ProcessState);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_Order_Prepay_Refund ON PrepaymentFiscalOperation(OrderId, PrepaymentId, IsRefund);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_External_Flow ON PrepaymentFiscalOperation(ExternalCheckNumber, FlowType);");
                schemaTouched = true;
            }
            else
            {
                UpdateTable<PrepaymentFiscalOperation>();
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_Order_Cheque_Prepay_Flow_State ON PrepaymentFiscalOperation(OrderId, ChequeId, PrepaymentId, FlowType, ProcessState);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_Order_Prepay_Refund ON PrepaymentFiscalOperation(OrderId, PrepaymentId, IsRefund);");
                this.Execute("CREATE INDEX IF NOT EXISTS idx_PrepaymentFiscalOperation_External_Flow ON PrepaymentFiscalOperation(ExternalCheckNumber, FlowType);");
            }

            if (!TableExists<DeadLetterQueue>())
            {
                this.CreateTable<DeadLetterQueue>();
                this.Execute("CREATE INDEX IF NOT EXISTS idx_DeadLetterQueue_Created_Error ON DeadLetterQueue(CreatedDateTime, ErrorCode);");
                schemaTouched = true;
            }
            else
            {
                UpdateTable<DeadLetterQueue>();
                this.Execute("CREATE INDEX IF NOT EXISTS idx_DeadLetterQueue_Created_Error ON DeadLetterQueue(CreatedDateTime, ErrorCode);");
            }

            if (!TableExists<ReceiptContextCache>())
            {
                this.CreateTable<ReceiptContextCache>();
                // The unique index allows at most one context row per register number, which is
                // the key UpsertReceiptContextMerge and GetReceiptContextData search by. On an
                // existing table that already holds duplicate numbers, SQLite refuses to build the
                // index and construction fails.
                this.Execute("CREATE UNIQUE INDEX IF NOT EXISTS idx_ReceiptContextCache_Cashbox ON ReceiptContextCache(CashboxUniqueNumber);");
                schemaTouched = true;
            }
            else
            {
                UpdateTable<ReceiptContextCache>();
                this.Execute("CREATE UNIQUE INDEX IF NOT EXISTS idx_ReceiptContextCache_Cashbox ON ReceiptContextCache(CashboxUniqueNumber);");
            }

            // Вставка версии SQL БД
            VersionTable.InsertOrUpdate(
            () => new VersionDb { Version = braratroExtensions.VersionDb },
            x => new VersionDb() { Version = braratroExtensions.VersionDb },
            () => new VersionDb { Id = 1 });

            // This log line runs after the version upsert. It reports the provider name, whether
            // any table was created, and the schema version now stored.
            _logger.Info(string.Format(
                "DbContext.EnsureDatabaseCreated :: schema ensured | Provider={0} Updated={1} Version={2}",
                DataProvider.Name,
                schemaTouched,
                braratroExtensions.VersionDb));
        }

        private bool UpdateTable<T>() where T : class
        {
            var changed = false;
            try
            {
                var entityDescriptor = MappingSchema.GetEntityDescriptor(typeof(T));
                // The table name comes from GetTable here, while TableExists reads the entity
                // descriptor's Name. Both feed the same mapping.
                var tableName = this.GetTable<T>().TableName;

                // Перебираем все столбцы модели
                foreach (var column in entityDescriptor.Columns)
                {
                    var columnName = column.ColumnName;
                    // Worked example: a non-nullable bool maps to BOOLEAN and is added as "BOOLEAN
                    // NOT NULL DEFAULT 0". A DateTime? maps to DATETIME with no constraint, and a
                    // string with DataType.Text becomes plain TEXT that accepts nulls.
                    var columnType = GetSQLiteDataType(column);
                    // Strings and Nullable<T> columns are added as nullable. Every other type is
                    // added with NOT NULL and a default, which SQLite requires for existing rows.
                    var nullConstraint = IsNullableType(column.MemberType) ? "" : " NOT NULL DEFAULT " +
                        (columnType == "DATETIME" ? "'0001-01-01 00:00:00'" : columnType == "TEXT" ? $"'{Guid.Empty}'" : "0");

                    // Проверяем наличие столбца в таблице
                    var checkColumnSql = $@"
                SELECT COUNT(*) 
                FROM pragma_table_info('{tableName}') 
                WHERE name = '{columnName}'";

                    var columnExists = this.Execute<int>(checkColumnSql) > 0;

                    if (!columnExists)
                    {
                        // Столбец отсутствует — добавляем
                        var alterSql = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType}{nullConstraint};";
                        // SQLite fills existing rows with the column default. That is why
                        // non-nullable columns need the DEFAULT clause built above.
                        this.Execute(alterSql);

                        changed = true;
                        _logger.Info("DbContext.UpdateTable :: column added | Table=" + tableName + " Column=" + columnName + " Type=" + columnType);
                    }
                }
            }
            catch (Exception ex)
            {
                // This uses the plugin-wide log rather than _logger. The bare throw keeps the
                // original stack trace.
                PluginContext.Log.Error(" :: " + ex.Message, ex);
                throw;
            }

            return changed;
        }

        /// <summary>
        /// Проверка необходимости установки "NOT NULL" значения в столбце по умолчанию
        /// </summary>
        /// <param name="type">Тип данных столбца</param>
        private bool IsNullableType(Type type)
        {
            // Nullable считаются строки и типы Nullable<T>.
            return type == typeof(string) || (Nullable.GetUnderlyingType(type) != null);
        }

        /// <summary>
        /// Преобразование типов данных для SQLite
        /// </summary>
        /// <param name="column">Передаваемый столбец в преобразование</param>
        private string GetSQLiteDataType(ColumnDescriptor column)
        {
            // Unwrapping Nullable<T> first makes int? map exactly like int. Nullability is decided
            // separately, by IsNullableType.
            var memberType = Nullable.GetUnderlyingType(column.MemberType) ?? column.MemberType;


            // Checks run in order, and the first match wins. Enums fall through to the IsEnum test
            // and become INTEGER, so a non-nullable enum column gets DEFAULT 0. double and float
            // share DECIMAL with decimal. Any type not listed falls back to TEXT.
            if (memberType == typeof(int) || memberType == typeof(long))
                return "INTEGER";
            if (memberType == typeof(bool))
                return "BOOLEAN";
            if (memberType == typeof(DateTime))
                return "DATETIME";
            if (memberType == typeof(Guid))
                return "TEXT";
            if (memberType == typeof(decimal) || memberType == typeof(double) || memberType == typeof(float))
                return "DECIMAL";
            if (memberType == typeof(string))
                return column.DataType == DataType.Text ? "TEXT" : "NVARCHAR";
            if (memberType.IsEnum)
                return "INTEGER";

            // По умолчанию
            return "TEXT";
        }

        /// <summary>
        /// Проверка существования таблицы в БД
        /// </summary>
        /// <typeparam name="T">Тип класса таблицы</typeparam>
        /// <returns>true/false</returns>
        private bool TableExists<T>() where T : class
        {
            // Looks up a table row with the mapped name in sqlite_master using a bound parameter.
            // A missing table returns no rows, so FirstOrDefault yields null and the method
            // returns false. Query errors are logged and rethrown.
            try
            {
                var entityDescriptor = MappingSchema.GetEntityDescriptor(typeof(T));
                var tableName = entityDescriptor.Name;

                var checkQuery = @"SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName";

                return !string.IsNullOrEmpty(this.Query<string>(checkQuery, new { tableName }).FirstOrDefault());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка при проверке существования таблицы {typeof(T).Name}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Освобождение свободных подключений
        /// </summary>
        public new void Dispose()
        {
            // The class lists IDisposable itself, so this public method re-implements
            // IDisposable.Dispose. A using block therefore reaches it as well as a direct call.
            base.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Действие выполнения операции с БД
        /// </summary>
        /// <typeparam name="T">Тип функции</typeparam>
        /// <param name="func">Функция выполнения операции</param>
        private T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            // Frame 1 is the method that called this helper, e.g. OpenShift. Its name prefixes
            // every trace and error line. For a nested call such as ClearSentRequestCache inside
            // OpenShift, the inner call logs under its own name.
            StackTrace st = new StackTrace();
            var methodName = st.GetFrame(1).GetMethod().Name;

            var result = default(T);
            // Retry trace: attempt 1 fails, the count becomes 1 and the thread sleeps 100 ms.
            // Attempt 2 fails, the count becomes 2 and it sleeps 200 ms. Attempt 3 fails, the
            // count reaches 3 and the exception is rethrown. At most 300 ms is spent sleeping, and
            // the lock is held throughout.
            const int maxRetryCount = 3;
            var currentRetryCount = 0;

            try
            {
                while (currentRetryCount < maxRetryCount)
                {
                    // The lock object belongs to the instance, so it only orders calls that share
                    // this DbContext. Monitor locks are re-entrant, so a nested operation on the
                    // same thread enters without blocking.
                    lock (lockShiftControlDBContext)
                    {
                        // A nested operation joins the transaction that is already open.
                        using (var transaction = Transaction == null ? this.BeginTransaction() : null)
                        {
                            try
                            {
                                _logger.Trace($"Sql.{methodName} :: started.");

                                // In a nested call there is no own transaction, so a failure here
                                // rolls nothing back. The inner func is retried up to three times
                                // inside the outer transaction. If it still fails, the outer call
                                // rolls back everything and counts one failed attempt of its own.
                                result = func.Invoke();

                                // Commit happens only when this call began the transaction. A
                                // nested call leaves committing to the outermost one.
                                transaction?.Commit();
                                _logger.Trace($"Sql.{methodName} :: finished.");
                                return result;
                            }
                            catch (Exception transationEx)
                            {
                                transaction?.Rollback();
                                _logger.Error($"Sql.{methodName} :: Database operation attempt {currentRetryCount + 1} failed: {ExceptionMessages(transationEx)}");

                                currentRetryCount++;

                                if (currentRetryCount >= maxRetryCount)
                                {
                                    _logger.Error($"Sql.{methodName} :: All attempts failed.");
                                    // The bare throw leaves through the using and the lock, which
                                    // dispose the transaction and release the monitor. The outer
                                    // catch then logs the failure a second time before rethrowing.
                                    throw;
                                }

                                // Нарастающая задержка перед повтором
                                Thread.Sleep(100 * currentRetryCount);
                            }
                        }
                    }
                }
            }
            catch (Exception updateex)
            {
                _logger.Error($"Sql.{methodName} :: Database failed: {ExceptionMessages(updateex)}");
                throw;
            }

            return result;
        }

        private static string ExceptionMessages(Exception ex)
        {
            // Walks the InnerException chain recursively. It joins each exception's ToString with
            // two spaces and stops at the innermost exception.
            return ex.InnerException == null ? ex.ToString() : (ex.ToString() + "  " + ExceptionMessages(ex.InnerException));
        }

        /// <summary>
        /// Создать смену
        /// </summary>
        /// <param name="cashier">Кассир, выполнивший открытие смены</param>
        public void OpenShift(string cashier)
        {
            // Clearing the sent cache and inserting the shift share one transaction, because the
            // nested call joins it. A failed insert therefore also undoes the cache deletion. The
            // open time is local time, and the close fields start as null.
            ExecuteDatabaseOperation<object>(() =>
            {
                ClearSentRequestCache();

                this.Insert(new Shift()
                {
                    Opened = DateTime.Now,
                    Closed = null,
                    OpenedCashier = cashier,
                    ClosedCashier = null
                });
                return null;
            });
        }

        /// <summary>
        /// Очистка кэша отправленных предварительных чеков
        /// </summary>
        public void ClearSentRequestCache()
        {
            ExecuteDatabaseOperation<object>(() =>
            {
                // Only rows already marked as sent are deleted. Unsent cached requests survive.
                RequestCacheTable.Where(x => x.IsSent).Delete();
                return null;
            });
        }

        /// <summary>
        /// Вставка или обновление операции аванса по (ExternalCheckNumber, FlowType)
        /// </summary>
        public void UpsertPrepaymentFiscalOperation(PrepaymentFiscalOperation operation)
        {
            ExecuteDatabaseOperation<object>(() =>
            {
                // This check runs inside the retried block. A null operation is therefore logged
                // as three failed attempts before the exception reaches the caller.
                if (operation == null)
                {
                    throw new ArgumentNullException(nameof(operation));
                }

                _logger.Trace($"DbContext.UpsertPrepaymentFiscalOperation :: start | ExternalCheckNumber={operation.ExternalCheckNumber} OrderId={operation.OrderId} ChequeId={operation.ChequeId} PrepaymentId={operation.PrepaymentId} FlowType={operation.FlowType} State={operation.ProcessState} IsRefund={operation.IsRefund}");

                var now = DateTime.Now;
                // The upsert key is the pair (ExternalCheckNumber, FlowType). The read and the
                // later write run in the same transaction and under the instance lock. If
                // duplicates exist, whichever row FirstOrDefault returns is the one updated.
                var existing = PrepaymentFiscalOperationTable.FirstOrDefault(x => x.ExternalCheckNumber == operation.ExternalCheckNumber && x.FlowType == operation.FlowType);
                if (existing == null)
                {
                    // A CreatedDateTime supplied by the caller is kept, and only default(DateTime)
                    // is replaced with the current time. The passed object itself is modified
                    // before it is inserted.
                    operation.CreatedDateTime = operation.CreatedDateTime == default ? now : operation.CreatedDateTime;
                    operation.UpdatedDateTime = now;
                    this.Insert(operation);
                    _logger.Trace($"DbContext.UpsertPrepaymentFiscalOperation :: insert | ExternalCheckNumber={operation.ExternalCheckNumber} FlowType={operation.FlowType}");
                    return null;
                }

                // The update overwrites every listed column with the incoming values, nulls
                // included, and stamps UpdatedDateTime. ExternalCheckNumber, FlowType and
                // CreatedDateTime keep their stored values.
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
                    .Set(x => x.RequestBodyJson, operation.RequestBodyJson)
                    .Set(x => x.ResponseJson, operation.ResponseJson)
                    .Set(x => x.UpdatedDateTime, now)
                    .Update();

                _logger.Trace($"DbContext.UpsertPrepaymentFiscalOperation :: update | Id={existing.Id} ExternalCheckNumber={operation.ExternalCheckNumber} FlowType={operation.FlowType}");

                return null;
            });
        }

        /// <summary>
        /// Возвращает все аванс-продажи по заказу, которые ещё не были возвращены
        /// </summary>
        public PrepaymentFiscalOperation[] GetUnrefundedPrepayments(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                _logger.Trace($"DbContext.GetUnrefundedPrepayments :: query | OrderId={orderId}");

                // Only sales of the PrepaymentPayment flow that are not yet marked refunded are
                // returned, oldest first. The result is empty when none match.
                var result = PrepaymentFiscalOperationTable
                    .Where(x => x.OrderId == orderId
                        && x.FlowType == FiscalOperationFlowType.PrepaymentPayment
                        && !x.IsRefund)
                    .OrderBy(x => x.CreatedDateTime)
                    .ToArray();

                _logger.Trace($"DbContext.GetUnrefundedPrepayments :: result | OrderId={orderId} Count={result.Length}");

                return result;
            });
        }

        /// <summary>
        /// Возвращает неперевозвращённый аванс-платёж по заказу и конкретной оплате
        /// </summary>
        public PrepaymentFiscalOperation GetUnrefundedPrepayment(Guid orderId, Guid prepaymentId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                _logger.Trace($"DbContext.GetUnrefundedPrepayment :: query | OrderId={orderId} PrepaymentId={prepaymentId}");

                // Same filter as GetUnrefundedPrepayments, narrowed to one prepayment. Returns the
                // oldest match, or null when none remains unrefunded.
                var result = PrepaymentFiscalOperationTable
                    .Where(x => x.OrderId == orderId
                        && x.PrepaymentId == prepaymentId
                        && x.FlowType == FiscalOperationFlowType.PrepaymentPayment
                        && !x.IsRefund)
                    .OrderBy(x => x.CreatedDateTime)
                    .FirstOrDefault();

                _logger.Trace($"DbContext.GetUnrefundedPrepayment :: result | OrderId={orderId} PrepaymentId={prepaymentId} Found={result != null}");

                return result;
            });
        }

        /// <summary>
        /// Помечает операцию аванс-продажи возвращённой
        /// </summary>
        public void MarkPrepaymentRefunded(int id, FiscalOperationProcessState state, string responseJson = null)
        {
            ExecuteDatabaseOperation<object>(() =>
            {
                _logger.Trace($"DbContext.MarkPrepaymentRefunded :: update | Id={id} State={state}");

                // Setting IsRefund removes the row from both GetUnrefunded queries. Omitting
                // responseJson stores null over any earlier response. An unknown id updates zero
                // rows and raises no error.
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
        /// Сохранение прогрессивного состояния второго чека по CashBox
        /// </summary>
        public void UpsertReceiptContextMerge(string cashBoxNo, ReceiptContextData patch)
        {
            // A blank register number or a null patch returns without touching the database or the
            // log.
            if (string.IsNullOrWhiteSpace(cashBoxNo) || patch == null)
            {
                return;
            }

            ExecuteDatabaseOperation(() =>
            {
                var existing = ReceiptContextCacheTable.FirstOrDefault(x => x.CashboxUniqueNumber == cashBoxNo);
                // The stored JSON is the starting state. A missing row, a blank payload or a
                // payload that deserializes to null all start from an empty ReceiptContextData.
                // The patch is then applied with MergeFrom, and the whole result is serialized
                // again.
                var current = existing != null && !string.IsNullOrWhiteSpace(existing.PayloadJson)
                    ? (existing.PayloadJson.FromJson<ReceiptContextData>() ?? new ReceiptContextData())
                    : new ReceiptContextData();

                current.MergeFrom(patch);
                var payloadJson = current.ToJson();
                var now = DateTime.Now;

                // The row is found by register number and the insert happens in the same
                // transaction. The unique index on CashboxUniqueNumber keeps one row per register.
                if (existing == null)
                {
                    this.Insert(new ReceiptContextCache
                    {
                        CashboxUniqueNumber = cashBoxNo,
                        PayloadJson = payloadJson,
                        UpdatedDateTime = now
                    });
                }
                else
                {
                    ReceiptContextCacheTable
                        .Where(x => x.Id == existing.Id)
                        .Set(x => x.PayloadJson, payloadJson)
                        .Set(x => x.UpdatedDateTime, now)
                        .Update();
                }

                _logger.Trace("DbContext.UpsertReceiptContextMerge :: ok | CashBoxNo=" + cashBoxNo);
                // The cast to object lets the compiler infer object as the generic type of
                // ExecuteDatabaseOperation.
                return (object)null;
            });
        }

        /// <summary>
        /// Восстановление состояния второго чека по CashBox
        /// </summary>
        public ReceiptContextData GetReceiptContextData(string cashBoxNo)
        {
            // This method never returns null. A blank register number, a missing row or an empty
            // payload all yield an empty ReceiptContextData.
            if (string.IsNullOrWhiteSpace(cashBoxNo))
            {
                return new ReceiptContextData();
            }

            var result = ExecuteDatabaseOperation(() =>
            {
                // Both a missing row and a blank payload return an empty object rather than null.
                var row = ReceiptContextCacheTable.FirstOrDefault(x => x.CashboxUniqueNumber == cashBoxNo);
                if (row == null || string.IsNullOrWhiteSpace(row.PayloadJson))
                {
                    return new ReceiptContextData();
                }

                return row.PayloadJson.FromJson<ReceiptContextData>() ?? new ReceiptContextData();
            });

            // The null-coalescing fallback keeps the never-null result even if the operation's
            // value were null.
            return result ?? new ReceiptContextData();
        }
    }
}
