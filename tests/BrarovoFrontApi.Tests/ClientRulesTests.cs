using System;
using System.Collections.Concurrent;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKassaKzPlugin.Constants;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Background;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;
using LinqToDB;
using LinqToDB.Data;
using WebKassaStub;
using Xunit;

namespace BrarovoFrontApi.Tests
{
    /// <summary>
    /// The WebKassa client's rules, through the cash register as the host drives it: cash box status at Start,
    /// re-authorization, alternative domains, the 24-hour shift, and the offline queue.
    /// While WebKassa is unreachable each call costs the plug-in's retry waits (1+2+3 s).
    /// </summary>
    public class ClientRulesTests
    {
        [Fact]
        public void Start_RefusesCashBoxThatIsNotReadyToWork()
        {
            using var h = new PluginHarness();
            // The status is changed before Register and Start, so the cash box check at Start sees
            // the refused state.
            h.WebKassa.Config.Cashboxes[0].Status = "BlockedByOfd";
            var reg = h.Register();

            // Start must fail with the refusal text, report that same text to the host as an
            // error, and post no notification.
            var error = Assert.Throws<DeviceNotStartedException>(() => reg.Start());

            Assert.Contains("заблокирована ОФД", error.Message);
            Assert.Contains(h.Host.ErrorMessages, m => m.Message == error.Message);
            Assert.Empty(h.Host.NotificationMessages);
            // A register whose Start failed must refuse a cheque with DeviceException instead of
            // calling WebKassa.
            Assert.Throws<DeviceException>(() => reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host));
        }

        [Fact]
        public void ExpiredToken_IsRenewedOnceAndTheOperationSucceeds()
        {
            using var h = new PluginHarness();
            var reg = h.Started();
            // Listen is called after Started, so the Authorize made during start is not counted
            // below.
            var log = Listen(h.WebKassa);
            // Moving the stub's clock one hour past TokenLifetime makes the token issued at start
            // expired. The test expects one "-> 2" refusal, then exactly one successful Authorize
            // and one successful check: a single renewal followed by a single retry.
            h.WebKassa.Clock = () => DateTimeOffset.UtcNow + h.WebKassa.Config.TokenLifetime + TimeSpan.FromHours(1);

            reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host);

