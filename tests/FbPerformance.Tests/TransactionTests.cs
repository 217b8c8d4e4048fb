/*
 * Checks how TransactionTools and TransactionHelper decide whether work is committed, by counting
 * rows in a table the constructor recreates before each test. Count with a test's own transaction
 * sees that transaction's uncommitted rows, while Count(null) shows only what was committed. A
 * further test checks that an explicit connection string opens the database it names.
 */
using System;
using System.Data;
using System.IO;
using FbPerformance.TH;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace FbPerformance.Tests
{
    public class TransactionTests
    {
        private const string Insert = "insert into transaction_item (id) values (@id)";

        public TransactionTests()
        {
            Repository.ExecuteNonQueryDsql("recreate table transaction_item (id integer not null primary key)", null);
        }

        private static long Count(IDbTransaction transaction)
        {
            // count(*) comes back as a 64-bit value, so the mapper reads long.
            return Repository.FindOneDsql("select count(*) as n from transaction_item", transaction, RepositoryExtentions.ListMapper<long>("n"));
        }

        private static string DatabaseName(IDbTransaction transaction)
        {
            // mon$database reports the file of the database the transaction's connection is
            // attached to.
            return Repository.FindOneDsql("select mon$database_name as name from mon$database", transaction, RepositoryExtentions.StringListMapper("name"));
        }

        [Fact]
        public void InTransactionDo_CommitsOnSuccess_RollsBackAndRethrowsOnException()
        {
            // The action completes, so its row is committed and visible to a separate read.
            TransactionTools.InTransactionDo(t => Repository.ExecuteNonQueryDsql(Insert, t, Repository.CreateDataParameter("id", 1)));
            Assert.Equal(1, Count(null));

            // The action's exception comes back out with its own type, and id 2 is rolled back, so
            // the count stays 1.
            Assert.Throws<InvalidOperationException>(() => TransactionTools.InTransactionDo(t =>
            {
                Repository.ExecuteNonQueryDsql(Insert, t, Repository.CreateDataParameter("id", 2));
                throw new InvalidOperationException();
            }));
            Assert.Equal(1, Count(null));
        }

        [Fact]
        public void RejectTransationAfter_NeverCommits()
        {
            // Inside the action the row is visible through t, but it is rolled back when the
            // action ends.
            TransactionTools.RejectTransationAfter(t =>
            {
                Repository.ExecuteNonQueryDsql(Insert, t, Repository.CreateDataParameter("id", 1));
                Assert.Equal(1, Count(t));
            });
            Assert.Equal(0, Count(null));
        }

        [Fact]
        public void RepositoryCall_InACallersTransaction_LeavesTheOutcomeToItsOwner()
        {
            // A repository call given the owner's transaction does not commit it; the owner
            // rejects it, so nothing remains.
            using (var owner = new TransactionHelper())
            {
                Repository.ExecuteNonQueryDsql(Insert, owner.Transaction, Repository.CreateDataParameter("id", 1));
                Assert.Equal(1, Count(owner.Transaction));
                owner.RejectTransation();
            }
            Assert.Equal(0, Count(null));
        }

        [Fact]
        public void NamedDatabase_IsTheOneOpened()
        {
            var other = new FbConnectionStringBuilder(DatabaseConfiguration.DefaultDatabase);
            // A second database file in the same directory as the default one, overwritten if it
            // exists.
            other.Database = Path.Combine(Path.GetDirectoryName(other.Database), "fbperformance-other.fdb");
            FbConnection.CreateDatabase(other.ConnectionString, overwrite: true);
            try
            {
                IDbTransaction none = null;
                using (var helper = new TransactionHelper(other.ConnectionString, ref none))
                {
                    // Compares the server's reported database path with the one in the connection
                    // string.
                    Assert.Equal(other.Database, DatabaseName(helper.Transaction));
                }
                // InTransactionDo also accepts a connection string and returns the function's
                // result.
                Assert.Equal(other.Database, TransactionTools.InTransactionDo(DatabaseName, other.ConnectionString));
            }
            finally
            {
                // Dropping in finally removes the extra database file even when an assertion
                // fails.
                FbConnection.DropDatabase(other.ConnectionString);
            }
        }
    }
}
