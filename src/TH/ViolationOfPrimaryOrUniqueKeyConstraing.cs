/*
 * Exception carrying its own message, with an FbException kept as the inner exception.
 */
using FirebirdSql.Data.FirebirdClient;
using System;

namespace FbPerformance.TH
{
    public class ViolationOfPrimaryOrUniqueKeyConstraing : Exception
    {
        public ViolationOfPrimaryOrUniqueKeyConstraing(string message, FbException fbException) : base(message, fbException)
        {
        }
    }
}
