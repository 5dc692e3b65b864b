/*
 * Checks that a write transaction is held per thread. A second transaction on the same thread
 * throws, another thread can open and close its own meanwhile, and disposing frees the thread for
 * a new one.
 */
namespace Zaltario.UDMAPI.Tests
{
    using System;
    using System.Threading;
    using Xunit;

    public class TransactionTests
    {
        [Fact]
        public void EachThreadHoldsOneWriteTransaction()
        {
            Exception otherThreadError = null;
            using (new CellularWriteTransaction())
            {
                Assert.Throws<InvalidOperationException>(() => new CellularWriteTransaction());

                var other = new Thread(() =>
                {
                    try
                    {
                        new CellularWriteTransaction().Dispose();
                    }
                    catch (Exception e)
                    {
                        // The other thread's error is kept so that it can be asserted after Join.
                        otherThreadError = e;
                    }
                });
                other.Start();
                other.Join();
            }

            Assert.Null(otherThreadError);
            // This succeeds because the using block above disposed the first transaction.
            new CellularWriteTransaction().Dispose();
        }
    }
}
