/*
 * Runs stored procedures and text statements against Firebird. Each call goes through a
 * TransactionHelper built from the caller's transaction, with rows mapped by a caller-supplied
 * delegate. On success each method calls AcceptTransaction, and on any exception it calls
 * RejectTransation before rethrowing. Except in ExecuteScalar, an FbException is rethrown with the
 * statement and parameters, as FbCustomException or as the key-violation type. The factory methods
 * build parameters that AddList unwraps, and SetOutParameters copies output values back into
 * caller Wrapper objects after ExecuteNonQuery calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace FbPerformance.TH
{
    public static class Repository
    {
        public static IEnumerable<T> FindAll<T>(
            string procedureName,
            IDbTransaction transaction,
            MapReaderToEntitiesWithTransaction<T> mapper,
            params IDbDataParameter[] parameters)
        {
            // transaction is passed by ref, so the mapper below receives whatever value the
            // helper's constructor leaves in it.
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.StoredProcedure, procedureName))
                    {
                        command.Parameters.AddList(parameters);

                        // The mapper's result is returned after this reader is disposed, so it
                        // must already hold its rows rather than read from the reader lazily.
                        using (var reader = command.ExecuteReader(CommandBehavior.SingleResult))
                        {
                            var result = mapper(reader, transaction);
                            transactionHelper.AcceptTransaction();
                            // A null mapper result becomes an empty array, so callers get an empty
                            // sequence rather than null.
                            return result ?? new T[] { };
                        }
                    }
                }
                catch (FbException fbException)
                {
                    // Rejection runs before the exception is built, so it still happens when
                    // CreateFbCustomException throws the key-violation type itself.
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(procedureName, parameters, fbException);
                }
                catch (Exception)
                {
                    // Any non-Firebird exception, including one thrown by the mapper, is rethrown
                    // unchanged after rejection.
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        /// <summary>
        /// Same flow as FindAll, but the statement text runs as CommandType.Text and the mapper
        /// receives only the reader.
        /// </summary>
        public static IEnumerable<T> FindAllDsql<T>(
            string statementText,
            IDbTransaction transaction,
            MapReaderToEntities<T> mapper,
            params IDbDataParameter[] parameters)
        {
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.Text, statementText))
                    {
                        command.Parameters.AddList(parameters);

                        using (var reader = command.ExecuteReader(CommandBehavior.SingleResult))
                        {
                            var result = mapper(reader);
                            transactionHelper.AcceptTransaction();
                            return result ?? new T[] { };
                        }
                    }
                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(statementText, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        /// <summary>
        /// Text statement whose mapper also receives the transaction, as updated by the helper.
        /// </summary>
        public static IEnumerable<T> FindAllDsql<T>(
            string statementText,
            IDbTransaction transaction,
            MapReaderToEntitiesWithTransaction<T> mapper,
            params IDbDataParameter[] parameters)
        {
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.Text, statementText))
                    {
                        command.Parameters.AddList(parameters);

                        using (var reader = command.ExecuteReader(CommandBehavior.SingleResult))
                        {
                            var result = mapper(reader, transaction);
                            transactionHelper.AcceptTransaction();
                            return result ?? new T[] { };
                        }
                    }
                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(statementText, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the mapper's first item, or default(T) when it yields nothing, for example a
        /// DateTime of MinValue.
        /// </summary>
        public static T FindOneDsql<T>(
            string statementText,
            IDbTransaction transaction,
            MapReaderToEntities<T> mapper,
            params IDbDataParameter[] parameters)
        {
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.Text, statementText))
                    {
                        command.Parameters.AddList(parameters);

                        using (var reader = command.ExecuteReader(CommandBehavior.SingleResult))
                        {
                            // FirstOrDefault enumerates while the reader is still open. A null
                            // mapper result throws here instead of becoming empty, and ends in the
                            // generic catch.
                            var results = mapper(reader).FirstOrDefault();
                            transactionHelper.AcceptTransaction();
                            return results;
                        }
                    }
                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(statementText, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        /// <summary>
        /// Variant of FindOneDsql whose mapper also receives the transaction.
        /// </summary>
        public static T FindOneDsql<T>(
            string statementText,
            IDbTransaction transaction,
            MapReaderToEntitiesWithTransaction<T> mapper,
            params IDbDataParameter[] parameters)
        {
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.Text, statementText))
                    {
                        command.Parameters.AddList(parameters);

                        using (var reader = command.ExecuteReader(CommandBehavior.SingleResult))
                        {
                            var results = mapper(reader, transaction).FirstOrDefault();
                            transactionHelper.AcceptTransaction();
                            return results;
                        }
                    }
                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(statementText, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        /// <summary>
        /// Stored-procedure counterpart of the first FindAllDsql overload; the mapper receives only
        /// the reader.
        /// </summary>
        public static IEnumerable<T> FindAll<T>(
            string procedureName,
            IDbTransaction transaction,
            MapReaderToEntities<T> mapper,
            params IDbDataParameter[] parameters)
        {
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.StoredProcedure, procedureName))
                    {
                        command.Parameters.AddList(parameters);

                        using (var reader = command.ExecuteReader(CommandBehavior.SingleResult))
                        {
                            var result = mapper(reader);
                            transactionHelper.AcceptTransaction();
                            return result ?? new T[] { };
                        }
                    }
                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(procedureName, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        /// <summary>
        /// Error 335544665, a primary or unique key violation, is thrown here as
        /// ViolationOfPrimaryOrUniqueKeyConstraing, not returned, so callers get that type in place
        /// of FbCustomException.
        /// </summary>
        private static FbCustomException CreateFbCustomException(string procedureName, IEnumerable<IDbDataParameter> parameters, FbException fe)
        {
            // With one parameter named id holding 5, the message is the Firebird message, then
            // "Procedure: P", "Parameters:", "Name: id Value:5", a blank line and the error code,
            // each on its own line.
            var message = fe.Message + Environment.NewLine;
            message += $"Procedure: {procedureName}{Environment.NewLine}Parameters:{Environment.NewLine}{GetParametersAfString(parameters)}{Environment.NewLine}{fe.ErrorCode}";
            if (fe.ErrorCode == 335544665)
            {
                throw new ViolationOfPrimaryOrUniqueKeyConstraing(message, fe);
            }

            return new FbCustomException(message, fe);
        }

        /// <summary>
        /// Null gives an empty string. A parameter with a null value prints nothing after "Value:".
        /// </summary>
        private static string GetParametersAfString(IEnumerable<IDbDataParameter> parameters)
        {
            string referenceString = string.Empty;
            if (parameters != null)
            {
                foreach (var para in parameters)
                {
                    referenceString += $"Name: {para.ParameterName} Value:{para.Value}{Environment.NewLine}";
                }
            }

            return referenceString;
        }

        /// <summary>
        /// Delegates to the private helper below, moving the params array ahead of the transaction.
        /// </summary>
        public static T FindOne<T>(
            string procedureName,
            IDbTransaction transaction,
            MapReaderToEntitiesWithTransaction<T> mapper,
            params IDbDataParameter[] parameters)
        {
            return FindOneDbWorkMapReaderToEntitiesWithTransaction(procedureName, parameters, transaction, mapper);
        }

        static T FindOneDbWorkMapReaderToEntitiesWithTransaction<T>(string procedureName, IDbDataParameter[] parameters, IDbTransaction transaction, MapReaderToEntitiesWithTransaction<T> mapper)
        {
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.StoredProcedure, procedureName))
                    {
                        command.Parameters.AddList(parameters);

                        // SingleRow asks the provider for the first row only. FirstOrDefault
                        // yields default(T) when the procedure returns no rows.
                        using (var reader = command.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            var results = mapper(reader, transaction).FirstOrDefault();
                            transactionHelper.AcceptTransaction();
                            return results;
                        }
                    }
                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(procedureName, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        public static T FindOne<T>(
            string procedureName,
            IDbTransaction transaction,
            MapReaderToEntities<T> mapper,
            params IDbDataParameter[] parameters)
        {
            return FindOneDbWorkMapReaderToEntities(procedureName, parameters, transaction, mapper);
        }

        /// <summary>
        /// Same as the helper above, but the mapper receives only the reader.
        /// </summary>
        static T FindOneDbWorkMapReaderToEntities<T>(string procedureName, IDbDataParameter[] parameters, IDbTransaction transaction, MapReaderToEntities<T> mapper)
        {
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.StoredProcedure, procedureName))
                    {
                        command.Parameters.AddList(parameters);

                        using (var reader = command.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            var results = mapper(reader).FirstOrDefault();
                            transactionHelper.AcceptTransaction();
                            return results;
                        }
                    }
                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(procedureName, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the affected-row count reported by the provider and fills any output wrappers
        /// among the parameters.
        /// </summary>
        public static int ExecuteNonQuery(
            string procedureName,
            IDbTransaction transaction,
            params IDbDataParameter[] parameters)
        {
            int affectedRows;
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.StoredProcedure, procedureName))
                    {
                        command.Parameters.AddList(parameters);
                        affectedRows = command.ExecuteNonQuery();
                        // Runs before AcceptTransaction, so the caller's wrappers are already
                        // filled even if AcceptTransaction then throws.
                        SetOutParameters(command, parameters);

                        transactionHelper.AcceptTransaction();
                    }

                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(procedureName, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }

            return affectedRows;
        }

        /// <summary>
        /// Text-statement counterpart of ExecuteNonQuery, with the same output-parameter handling.
        /// </summary>
        public static int ExecuteNonQueryDsql(
            string sql,
            IDbTransaction transaction,
            params IDbDataParameter[] parameters)
        {
            int affectedRows;
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.Text, sql))
                    {
                        command.Parameters.AddList(parameters);
                        affectedRows = command.ExecuteNonQuery();
                        SetOutParameters(command, parameters);
                        transactionHelper.AcceptTransaction();
                    }

                }
                catch (FbException fbException)
                {
                    transactionHelper.RejectTransation();
                    throw CreateFbCustomException(sql, parameters, fbException);
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }

            return affectedRows;
        }

        /// <summary>
        /// A null or DBNull scalar becomes default(T) through ConvertFromDBValue. With no
        /// FbException branch, provider errors reach the caller as FbException after rejection.
        /// </summary>
        public static T ExecuteScalar<T>(
            string procedureName,
            IDbTransaction transaction,
            params IDbDataParameter[] parameters)
        {
            using (var transactionHelper = new TransactionHelper(ref transaction))
            {
                try
                {
                    using (var command = transactionHelper.CreateCommand(CommandType.StoredProcedure, procedureName))
                    {
                        command.Parameters.AddList(parameters);

                        var result = DataConverter.ConvertFromDBValue<T>(command.ExecuteScalar());
                        transactionHelper.AcceptTransaction();
                        return result;
                    }
                }
                catch (Exception)
                {
                    transactionHelper.RejectTransation();
                    throw;
                }
            }
        }

        public static IDbDataParameter CreateDataIdentityParameter(string parameterName, int? value)
        {
            // Only positive ids are kept: 7 stays 7, while 0, -3 and null all become a null
            // parameter value.
            return CreateDataParameter(parameterName, value != null ? (value.Value > 0 ? value.Value : (int?)null) : null);
        }

        public static IDbDataParameter CreateDataParameter(string parameterName, object value)
        {
            // The FbParameter and its wrapper share the same name, so error messages show the name
            // used here.
            var parameter = new FbParameter(parameterName, value);

            return new FbInParameterWrapper(parameter, parameterName);
        }

        public static IDbDataParameter[] CreateLazyFirebirdDataParameter(params object[] value)
        {
            // Parameters are named by position: ("a", 3) gives "0" = "a" and "1" = 3. They are
            // plain FbParameters, so AddList adds them as they are and SetOutParameters never
            // writes to them.
            var parameters = new FbParameter[value.Length];
            for (int i = 0; i < value.Length; i++)
            {
                parameters[i] = new FbParameter($"{i}", value[i]);
            }
            return parameters;
        }


        public static IDbDataParameter CreateOutParameter<T>(string parameterName, T wrapperValue, DbType dbType) where T : Wrapper
        {
            // An output parameter carries only a type. After execution, its value reaches
            // wrapperValue through SetOutParameters, so the caller keeps that object to read the
            // result.
            var parameter = new FbParameter(parameterName, dbType) { Direction = ParameterDirection.Output };

            return new FbOutParameterWrapper<T>(parameter, wrapperValue, parameterName);
        }


        public static void SetOutParameters(IDbCommand command, IDbDataParameter[] parameters)
        {
            // Walks the command's parameters in order and handles only those with Direction
            // Output. InputOutput and ReturnValue parameters are skipped.
            for (int i = 0; i < command.Parameters.Count; i++)
            {
                var parameter = command.Parameters[i];

                if(parameter is FbParameter)
                {
                    FbParameter p = parameter as FbParameter;
                    if (p.Direction == ParameterDirection.Output)
                    {
                        // The same index is used in both collections, which holds because AddList
                        // adds the passed parameters one-for-one in array order.
                        var x = parameters[i];

                        // SetValue is virtual, so this reaches FbOutParameterWrapper<T>.SetValue.
                        // That in turn stores the value in the caller's Wrapper only when it has
                        // the wrapper's type.
                        if (x is FbOutParameter)
                        {
                            (x as FbOutParameter).SetValue(p.Value);
                        }
                    }
                }
            }
        }
    }
}
