using System;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace Service.Data.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port that ProConnInfo.config names, on a temporary database.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        readonly string dbFile = Path.GetTempFileName();

        public StandInFixture()
        {
            new SqlServerStandIn.SqlServerStandIn(14331, dbFile).Start();
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            File.Delete(dbFile);
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture> { }
}
