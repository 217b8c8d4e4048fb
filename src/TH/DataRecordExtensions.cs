/*
 * Converts raw ADO.NET column values into typed results and prepares parameters for the Firebird
 * provider. ConvertFromDBValue turns null and DBNull into default(T). Otherwise it converts
 * booleans, enums and Guids, or casts directly. Each GetSafeValue overload and the named helpers
 * built on it first check for DBNull, then go through it. AddList unwraps FbParameterWrapper
 * objects so commands receive provider parameters, and two helpers convert between strings and ISO
 * 8859-1 bytes.
 */
using System.Data;
using System.Text;

namespace FbPerformance.TH
{
    public class DataConverter
    {
        public static T ConvertFromDBValue<T>(object value)
        {
            if (value == null || value == System.DBNull.Value)
                return default(T);

            // Convert.ToBoolean accepts numbers and the strings "True"/"False", so a column
            // holding 1 yields true.
            if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
                return (T)(object)System.Convert.ToBoolean(value);

            // The BaseType test matches only non-nullable enum types, since a nullable enum's base
            // type is ValueType. The parse ignores case and works on the value's text.
            if (typeof(T).BaseType == typeof(System.Enum))
                return (T)System.Enum.Parse(typeof(T), value.ToString(), true);

            // value as string is null for any non-string value, and the Guid constructor then
            // throws.
            if (typeof(T) == typeof(System.Guid))
                return (T)(object)new System.Guid(value as string);

            // This is an unboxing cast, so the stored type must match exactly: a boxed long read
            // as int throws InvalidCastException, while a boxed int read as int? works.
            return (T)value;
        }
    }

    public static class DataParameterExtensions
    {
        /// <summary>
        /// Wrappers are replaced by their inner FbParameter, so the command only holds provider
        /// parameters. They are added in array order, which SetOutParameters relies on to match
        /// them back.
        /// </summary>
        public static void AddList(this IDataParameterCollection thisList, IDbDataParameter[] addList)
        {
            foreach(var parameter in addList)
            {
                if(parameter is FbParameterWrapper)
                {
                    thisList.Add((parameter as FbParameterWrapper).Parameter);
                }
                else
                {
                    thisList.Add(parameter);
                }

            }
        }
    }
    public static class DataRecordExtensions
    {
        public static bool GetSafeDanishBoolean(this IDataRecord record, string name)
        {
            // && binds tighter than ?:, and it short-circuits, so the string cast is only reached
            // for non-null values. It is true only when the trimmed text equals "Ja"; a non-string
            // column makes the cast throw.
            return record[name] != System.DBNull.Value && ((string)record[name]).Trim() == "Ja" ? true : false;
        }

        public static bool GetSafeDanishBoolean(this IDataRecord record, string name, bool defaultValue)
        {
            // Returns defaultValue for DBNull; any other value is judged by the overload above.
            return record[name].Equals(System.DBNull.Value) ? defaultValue : record.GetSafeDanishBoolean(name);
        }

        public static T GetSafeValue<T>(this IDataRecord record, string name)
        {
            return record.GetSafeValue<T>(name, default(T));
        }

        public static T Sv<T>(this IDataRecord record, string name)
        {
            return record.GetSafeValue<T>(name, default(T)); 
        }

        public static T SafeValue<T>(this IDataRecord record, string name)
        {
            return record.GetSafeValue<T>(name, default(T));
        }


        public static T GetSafeValue<T>(this IDataRecord record, int index)
        {
            return record.GetSafeValue<T>(index, default(T));
        }

        /// <summary>
        /// A missing column name raises IndexOutOfRangeException from the record, which is rethrown
        /// as ApplicationException naming the column. Any conversion error from ConvertFromDBValue
        /// passes through unchanged.
        /// </summary>
        public static T GetSafeValue<T>(this IDataRecord record, string name, T defaultValue)
        {
            try
            {
                return record[name] != System.DBNull.Value ? DataConverter.ConvertFromDBValue<T>(record[name]) : defaultValue;
            }
            catch (System.IndexOutOfRangeException e)
            {
                throw new System.ApplicationException("Could not get value '" + name + "', column does not exist", e);
            }
        }

        /// <summary>
        /// Unlike the name overload, a bad index is not wrapped and propagates as thrown by the
        /// record.
        /// </summary>
        public static T GetSafeValue<T>(this IDataRecord record, int index, T defaultValue)
        {
            return record[index] != System.DBNull.Value ? DataConverter.ConvertFromDBValue<T>(record[index]) : defaultValue;
        }

        public static bool IsDBNull(this IDataRecord record, string name)
        {
            return record[name] == System.DBNull.Value;
        }

        /// <summary>
        /// Linear scan over all field names, compared case-insensitively with the current culture;
        /// an empty reader returns false.
        /// </summary>
        public static bool ContainsKey(this IDataReader dataReader, string name)
        {
            for (int i = 0; i < dataReader.FieldCount; i++)
            {

                if (dataReader.GetName(i).Equals(name, System.StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses GetSafeValue<byte[]> to convert a ISO 8859-1 encoded string in byte[] format into an internal string (utf-16).
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string ReadStringFromISO88591ByteArray(this IDataReader reader, string name)
        {
            var byteArray = reader.GetSafeValue<byte[]>(name, null);
            if (byteArray != null)
            {
                // ISO 8859-1 maps each byte to the character with the same code, so 0x41 becomes
                // "A" and the string length equals the array length.
                var isoEncoding = Encoding.GetEncoding("iso-8859-1");
                return isoEncoding.GetString(byteArray);
            }
            else
                return null;
        }

        /// <summary>
        /// Used to convert a string to user as parameter in a call to sql. 
        /// </summary>
        /// <param name="stringToConvert"></param>
        /// <returns></returns>
        public static byte[] ConvertStringToISO88591ByteArray(this string stringToConvert)
        {
            if (stringToConvert == null)
                return null;

            var isoEncoding = Encoding.GetEncoding("iso-8859-1");
            return isoEncoding.GetBytes(stringToConvert);
        }

        #region ather extension methods
        /// <summary>
        /// Like the other Hent helpers, this uses GetSafeValue, so a DBNull id yields 0 and a
        /// missing column throws ApplicationException.
        /// </summary>
        public static int HentId(this IDataRecord record)
        {
            return record.GetSafeValue<int>("id");
        }

        public static int? HentKlassetrin(this IDataRecord record)
        {

            // The nullable type makes a DBNull column come back as null rather than 0.
            return record.GetSafeValue<int?>("klassetrin");
        }

        public static int HentPerson_Id(this IDataRecord record)
        {

            return record.GetSafeValue<int>("person_id");
        }

        public static int HentInstitution_Id(this IDataRecord record)
        {
            return record.GetSafeValue<int>("institution_id");
        }
        #endregion
    }
}
