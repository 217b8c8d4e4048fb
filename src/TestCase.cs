/*
 * Enum with two named values, ambient and ping.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Security.Policy;

namespace FbPerformance
{
    public enum TestCase
    {
        ambient, ping
    }
}
