namespace Zaltario.UDMAPI
{
    using System;

    /// <summary>
    /// The write transaction open on the current thread; each thread may hold one at a time.
    /// </summary>
    internal sealed class TransactionHolder : IDisposable
    {
        [ThreadStatic]
        private static TransactionHolder current;

        /// <summary>
        /// Opens a transaction for the current thread, or returns false when it already has one.
        /// </summary>
        public static bool TryGetOrCreateTransaction(out TransactionHolder holder)
        {
            if (current != null)
            {
                holder = null;
                return false;
            }

            holder = current = new TransactionHolder();
            return true;
        }

        /// <summary>
        /// Ends the transaction, so the thread may open another.
        /// </summary>
        public void Dispose()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }
}
