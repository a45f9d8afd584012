/*
 * Pairs a transaction ID with an opaque handle. Both are set only by the constructor and are
 * read-only afterwards, so the Int32.MaxValue initializer is always overwritten.
 */
namespace MinoVel.OPCDA_
{
    using System;

    public class Transaction
    {
        private object m_handle = null;
        private int m_transactionID = Int32.MaxValue;

        public Transaction(int transId, object handle)
        {
            m_transactionID = transId;
            m_handle = handle;
        }

        public object Handle
        {
            get { return m_handle; }
        }

        public int TransactionID
        {
            get { return m_transactionID; }
        }
    }
}
