/*
 * Reads the connection string named default from the application configuration.
 */
using System.Configuration;

namespace FbPerformance.TH
{
    public static class DatabaseConfiguration
    {
        public static string DefaultDatabase => ConfigurationManager.ConnectionStrings["default"].ConnectionString;
    }
}
