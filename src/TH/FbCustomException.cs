/*
 * Exception for failed database calls, carrying the built message and the original FbException as
 * its inner exception.
 */
using System;
using FirebirdSql.Data.FirebirdClient;

namespace FbPerformance.TH
{
    /// <summary>
    /// Data exceptions
    /// </summary>
    public class FbCustomException : Exception
    {
        public FbCustomException(string message, FbException fbException) : base(message, fbException)
        {
        }
    }
}
