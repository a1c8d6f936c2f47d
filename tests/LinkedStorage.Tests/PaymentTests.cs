/*
 * Tests the exact alchemy payment with an in-memory Stack that implements IAlchemyStock and writes
 * every debit, refund and notification to a shared journal. Plan returns null or a payment;
 * Reserve debits, and Finish either notifies the debits when the craft started or refunds them
 * when it did not.
 */
using System.Collections.Generic;
using Xunit;

namespace LinkedStorage.Tests
{
    public class PaymentTests
    {
        sealed class Stack : IAlchemyStock
        {
            readonly List<string> journal;
            public Stack(string name, string id, int count, List<string> journal) { Name = name; Id = id; Count = count; this.journal = journal; }
            public string Name;
            public object Identity { get { return this; } }
            public string Id { get; }
            /// <summary>
            /// Count is settable so a test can change a stock after planning.
            /// </summary>
            public int Count { get; set; }
            public bool Present { get; set; } = true;
            public void Debit(int count) { Count -= count; journal.Add("debit " + Name + " " + count); }
            public void Refund(int count) { Count += count; journal.Add("refund " + Name + " " + count); }
            public void Notify(int count) { journal.Add("notify " + Name + " " + count); }
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test starts with an empty journal.
        /// </summary>
        readonly List<string> journal = new List<string>();

        [Fact]
        public void ACostSpreadsOverStocksSkippingAbsentAndOtherItems()
        {
            var gone = new Stack("gone", "stick", 9, journal) { Present = false };
            var oil = new Stack("oil", "seed_oil", 9, journal);
            var a = new Stack("a", "stick", 2, journal);
            var b = new Stack("b", "stick", 5, journal);
            var stocks = new List<IAlchemyStock> { gone, oil, a, b };
            // Four sticks skip the absent stack and the seed oil stack, then take both of a's and
            // two of b's, in list order.
            var payment = ExactAlchemyPayment.Plan(new[] { new AlchemyCost("stick", 4, stocks) });
            Assert.True(payment.Reserve());
            Assert.Equal(new[] { "debit a 2", "debit b 2" }, journal);
            Assert.Equal(new[] { 9, 9, 0, 3 }, new[] { gone.Count, oil.Count, a.Count, b.Count });
        }

        [Fact]
        public void AShortfallGivesNoPlan()
        {
            var stocks = new List<IAlchemyStock> { new Stack("a", "stick", 2, journal) };
            Assert.Null(ExactAlchemyPayment.Plan(new[] { new AlchemyCost("stick", 3, stocks) }));
            // Two costs on the same stick stock add up to three against two, so there is no plan
            // either; a zero-count cost also gives null.
            Assert.Null(ExactAlchemyPayment.Plan(new[] { new AlchemyCost("stick", 1, stocks), new AlchemyCost("stick", 2, stocks) }));
            Assert.Null(ExactAlchemyPayment.Plan(new[] { new AlchemyCost("stick", 0, stocks) }));
        }

        [Fact]
        public void ReserveDebitsOnceAndAFailedStartRefundsInReverse()
        {
            var a = new Stack("a", "stick", 1, journal);
            var b = new Stack("b", "seed_oil", 1, journal);
            var stocks = new List<IAlchemyStock> { a, b };
            var payment = ExactAlchemyPayment.Plan(new[] { new AlchemyCost("stick", 1, stocks), new AlchemyCost("seed_oil", 1, stocks) });
            Assert.True(payment.Reserve());
            // A second Reserve refuses without debiting again; Finish(false) refunds b before a,
            // the reverse of the debits, and a is back at one.
            Assert.False(payment.Reserve());
            payment.Finish(false);
            Assert.Equal(new[] { "debit a 1", "debit b 1", "refund b 1", "refund a 1" }, journal);
            Assert.Equal(1, a.Count);
        }

        [Fact]
        public void AStartedCraftNotifiesEachDebitAndRefundsNothing()
        {
            var a = new Stack("a", "stick", 3, journal);
            var payment = ExactAlchemyPayment.Plan(new[] { new AlchemyCost("stick", 2, new List<IAlchemyStock> { a }) });
            Assert.True(payment.Reserve());
            // After a started craft, a later Finish(false) refunds nothing: the journal ends at
            // the notification and a keeps one stick.
            payment.Finish(true);
            payment.Finish(false);
            Assert.Equal(new[] { "debit a 2", "notify a 2" }, journal);
            Assert.Equal(1, a.Count);
        }

        [Fact]
        public void ReserveRefusesWhenAStockChangedSincePlanning()
        {
            var a = new Stack("a", "stick", 2, journal);
            var payment = ExactAlchemyPayment.Plan(new[] { new AlchemyCost("stick", 2, new List<IAlchemyStock> { a }) });
            // Lowering a to one after planning makes Reserve refuse before any debit.
            a.Count = 1;
            Assert.False(payment.Reserve());
            Assert.Empty(journal);
        }
    }
}
