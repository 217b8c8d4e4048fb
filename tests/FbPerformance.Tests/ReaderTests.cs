/*
 * Checks the row mappers and reader extensions against values Firebird computes from rdb$database,
 * a system table with a single row, so no test table is needed. Each mapper is passed to a
 * Repository Find method, which hands it the reader. The tests pin down how nulls, enum text,
 * Danish yes text and missing columns are read, and that ISO-8859-1 bytes survive a round trip.
 */
using System;
using System.Collections.Generic;
using FbPerformance.TH;
using Xunit;

namespace FbPerformance.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void Mappers_ReadColumnsByNameInTheGivenOrder()
        {
            // TupleMapper reads columns in the order its arguments give, not the select order, so
            // the row a=1, b=2 becomes (2, 1).
            Assert.Equal(Tuple.Create(2, 1),
                Repository.FindOneDsql("select 1 as a, 2 as b from rdb$database", null, RepositoryExtentions.TupleMapper("b", "a")));
            // ListMapper takes one column from every row, so the two-row union gives both values.
            Assert.Equal(new[] { "x", "y" },
                Repository.FindAllDsql("select 'x' as s from rdb$database union all select 'y' from rdb$database", null,
                    RepositoryExtentions.ListMapper<string>("s")));
        }

        [Fact]
        public void DataRecord_NullsEnumsDanishBooleansAndMissingColumns()
        {
            // The lambda is the mapper itself, so the asserts run on the live reader, and it has
            // to call Read before any column can be read.
            Repository.FindOneDsql("select cast(null as integer) as n, 'PING' as t, 'Ja ' as ja, 'ja' as lower_ja, cast(null as varchar(3)) as nothing from rdb$database",
                null, reader =>
                {
                    Assert.True(reader.Read());
                    // A null integer reads as default(int), 0, unless a default such as 5 is
                    // given.
                    Assert.Equal(0, reader.GetSafeValue<int>("n"));
                    Assert.Equal(5, reader.GetSafeValue("n", 5));
                    // The upper-case text PING is expected to map to the lower-case enum member
                    // ping.
                    Assert.Equal(TestCase.ping, reader.GetSafeValue<TestCase>("t"));
                    // The yes test is case-sensitive but accepts the trailing space: 'Ja ' is true
                    // while 'ja' is false.
                    Assert.True(reader.GetSafeDanishBoolean("ja"));
                    Assert.False(reader.GetSafeDanishBoolean("lower_ja"));
                    // A null column is false unless the caller passes another default.
                    Assert.False(reader.GetSafeDanishBoolean("nothing"));
                    Assert.True(reader.GetSafeDanishBoolean("nothing", true));
                    // Asking for a column the reader does not have throws ApplicationException
                    // with the name in quotes.
                    var missing = Assert.Throws<ApplicationException>(() => reader.GetSafeValue<int>("absent"));
                    Assert.Contains("'absent'", missing.Message);
                    // The mapper's result is not used; an empty array only meets the return type.
                    return new int[0];
                });
        }

        [Fact]
        public void Iso88591Bytes_ReadBackAsTheSameString()
        {
            // ISO-8859-1 stores each of the 8 characters in one byte, where UTF-8 would need 10
            // because Æ and ø take two bytes each.
            var bytes = "Æblegrød".ConvertStringToISO88591ByteArray();
            Assert.Equal(8, bytes.Length);

            // Casting to character set octets passes the raw bytes through untranslated, so the
            // reader converts them back itself.
            var text = Repository.FindOneDsql("select cast(@s as varchar(20) character set octets) as s from rdb$database", null, reader =>
            {
                var result = new List<string>();
                while (reader.Read())
                {
                    result.Add(reader.ReadStringFromISO88591ByteArray("s"));
                }
                // FindOneDsql returns the first element of the mapper's list, here the single
                // decoded string.
                return result;
            }, Repository.CreateDataParameter("s", bytes));
            Assert.Equal("Æblegrød", text);
        }
    }
}
