/*
 * Manages a Firebird connection and transaction for one unit of work: it either opens a new
 * connection and begins a read-uncommitted transaction, or adopts a transaction passed in by a
 * caller. IsReused separates the two cases, and only an owning helper commits, rolls back, closes
 * and disposes, so helpers that join a transaction leave the outcome to its owner. Commands are
 * created through the helper, bound to its transaction, tracked for disposal and counted on the
 * TransactionWrapper. Disposing an owning helper that was never accepted or rejected tries to
 * commit it.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using FirebirdSql.Data.FirebirdClient;
using System.Data.Common;
using System.Collections.Concurrent;

namespace FbPerformance.TH
{
    [DebuggerNonUserCode]
    public class TransactionHelper : IDisposable
    {
        private string _connectionString = null;
        /// <summary>
        /// Holds every command made by CreateCommand; Dispose disposes them whether or not this
        /// helper owns the connection.
        /// </summary>
        private readonly List<IDbCommand> commands = new List<IDbCommand>();

        /// <summary>
        /// ConnectTime and StartTransactionTime are measured only when Initialize opens a new
        /// connection; for an adopted transaction they stay zero.
        /// </summary>
        public TimeSpan ConnectTime { get; private set; }
        public TimeSpan StartTransactionTime { get; private set; }
        /// <summary>
        /// Set by RejectTransation and read only by AcceptTransaction on the same helper, so on an
        /// adopted transaction the flag stays on this helper and does not reach the owner.
        /// </summary>
        public Boolean HasPendingRollback { get; private set; }
        public Boolean IsComplete { get; private set; }


        public IDbConnection Connection { get; private set; }
        public TransactionWrapper Transaction { get; private set; }
        /// <summary>
        /// True when the transaction came from the caller; AcceptTransaction, RejectTransation and
        /// Dispose then leave commit, rollback and connection cleanup to the owner.
        /// </summary>
        public bool IsReused { get; private set; }
        public string ConnectionString
        {
            get
            {
                // An empty string also counts as unset, and the resolved default is cached in the
                // field.
                if (string.IsNullOrEmpty(_connectionString))
                    _connectionString = DatabaseConfiguration.DefaultDatabase;
                return _connectionString;
            }
        }
        public TransactionHelper()
        {
            IDbTransaction tansaction = null;
            Initialize(ref tansaction);
            Transaction = new TransactionWrapper(tansaction);
            Connection = tansaction.Connection;
        }

        public TransactionHelper(string connectionString)
        {
            this._connectionString = connectionString;
            IDbTransaction tansaction = null;
            Initialize(ref tansaction);
            Transaction = new TransactionWrapper(tansaction);
            Connection = tansaction.Connection;
        }

        /// <summary>
        /// The string is set before Initialize, so with a null transaction the new connection
        /// opens connectionString's database.
        /// </summary>
        public TransactionHelper(string connectionString, ref IDbTransaction transaction)
        {
            this._connectionString = connectionString;
            Initialize(ref transaction);

            if (transaction is TransactionWrapper)
                this.Transaction = transaction as TransactionWrapper;
            else
            {
                Transaction = new TransactionWrapper(transaction);
                // Writes the wrapper back into the caller's variable, so passing that variable to
                // a later helper makes it join this transaction instead of wrapping it again.
                transaction = Transaction;
            }

            Connection = transaction.Connection;
        }

        public TransactionHelper(ref IDbTransaction transaction) : this(null, ref transaction)
        {
        }

        /// <summary>
        /// Joins the other helper's transaction by taking its inner transaction and wrapping it
        /// anew, so this helper is reused rather than owning and counts commands on a separate
        /// wrapper that starts at zero.
        /// </summary>
        public TransactionHelper(TransactionHelper helper)
        {
            IDbTransaction transaction = helper.Transaction.Transaction;

            Initialize(ref transaction);
            if (transaction is TransactionWrapper)
                this.Transaction = transaction as TransactionWrapper;
            else
            {
                Transaction = new TransactionWrapper(transaction);
                transaction = Transaction;
            }

            Connection = transaction.Connection;
        }


        /// <summary>
        /// Sets IsReused and, when transaction is null, replaces it with a new transaction on a new
        /// connection; a supplied transaction keeps its connection, which is opened again if it was
        /// closed.
        /// </summary>
        private void Initialize(ref IDbTransaction transaction)
        {
            IsReused = false;
            if (transaction != null)
            {
                if (transaction.Connection.State == ConnectionState.Closed)
                    transaction.Connection.Open();
                IsReused = true;
            }
            else
            {
                var connection = new FbConnection(ConnectionString);
                var sw = Stopwatch.StartNew();
                connection.Open();
                ConnectTime = sw.Elapsed;
                sw.Restart();
                transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);
                StartTransactionTime = sw.Elapsed;
                IsReused = false;
            }
        }

        public IDbCommand CreateCommand(CommandType commandType)
        {
            IDbCommand command = CreateCommand();
            command.CommandType = commandType;
            return command;
        }

        public IDbCommand CreateCommand(string commandText)
        {
            IDbCommand command = CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = commandText;
            return command;
        }

        public IDbCommand CreateCommand(CommandType commandType, string commandText)
        {
            IDbCommand command = CreateCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;
            return command;
        }

        /// <summary>
        /// Every overload comes here, so each command starts as StoredProcedure, is enlisted in the
        /// inner transaction, tracked for disposal and counted on the wrapper;
        /// CreateCommand(string) keeps that StoredProcedure type.
        /// </summary>
        public IDbCommand CreateCommand()
        {
            IDbCommand command = Connection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.Transaction = Transaction.Transaction;
            commands.Add(command);
            Transaction.CommandCounterIncrement();
            return command;
        }

        public IDbDataParameter CreateParameter(string parameterName, object value)
        {
            return CreateDataParameter(parameterName, value);
        }

        public IDbDataParameter CreateParameter(string parameterName, DbType type)
        {
            return CreateDataParameter(parameterName, type);
        }

        public IDbDataParameter CreateParameter(string parameterName, DbType type, object value)
        {
            return CreateDataParameter(parameterName, type, value);
        }

        public IDataParameter CreateIdentityParameter(string parameterName, int? value)
        {
            return CreateIdentityDataParameter(parameterName, value);
        }

        public static IDbDataParameter CreateDataParameter(string parameterName, object value)
        {
            return new FbParameter(parameterName, value);
        }

        public static IDbDataParameter CreateDataParameter(string parameterName, DbType type)
        {
            return new FbParameter { ParameterName = parameterName, DbType = type };
        }

        public static IDbDataParameter CreateDataParameter(string parameterName, DbType type, object value)
        {
            return new FbParameter { ParameterName = parameterName, DbType = type, Value = value };
        }

        /// <summary>
        /// Null, zero and negative ids all become a null value: 0 gives null, -3 gives null, 7
        /// gives 7.
        /// </summary>
        public static IDataParameter CreateIdentityDataParameter(string parameterName, int? value)
        {
            return CreateDataParameter(parameterName,
                !value.HasValue ? null : (value.Value <= 0) ? (int?)null : value.Value);
        }


        /// <summary>
        /// Does nothing on a reused helper, which therefore never becomes complete. On an owner,
        /// HasPendingRollback can only still be set if the Rollback inside RejectTransation threw,
        /// and then this call retries the rollback instead of committing.
        /// </summary>
        public void AcceptTransaction()
        {
            if (!IsReused)
            {
                if (!HasPendingRollback)
                    Transaction.Commit();
                else
                {
                    Transaction.Rollback();
                    HasPendingRollback = false;
                }
                IsComplete = true;
            }
        }
        /// <summary>
        /// The flag is set before rolling back so that, if the owner's Rollback throws, it survives
        /// and a later AcceptTransaction or Dispose rolls back rather than commits.
        /// </summary>
        public void RejectTransation()
        {
            HasPendingRollback = true;
            if (!IsReused)
            {
                Transaction.Rollback();
                HasPendingRollback = false;
                IsComplete = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs for owning and reused helpers alike; an unfinished owning helper is committed here
        /// with any error swallowed, while a reused one passes through AcceptTransaction unchanged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsComplete)
            {
                try { AcceptTransaction(); }
                catch { }
            }
            // Every helper disposes the commands it created; only a helper that owns its
            // resources closes the connection and disposes the transaction and the connection.
            var commands = from x in this.commands where x != null select x;
            foreach (var command in commands)
            {
                try { command.Dispose(); }
                catch { }
            }
            if (!IsReused)
            {
                if (Connection.State != ConnectionState.Closed)
                {
                    try { Connection.Close(); }
                    catch { }
                }

                Transaction.Dispose();
                Connection.Dispose();
            }

        }

    }


    /// <summary>
    /// Passes every IDbTransaction member through to the inner transaction and adds a command
    /// counter; being an IDbTransaction itself, it can be handed around as a plain transaction and
    /// later recognized by TransactionHelper.
    /// </summary>
    [DebuggerNonUserCode]
    public class TransactionWrapper: IDbTransaction
    {
        /// <summary>
        /// Incremented by CreateCommand on every helper that shares this wrapper; nothing here
        /// resets it.
        /// </summary>
        public int CommandCounter { get; set; }

        public void CommandCounterIncrement()
        {
            CommandCounter++;
        }

        public IDbTransaction Transaction { get; private set; }
        public TransactionWrapper(IDbTransaction transaction)
        {
            Transaction = transaction;
        }
        public void Commit() { Transaction.Commit(); }
        public IDbConnection Connection { get { return Transaction.Connection; } }

        public IsolationLevel IsolationLevel { get { return Transaction.IsolationLevel; } }

        public void Rollback() { Transaction.Rollback(); }
        public void Dispose() { Transaction.Dispose(); }
    }




}
