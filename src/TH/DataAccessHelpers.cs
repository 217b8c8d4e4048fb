/*
 * Declares delegate shapes that turn an open data reader, optionally with its transaction, into a
 * sequence of entities or into an action with no result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;

namespace FbPerformance.TH
{
    public delegate IEnumerable<T> MapReaderToEntitiesWithTransaction<T>(IDataReader reader, IDbTransaction transaction);
    public delegate IEnumerable<T> MapReaderToEntities<T>(IDataReader reader);
    public delegate void Action(IDataReader reader, IDbTransaction transaction);
}
