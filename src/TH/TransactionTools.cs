/*
 * Runs a callback inside a TransactionHelper and settles the transaction by outcome: on success it
 * accepts, on any exception it rejects and rethrows, and the using block disposes the helper
 * either way. Overloads take either a connection string for a new transaction or an optional
 * existing transaction, which is joined so its owner decides the final commit. The
 * RejectTransationAfter variants roll back even after success.
 */
using System;
using System.Data;
using System.Diagnostics;

namespace FbPerformance.TH
{
    public class TransactionTools
    {

        /// <summary>
        /// The callback receives the helper's wrapper, so passing that on to a nested
        /// InTransactionDo makes the inner call join this transaction rather than commit.
        /// </summary>
        [DebuggerNonUserCode]
        public static T InTransactionDo<T>(Func<IDbTransaction, T> func, IDbTransaction transaction = null)
        {
            // With transaction null, the helper opens a new connection on the default database and
            // owns it; otherwise it joins, and a failure only records a rollback flag.
            using (var h = new TransactionHelper(ref transaction))
            {
                try
                {
                    T result = func(h.Transaction);
                    h.AcceptTransaction();
                    return result;
                }
                catch
                {
                    h.RejectTransation();
                    throw;
                }
            }
        }


        /// <summary>
        /// Always starts a new transaction on connctionString, which the helper owns, so success
        /// commits before the result is returned.
        /// </summary>
        [DebuggerNonUserCode]
        public static T InTransactionDo<T>(Func<IDbTransaction, T> func, String connctionString)
        {
            using (var h = new TransactionHelper(connctionString))
            {
                try
                {
                    T result = func(h.Transaction);
                    h.AcceptTransaction();
                    return result;
                }
                catch
                {
                    h.RejectTransation();
                    throw;
                }
            }
        }

        [DebuggerNonUserCode]
        public static void InTransactionDo(Action<IDbTransaction> action, String connctionString)
        {
            using (var h = new TransactionHelper(connctionString))
            {
                try
                {
                    action(h.Transaction);
                    h.AcceptTransaction();
                }
                catch
                {
                    h.RejectTransation();
                    throw;
                }
            }
        }


        [DebuggerNonUserCode]
        public static void InTransactionDo(Action<IDbTransaction> action, IDbTransaction transaction = null)
        {
            using (var h = new TransactionHelper(ref transaction))
            {
                try
                {
                    action(h.Transaction);
                    h.AcceptTransaction();
                }
                catch
                {
                    h.RejectTransation();
                    throw;
                }
            }
        }


        /// <summary>
        /// Work done by the callback is never committed by this helper: an owning helper rolls
        /// back, and a joined one only flags the rollback.
        /// </summary>
        [DebuggerNonUserCode]
        public static void RejectTransationAfter(Action<IDbTransaction> action, IDbTransaction transaction = null)
        {
            using (var h = new TransactionHelper(ref transaction))
            {
                try
                {
                    action(h.Transaction);
                    h.RejectTransation();
                }
                catch
                {
                    h.RejectTransation();
                    throw;
                }
            }
        }

        [DebuggerNonUserCode]
        public static void RejectTransationAfter(Action<IDbTransaction> action, String connctionString)
        {
            using (var h = new TransactionHelper(connctionString))
            {
                try
                {
                    action(h.Transaction);
                    h.RejectTransation();
                }
                catch
                {
                    h.RejectTransation();
                    throw;
                }
            }
        }
    }





}
