/*
 * Builds reader-mapping delegates that walk an IDataReader row by row and collect one or more
 * named columns from each row into a list. Each factory only captures the column names, and
 * nothing is read until the returned delegate is invoked with a reader, which it then advances to
 * the end. Every column value goes through GetSafeValue with the requested type, and the tuple
 * variants read their columns in argument order for each row.
 */
using System;
using System.Collections.Generic;

namespace FbPerformance.TH
{
    /// <summary>
    /// Each mapper returns a List although the delegate type promises only an IEnumerable, so
    /// callers get a fully materialized result; a reader with no rows yields an empty list, not
    /// null.
    /// </summary>
    public static class RepositoryExtentions
    {
        public static MapReaderToEntities<DateTime> DateTimeListMapper(string key)
        {
            return reader =>
            {
                var result = new List<DateTime>();
                while (reader.Read())
                {
                    result.Add(reader.GetSafeValue<DateTime>(key));
                }
                return result;
            };
        }

        public static MapReaderToEntities<string> StringListMapper(string key)
        {
            return reader =>
            {
                var result = new List<string>();
                while (reader.Read())
                {
                    result.Add(reader.GetSafeValue<String>(key));
                }
                return result;
            };
        }

        public static MapReaderToEntities<int> IntListMapper(string key)
        {
            return reader =>
            {
                var result = new List<int>();
                while (reader.Read())
                {
                    result.Add(reader.GetSafeValue<int>(key));
                }
                return result;
            };
        }

        /// <summary>
        /// For a row with key0 = 3 and key1 = 8 this yields Tuple(3, 8), and both columns are read
        /// as int.
        /// </summary>
        public static MapReaderToEntities<Tuple<int, int>> TupleMapper(string key0, string key1)
        {
            return reader =>
            {
                var result = new List<Tuple<int, int>>();
                while (reader.Read())
                {
                    result.Add(new Tuple<int, int>(reader.GetSafeValue<int>(key0), reader.GetSafeValue<int>(key1)));
                }
                return result;
            };
        }

        public static MapReaderToEntities<Tuple<int, int, int>> TupleMapper(string key0, string key1, string key2)
        {
            return reader =>
            {
                var result = new List<Tuple<int, int, int>>();
                while (reader.Read())
                {
                    result.Add(new Tuple<int, int, int>(reader.GetSafeValue<int>(key0), reader.GetSafeValue<int>(key1), reader.GetSafeValue<int>(key2)));
                }
                return result;
            };
        }

        /// <summary>
        /// Same row walk as the int tuples, but the first column is read as string and the second
        /// as int.
        /// </summary>
        public static MapReaderToEntities<Tuple<string, int>> TupleMapperString_Int(string key0, string key1)
        {
            return reader =>
            {
                var result = new List<Tuple<string, int>>();
                while (reader.Read())
                {
                    result.Add(new Tuple<string, int>(reader.GetSafeValue<string>(key0), reader.GetSafeValue<int>(key1)));
                }
                return result;
            };
        }

        /// <summary>
        /// Generic form of the single-column mappers above; DateTimeListMapper(key) does the same
        /// as ListMapper&lt;DateTime&gt;(key).
        /// </summary>
        public static MapReaderToEntities<T> ListMapper<T>(string key)
        {
            return reader =>
            {
                var result = new List<T>();
                while (reader.Read())
                {
                    result.Add(reader.GetSafeValue<T>(key));
                }
                return result;
            };
        }
    }

}
