namespace Zaltario.UDMAPI
{
    using System;
    
    /// <summary>
    /// Make consistent changes to the site and all areas in the site. This allows multiple changes planned together to
    /// be made together in the UDM, and ensure that other users of the system do not see "broken" data.
    /// 
    /// <para>The transaction is rolled back if <see cref="ISite.Dispose"/> is called before any changes are committed
    /// with <see cref="CellularObject.CommitChanges"/>.</para>
    /// 
    /// <para>Changes are not persistent until the transaction is committed by a call to <see cref="CellularObject.CommitChanges"/>.</para>
    /// 
    /// <para>Transactions are atomic: to the outside world changes are either all made together or the UDM is unchanged.</para>
    /// 
    /// <para>Once <see cref="CellularObject.CommitChanges"/> has been called in a transaction, further changes may not be made
    /// with that transaction.</para>
    /// 
    /// <para>Since the use of <see cref="TransactionHolder"/> is not enforced at compile time, programmers must
    /// make their own efforts to check whether a transaction is running when writing library code (see
    /// <see cref="TransactionHolder.TransactionInProgress()"/> for an example of this).</para>
    /// </summary>
    public sealed class CellularWriteTransaction : IDisposable
    {
        private readonly TransactionHolder holder;

        private bool disposed;

        /// <summary>
        /// Begin a new transaction for the given site. The definition of the site is the content of the site's XML
        /// file when it was opened by the <see cref="Client"/>.
        ///
        /// <para>Site transactions are restricted to one transaction per thread (to discourage users from forgetting to
        /// close them). <see cref="InvalidOperationException"/> will be thrown if this method is called while a write
        /// transaction is already active on the current thread. Opening a transaction for a different site than the one
        /// in use in an existing transaction is not allowed.</para>
        ///
        /// <para>Once the transaction has been committed, further changes must be in a new transaction.</para>
        /// </summary>
        public CellularWriteTransaction()
        {
            // The holder is shared per thread. This fails if the thread already has a transaction
            // this constructor cannot reuse.
            if (!TransactionHolder.TryGetOrCreateTransaction(out this.holder))
            {
                // The holder field stays unassigned on failure, and there is no object to dispose.
                throw new InvalidOperationException("Cannot create write transaction. If this is a site-level definition, use BatchChange instead.");
            }
        }

        /// <summary>
        /// Closes the transaction. Changes are only committed if <see cref="CellularObject.CommitChanges"/> has been
        /// called.
        /// </summary>
        public void Dispose()
        {
            // Guarded so that repeated Dispose calls release the holder only once.
            if (!this.disposed)
            {
                this.holder.Dispose();
                // The flag is set only after holder.Dispose returns. If that throws, a later
                // Dispose will try again.
                this.disposed = true;
            }
        }
    }
}