            Assert.Contains(log, l => l.Contains("-> 2 "));
            Assert.Single(log, l => l.Contains("/Authorize -> ok"));
            Assert.Single(log, l => l.Contains("/check -> ok"));
        }

        [Fact]
        public void TokenRefusedAgainAfterRenewal_FailsTheOperationWithoutLooping()
        {
            using var h = new PluginHarness();
            var reg = h.Started();
            var log = Listen(h.WebKassa);
            // With a zero lifetime and the clock two days ahead, every token the stub issues is
            // already expired. A renewed token is therefore refused again, and the operation must
            // give up instead of renewing forever.
            h.WebKassa.Config.TokenLifetime = TimeSpan.Zero;
            h.WebKassa.Clock = () => DateTimeOffset.UtcNow.AddDays(2);

            Assert.Throws<DeviceException>(() => reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host));

            // one renewal per request: the shift check's X report, then the cheque
            Assert.Equal(2, log.Count(l => l.Contains("/Authorize -> ok")));
            // An authorization failure must not leave the cheque in the offline queue.
            Assert.Empty(Read(h, db => db.RequestCacheTable.ToList()));
        }

        [Fact]
        public void Code505_IsAnsweredOnTheAlternativeDomain()
        {
            using var h = new PluginHarness();
            // The stub is stopped and restarted because Start adds the alternative port's prefix
            // only when the listener is created. Setting AlternativePort on a running stub would
            // leave that port unanswered.
            h.WebKassa.Stop();
            h.WebKassa.Config.AlternativePort = WebKassaStubServer.FreePort();
            h.WebKassa.Start();
            var reg = h.Started();
            var log = Listen(h.WebKassa);
            h.WebKassa.Force505 = true; // the main domain answers every call with 505 and names the alternative

            // Force505 acts only on requests that reach the main Port, so the plug-in's retry on
            // the alternative domain gets a normal answer.
            reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host);
            reg.DoPayIn(new PayInTask { Sum = 50m }, null, h.Host);

            // One 505 on the main domain, then exactly one delivered check and one delivered money
            // operation, with nothing left queued for later.
            Assert.Contains(log, l => l.Contains("/check -> 505"));
            Assert.Single(log, l => l.Contains("/check -> ok"));
            Assert.Single(log, l => l.Contains("/MoneyOperation -> ok"));
            Assert.Empty(Read(h, db => db.RequestCacheTable.ToList()));
            // The cheque's fiscal result is final and carries the same number the single-sale test
            // expects for a first cheque.
            Assert.Contains(Read(h, db => db.FiscalResultCacheTable.ToList()), r => r.IsFinal && r.CheckNumber == "1000000001");
        }

        [Fact]
        public void ShiftOlderThan24Hours_RefusesFiscalOperationsUntilClosed()
        {
            using var h = new PluginHarness();
            var reg = h.Started();
            // The cheque is fiscalised under a clock 25 hours back. Once the real clock is
            // restored, the shift is 25 hours old.
            h.WebKassa.Clock = () => DateTimeOffset.UtcNow.AddHours(-25);
            reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host); // WebKassa opens the shift 25 h ago
            h.WebKassa.Clock = () => DateTimeOffset.UtcNow;
            // Listening starts only after the shift is aged, so the absence of /check and
            // /MoneyOperation lines proves the refusal was made before any request was sent.
            var log = Listen(h.WebKassa);

            var cheque = Assert.Throws<DeviceException>(() => reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host));
            var payIn = Assert.Throws<DeviceException>(() => reg.DoPayIn(new PayInTask { Sum = 50m }, null, h.Host));

            Assert.StartsWith("Смена WebKassa длится более 24 часов", cheque.Message); // the plug-in's own refusal, not WebKassa's
            // A cheque and a pay-in must be refused with exactly the same message.
            Assert.Equal(cheque.Message, payIn.Message);
            Assert.DoesNotContain(log, l => l.Contains("/check") || l.Contains("/MoneyOperation"));

            // Closing the shift with a Z report must lift the refusal; the next cheque gets
            // exactly one successful check.
            reg.DoZReport(h.Host.CafeSession, new ZReportTask(), null, h.Host);
            reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host);
            Assert.Single(log, l => l.Contains("/check -> ok"));
        }

        [Fact]
        public void Offline_MoneyOperationIsQueuedButReportIsNot_AndARejectedItemIsDeadLetteredOnTheSecondFlush()
        {
            using var h = new PluginHarness();
            var reg = StartedWithoutBackgroundSender(h);
            h.WebKassa.Stop();

            // While WebKassa is stopped, an X report must fail without a row being added to the
            // offline queue.
            reg.DoXReport(new XReportTask(), null, h.Host);
            Assert.Empty(Read(h, db => db.RequestCacheTable.ToList()));

            // An offline pay-in becomes exactly one queued row whose Url names MoneyOperation.
            reg.DoPayIn(new PayInTask { Sum = 500m }, null, h.Host);
            var queued = Assert.Single(Read(h, db => db.RequestCacheTable.ToList()));
            Assert.Contains("MoneyOperation", queued.Url);

            // The stub now refuses fiscal operations with code 4, and Start makes it reachable
            // again.
            h.WebKassa.Config.Cashboxes[0].Status = "BlockedByOfd"; // WebKassa refuses fiscal operations: code 4
            h.WebKassa.Start();

            // First flush: the refused row stays unsent, with RetryCount 1 and no dead letter.
            reg.TrySendPendingRequestsOnly();
            var deferred = Read(h, db => db.RequestCacheTable.Single());
            Assert.False(deferred.IsSent);
            Assert.Equal(1, deferred.RetryCount);
            Assert.Empty(Read(h, db => db.DeadLetterQueueTable.ToList()));

            // Second flush: the row is marked sent, which takes it out of the queue, and one
            // dead-letter row records code 4, RetryCount 2 and the queued row's Id.
            reg.TrySendPendingRequestsOnly();
            Assert.True(Read(h, db => db.RequestCacheTable.Single()).IsSent);
            var dead = Assert.Single(Read(h, db => db.DeadLetterQueueTable.ToList()));
            // Null ErrorCode and SourceRequestId become 0, so one tuple comparison checks all
            // three values.
            Assert.Equal((4, 2, queued.Id), (dead.ErrorCode ?? 0, dead.RetryCount, dead.SourceRequestId ?? 0));
        }

        [Fact]
        public void Offline_FullQueueRefusesTheChequeInsteadOfQueueingIt()
        {
            using var h = new PluginHarness();
            var reg = StartedWithoutBackgroundSender(h);
            // BulkCopy fills the queue with exactly MaxQueueItems unsent rows before WebKassa goes
            // offline, so the next queued request would exceed the limit.
            using (var db = h.Database())
                db.BulkCopy(Enumerable.Range(0, OfflineQueueLimits.MaxQueueItems).Select(i => new RequestCache
                {
                    CreatedDateTime = DateTime.Now, CorrelationId = "filler-" + i, MethodName = "SendCheck", Url = "api/v4/check", RequestBodyJson = "{}"
                }));
            h.WebKassa.Stop();

            // The cheque must be refused. The queue count stays at the limit, and no fiscal result
            // or printout is left behind.
            Assert.Throws<DeviceException>(() => reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host));

            Assert.Equal(OfflineQueueLimits.MaxQueueItems, Read(h, db => db.RequestCacheTable.Count()));
            Assert.Empty(Read(h, db => db.FiscalResultCacheTable.ToList()));
            Assert.Empty(h.Host.PrintedDocuments);
        }

        [Fact]
        public void QueuedChequeWebKassaAlreadyHas_IsMarkedSentWithItsFiscalResult()
        {
            using var h = new PluginHarness();
            // A five-second plug-in timeout is set against a seven-second delay on /check, below.
            var reg = StartedWithoutBackgroundSender(h, h.CashBoxSettings(("RequestTimeoutSeconds", 5)));
            // WebKassa takes the cheque but its answer comes after the plug-in's timeout, so the plug-in queues it
            h.WebKassa.Log = l => h.WebKassa.ResponseDelay = l.Contains("/check") ? TimeSpan.FromSeconds(7) : TimeSpan.Zero;
            reg.DoCheque(PluginHarness.Cheque(Guid.NewGuid(), 100m), h.Host, h.Host, h.Host);
            // Both hooks are cleared so that the flush below is answered at once.
            h.WebKassa.Log = null;
            h.WebKassa.ResponseDelay = TimeSpan.Zero;
            var queued = Assert.Single(Read(h, db => db.RequestCacheTable.ToList()));
            // The timed-out cheque leaves one queued row and a fiscal result that is not yet
            // final.
            Assert.False(Read(h, db => db.FiscalResultCacheTable.Single()).IsFinal);
            var log = Listen(h.WebKassa);

            reg.TrySendPendingRequestsOnly();

            // On resend the stub answers code 14 for the cheque it already holds. The plug-in must
            // take that as delivered: the row is marked sent, nothing is dead-lettered, and the
            // result becomes final, linked by ExternalCheckNumber to the queued CorrelationId.
            Assert.Single(log, l => l.Contains("/check -> 14"));
            Assert.True(Read(h, db => db.RequestCacheTable.Single()).IsSent);
            Assert.Empty(Read(h, db => db.DeadLetterQueueTable.ToList()));
            var result = Read(h, db => db.FiscalResultCacheTable.Single());
            Assert.Equal(queued.CorrelationId, result.ExternalCheckNumber);
            Assert.True(result.IsFinal);
            Assert.NotNull(result.CheckNumber);
        }

        [Fact]
        public void FinalCheque_WaitsBehindItsUndeliveredPrepaymentAndIsDeliveredAfterIt()
        {
            using var h = new PluginHarness();
            var reg = StartedWithoutBackgroundSender(h);
            // A processed cash prepayment of 400 is registered on an order the host knows, then
            // fiscalised while WebKassa is stopped, so it is queued.
            var prepayment = new OrderPayment { Sum = 400m, IsPrepay = true, Status = PaymentStatus.Processed, Type = new PaymentType { Kind = PaymentTypeKind.Cash } };
            var order = new Order { Payments = { prepayment } };
            h.Host.Orders.Add(order);
            h.WebKassa.Stop();
            reg.DoCheque(PluginHarness.Cheque(order.Id, 400m, prepaymentIds: prepayment.Id), h.Host, h.Host, h.Host);

            // back online, but the prepayment is refused once (code 4): the final cheque is queued behind it, not sent
            h.WebKassa.Config.Cashboxes[0].Status = "BlockedByOfd";
            // A free alternative port is set while the stub is stopped, so Start listens on it.
            // Force505 below has effect only when AlternativePort is above 0.
            h.WebKassa.Config.AlternativePort = WebKassaStubServer.FreePort();
            h.WebKassa.Start();
            // Final cheque: price 1000 less 400 already prepaid, leaving 600.
            var final = PluginHarness.Cheque(order.Id, 600m);
            final.Sales[0].Price = 1000m;
            final.PrepaymentSum = 400m;
            reg.DoCheque(final, h.Host, h.Host, h.Host);
            var rows = Read(h, db => db.RequestCacheTable.OrderBy(x => x.Id).ToList());
            Assert.Equal(2, rows.Count);
            // Sending the final cheque first tried the queued prepayment, which was refused once
            // (RetryCount 1). The final cheque was then queued behind it as FinalPayment instead
            // of being sent.
            Assert.Equal((1, FiscalOperationFlowType.FinalPayment), (rows[0].RetryCount, rows[1].FlowType));

            // a retriable refusal (505) keeps the prepayment pending past the dead-letter count; the final cheque is not tried
            h.WebKassa.Force505 = true;
            // Under 505 the prepayment reaches RetryCount 2, yet, unlike the code 4 case in the
            // offline test, it is neither sent nor dead-lettered. The final row is never
            // attempted: no retry and no LastAttemptDateTime.
            reg.TrySendPendingRequestsOnly();
            rows = Read(h, db => db.RequestCacheTable.OrderBy(x => x.Id).ToList());
            Assert.Equal((2, false), (rows[0].RetryCount, rows[0].IsSent));
            Assert.Equal((0, false, false), (rows[1].RetryCount, rows[1].LastAttemptDateTime.HasValue, rows[1].IsSent));
            Assert.Empty(Read(h, db => db.DeadLetterQueueTable.ToList()));

            h.WebKassa.Force505 = false;
            h.WebKassa.Config.Cashboxes[0].Status = "ReadyToWork";
            // With the cash box ready and 505 off, one flush delivers both rows.
            reg.TrySendPendingRequestsOnly();
            Assert.All(Read(h, db => db.RequestCacheTable.ToList()), x => Assert.True(x.IsSent));
            var results = Read(h, db => db.FiscalResultCacheTable.Where(x => x.OrderId == order.Id).ToList());
            // Check numbers are compared as numbers to prove that the prepayment was fiscalised
            // before the final cheque.
            var prepaid = long.Parse(results.Single(x => x.PrepaymentId != null).CheckNumber);
            var closed = long.Parse(results.Single(x => x.PrepaymentId == null).CheckNumber);
            Assert.True(prepaid < closed, $"prepayment {prepaid} must reach WebKassa before the final cheque {closed}");
        }

        /// <summary>Started, but left out of the background sender (its 60-s tick would flush at an unknown moment): only the test flushes.</summary>
        private static WebKassaCashRegister StartedWithoutBackgroundSender(PluginHarness h, CashRegisterSettings settings = null)
        {
            var reg = h.Started(settings);
            // Only this register's DeviceId is removed from the shared sender instance.
            OfflineQueueBackgroundSender.Instance.Unregister(reg.DeviceId);
            return reg;
        }

        /// <summary>
        /// A new context is opened for each read and disposed on return. The lambda must therefore
        /// finish its query (ToList, Single, Count) inside, not return a deferred query.
        /// </summary>
        private static T Read<T>(PluginHarness h, Func<DbContext, T> read)
        {
            using var db = h.Database();
            return read(db);
        }

        /// <summary>
        /// The queue replaces whatever Log was set before, including the console. A concurrent
        /// collection is used because the stub serves each request on its own thread-pool task.
        /// </summary>
        private static ConcurrentQueue<string> Listen(WebKassaStubServer webKassa)
        {
            var lines = new ConcurrentQueue<string>();
            webKassa.Log = lines.Enqueue;
            return lines;
        }
    }
}
