/*
 * Exercises Repository's stored-procedure, statement and error paths against one table and two
 * procedures that the constructor rebuilds before each test. Methods without the Dsql suffix take
 * a procedure name, and the Dsql variants take SQL text; every call here passes a null transaction
 * except one made inside a mapper. Out parameters reach the caller through a Wrapper bound by
 * CreateOutParameter.
 */
using System.Collections.Generic;
using System.Data;
using FbPerformance.TH;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace FbPerformance.Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// Named @ parameters, in contrast to the positional ? statement in the second test.
        /// </summary>
        private const string Insert = "insert into repository_item (id, name) values (@id, @name)";

        /// <summary>
        /// xUnit creates a new instance for every test, so recreate table gives each test an empty
        /// table and create or alter leaves the procedures in a known form.
        /// </summary>
        public RepositoryTests()
        {
            Repository.ExecuteNonQueryDsql("recreate table repository_item (id integer not null primary key, name varchar(20))", null);
            // Selectable procedure: each suspend emits one row, so n = 3 yields ids 1 to 3 named
            // item1, item2 and item3.
            Repository.ExecuteNonQueryDsql(@"create or alter procedure repository_numbers (n integer) returns (id integer, name varchar(20)) as
                begin
                  id = 1;
                  while (id <= n) do
                  begin
                    name = 'item' || id;
                    suspend;
                    id = id + 1;
                  end
                end", null);
            // Executable procedure with one output, used for both the scalar and the out-parameter
            // calls.
            Repository.ExecuteNonQueryDsql("create or alter procedure repository_double (x integer) returns (y integer) as begin y = x * 2; end", null);
        }

        [Fact]
        public void StoredProcedures_FindExecuteAndScalar()
        {
            // The procedure's input is bound by its parameter name n.
            var names = Repository.FindAll("repository_numbers", null, RepositoryExtentions.StringListMapper("name"),
                Repository.CreateDataParameter("n", 3));
            Assert.Equal(new[] { "item1", "item2", "item3" }, names);
            // FindOne keeps only the first value the mapper returns, here item1.
            Assert.Equal("item1", Repository.FindOne("repository_numbers", null, RepositoryExtentions.StringListMapper("name"),
                Repository.CreateDataParameter("n", 3)));

            // The mapper runs a further call in the transaction it is handed.
            MapReaderToEntitiesWithTransaction<int> doubled = (reader, transaction) =>
            {
                var result = new List<int>();
                while (reader.Read())
                {
                    // For n = 2 the rows have ids 1 and 2, and doubling them gives 2 and 4.
                    result.Add(Repository.ExecuteScalar<int>("repository_double", transaction,
                        Repository.CreateDataParameter("x", reader.GetSafeValue<int>("id"))));
                }
                return result;
            };
            Assert.Equal(new[] { 2, 4 }, Repository.FindAll("repository_numbers", null, doubled, Repository.CreateDataParameter("n", 2)));
            // With the same mapper, FindOne keeps only the first doubled value, 2.
            Assert.Equal(2, Repository.FindOne("repository_numbers", null, doubled, Repository.CreateDataParameter("n", 2)));

            var y = new Wrapper<int>();
            // The procedure's output y is written into the wrapper after the call: 21 doubled
            // gives 42.
            Repository.ExecuteNonQuery("repository_double", null,
                Repository.CreateDataParameter("x", 21), Repository.CreateOutParameter("y", y, DbType.Int32));
            Assert.Equal(42, y.Value);
            // Assigning another wrapper to Ref copies its value into the caller's wrapper.
            ((FbOutParameterWrapper<Wrapper<int>>)Repository.CreateOutParameter("y", y, DbType.Int32)).Ref = new Wrapper<int>(5);
            // The earlier 42 is replaced by the 5 from the assigned wrapper.
            Assert.Equal(5, y.Value);
        }

        [Fact]
        public void Statements_WithNamedAndPositionalParameters()
        {
            // Each CreateDataParameter is matched to the @ marker of the same name.
            Repository.ExecuteNonQueryDsql(Insert, null, Repository.CreateDataParameter("id", 1), Repository.CreateDataParameter("name", "one"));
            // One lazy parameter carries both values, filling the ? markers in order.
            Repository.ExecuteNonQueryDsql("insert into repository_item (id, name) values (?, ?)", null,
                Repository.CreateLazyFirebirdDataParameter(2, "two"));

            Assert.Equal(new[] { "one", "two" },
                Repository.FindAllDsql("select name from repository_item order by id", null, RepositoryExtentions.StringListMapper("name")));
            // A lazy parameter with one value fills the single ? marker.
            Assert.Equal("two", Repository.FindOneDsql("select name from repository_item where id = ?", null,
                RepositoryExtentions.StringListMapper("name"), Repository.CreateLazyFirebirdDataParameter(2)));
        }

        [Fact]
        public void Errors_CarryStatementAndParameters_KeyViolationHasItsOwnType()
        {
            // A failing statement is wrapped in FbCustomException, whose message holds the SQL
            // text and every parameter as Name and Value, with the driver's FbException kept as
            // the inner exception.
            var missing = Assert.Throws<FbCustomException>(() =>
                Repository.ExecuteNonQueryDsql("insert into repository_missing (id) values (@id)", null, Repository.CreateDataParameter("id", 7)));
            Assert.Contains("insert into repository_missing (id) values (@id)", missing.Message);
            Assert.Contains("Name: id Value:7", missing.Message);
            Assert.IsType<FbException>(missing.InnerException);

            // The first insert of id 1 succeeds, so the second one violates the primary key.
            Repository.ExecuteNonQueryDsql(Insert, null, Repository.CreateDataParameter("id", 1), Repository.CreateDataParameter("name", "one"));
            var duplicate = Assert.Throws<ViolationOfPrimaryOrUniqueKeyConstraing>(() =>
                Repository.ExecuteNonQueryDsql(Insert, null, Repository.CreateDataParameter("id", 1), Repository.CreateDataParameter("name", "again")));
            // The key violation gets its own exception type but still wraps the driver's
            // FbException.
            Assert.IsType<FbException>(duplicate.InnerException);
        }
    }
}
