/*
 * Runs DataAccess end to end over the connection entry named Test, covering plain SQL, inserts
 * that return ids, stored procedures, readers, data sets, transactions and error logging. The
 * shared xUnit collection keeps these tests from running in parallel with each other. Every test
 * creates its own tables without IF NOT EXISTS, so the database must start without them and the
 * names must not clash between tests.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using Service.PublicClass;
using Xunit;

namespace Service.Data.Tests
{
    [Collection("StandIn")]
    public class DataAccessTests
    {
        static SqlParameter[] Name(string name)
        {
            return new[] { new SqlParameter("@Name", name) };
        }

        /// <summary>
        /// The (int) unboxing needs the count to come back as Int32; an Int64 would throw
        /// InvalidCastException.
        /// </summary>
        static int Count(string table)
        {
            return (int)DataAccess.GetDataSet("Test", "SELECT COUNT(*) FROM " + table).Tables[0].Rows[0][0];
        }

        [Fact]
        public void ExecuteSqlRunsPlainAndWithParameters()
        {
            DataAccess.ExecuteSql("Test", "CREATE TABLE Plain (Name TEXT)");
            // The same method is called first without parameters and then with a parameter array.
            DataAccess.ExecuteSql("Test", "INSERT INTO Plain (Name) VALUES (@Name)", Name("Ann"));
            Assert.Equal("Ann", DataAccess.GetDataSet("Test", "SELECT Name FROM Plain").Tables[0].Rows[0]["Name"]);
        }

        [Fact]
        public void InsertSqlRutSysNoGivesTheNewRowNumber()
        {
            DataAccess.ExecuteSql("Test", "CREATE TABLE Numbered (Id INTEGER PRIMARY KEY, Name TEXT)");
            string sql = "INSERT INTO Numbered (Name) VALUES (@Name); SELECT CAST(last_insert_rowid() AS INT)";
            // The table is new, so the rowids start at 1 for Ann and 2 for Bob; on a database that
            // already holds Numbered, the CREATE TABLE fails first.
            Assert.Equal(1, DataAccess.InsertSqlRutSysNo("Test", sql, Name("Ann")));
            Assert.Equal(2, DataAccess.InsertSqlRutSysNo("Test", sql, Name("Bob")));
        }

        [Fact]
        public void ExecuteSqlByProcedureRunsWithAndWithoutParameters()
        {
            DataAccess.ExecuteSql("Test", "CREATE TABLE Procs (Name TEXT)");
            DataAccess.ExecuteSql("Test", "CREATE PROCEDURE AddProc @Name NVARCHAR(50) AS INSERT INTO Procs (Name) VALUES (@Name)");
            DataAccess.ExecuteSql("Test", "CREATE PROCEDURE ClearProcs AS DELETE FROM Procs");
            // The procedures take one parameter (AddProc) or none (ClearProcs), so
            // ExecuteSqlByProcedure is run both with a parameter array and without one; the counts
            // 1 and then 0 show that each body ran.
            DataAccess.ExecuteSqlByProcedure("Test", "AddProc", Name("Ann"));
            Assert.Equal(1, Count("Procs"));
            DataAccess.ExecuteSqlByProcedure("Test", "ClearProcs");
            Assert.Equal(0, Count("Procs"));
        }

        /// <summary>
        /// Reads the first column of every row, then checks that disposing the reader closed its connection.
        /// </summary>
        static List<string> ReadAll(SqlDataReader reader)
        {
            // SqlDataReader offers its connection only through this non-public property, so it is
            // read before the reader is disposed, to check the connection's state afterwards. If
            // the property is renamed, GetProperty gives null and this line throws
            // NullReferenceException.
            SqlConnection conn = (SqlConnection)typeof(SqlDataReader).GetProperty("Connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader);
            List<string> names = new List<string>();
            using (reader)
            {
                while (reader.Read()) names.Add(reader.GetString(0));
            }
            // The test requires the connection to be closed once the reader is disposed; a reader
            // method that leaves its connection open fails here.
            Assert.Equal(ConnectionState.Closed, conn.State);
            return names;
        }

        [Fact]
        public void ReadersReadRowsAndCloseTheConnection()
        {
            DataAccess.ExecuteSql("Test", "CREATE TABLE Readers (Name TEXT); INSERT INTO Readers VALUES ('Ann'); INSERT INTO Readers VALUES ('Bob')");
            DataAccess.ExecuteSql("Test", "CREATE PROCEDURE ReadAll AS SELECT Name FROM Readers ORDER BY Name");
            DataAccess.ExecuteSql("Test", "CREATE PROCEDURE ReadOne @Name NVARCHAR(50) AS SELECT Name FROM Readers WHERE Name = @Name");
            // All four reader methods are covered, for plain SQL and for procedures, each with and
            // without parameters; ORDER BY keeps the expected order fixed.
            Assert.Equal(new[] { "Ann", "Bob" }, ReadAll(DataAccess.GetDataReader("Test", "SELECT Name FROM Readers ORDER BY Name")));
            Assert.Equal(new[] { "Bob" }, ReadAll(DataAccess.GetDataReader("Test", "SELECT Name FROM Readers WHERE Name = @Name", Name("Bob"))));
            Assert.Equal(new[] { "Ann", "Bob" }, ReadAll(DataAccess.GetDataReaderByProcedure("Test", "ReadAll")));
            Assert.Equal(new[] { "Ann" }, ReadAll(DataAccess.GetDataReaderByProcedure("Test", "ReadOne", Name("Ann"))));
        }

        [Fact]
        public void DataSetsAreFilled()
        {
            DataAccess.ExecuteSql("Test", "CREATE TABLE Sets (Id INTEGER, Name TEXT); INSERT INTO Sets VALUES (1, 'Ann'); INSERT INTO Sets VALUES (2, 'Bob')");
            DataAccess.ExecuteSql("Test", "CREATE PROCEDURE SetAll AS SELECT Id, Name FROM Sets ORDER BY Id");
            DataAccess.ExecuteSql("Test", "CREATE PROCEDURE SetOne @Name NVARCHAR(50) AS SELECT Id, Name FROM Sets WHERE Name = @Name");
            Assert.Equal(2, DataAccess.GetDataSet("Test", "SELECT Id, Name FROM Sets").Tables[0].Rows.Count);
            // Assert.Equal compares the boxed int 2 with the boxed cell, so this passes only if Id
            // comes back as Int32: a boxed Int64 of 2 is not equal.
            Assert.Equal(2, DataAccess.GetDataSet("Test", "SELECT Id, Name FROM Sets WHERE Name = @Name", Name("Bob")).Tables[0].Rows[0]["Id"]);
            Assert.Equal("Bob", DataAccess.GetDataSetByProcedure("Test", "SetAll").Tables[0].Rows[1]["Name"]);
            Assert.Equal(1, DataAccess.GetDataSetByProcedure("Test", "SetOne", Name("Ann")).Tables[0].Rows[0]["Id"]);
        }

        [Fact]
        public void ExecuteSqlTransCommitsAll()
        {
            DataAccess.ExecuteSql("Test", "CREATE TABLE Committed (Name TEXT)");
            string insert = "INSERT INTO Committed (Name) VALUES (@Name)";
            // Three overloads: a SortedList that maps each SQL text to its parameters, given with
            // and without an ArrayList of those texts, and a plain list of statements. Each call
            // commits, so Ann, Bob, Cy and Di give 4 rows.
            Assert.True(DataAccess.ExecuteSqlTrans("Test", new SortedList { { insert, Name("Ann") } }, new ArrayList { insert }));
            Assert.True(DataAccess.ExecuteSqlTrans("Test", new SortedList { { insert, Name("Bob") } }));
            Assert.True(DataAccess.ExecuteSqlTrans("Test", new List<string> { "INSERT INTO Committed VALUES ('Cy')", "INSERT INTO Committed VALUES ('Di')" }));
            Assert.Equal(4, Count("Committed"));
        }

        [Fact]
        public void ExecuteSqlTransRollsBackAllOnAFailure()
        {
            DataAccess.ExecuteSql("Test", "CREATE TABLE RolledBack (Name TEXT)");
            string insert = "INSERT INTO RolledBack (Name) VALUES (@Name)";
            // Each call pairs a good insert with one into the absent table Missing, whose entry
            // has null for no parameters. A result of false alone would only show that the failure
            // was reported; the count of 0 below also shows the good insert was undone.
            Assert.False(DataAccess.ExecuteSqlTrans("Test", new SortedList { { insert, Name("Ann") }, { "INSERT INTO Missing VALUES (1)", null } }, new ArrayList { insert, "INSERT INTO Missing VALUES (1)" }));
            Assert.False(DataAccess.ExecuteSqlTrans("Test", new SortedList { { insert, Name("Bob") }, { "INSERT INTO Missing VALUES (1)", null } }));
            Assert.False(DataAccess.ExecuteSqlTrans("Test", new List<string> { "INSERT INTO RolledBack VALUES ('Cy')", "INSERT INTO Missing VALUES (1)" }));
            Assert.Equal(0, Count("RolledBack"));
        }

        [Fact]
        public void AFailingCallIsLoggedInGB2312()
        {
            // The table name is not ASCII, so the log must keep such characters, and the test
            // reads the file back as GB2312.
            string sql = "SELECT * FROM 不存在 WHERE Name = @Name";
            // Assert.Throws demands exactly SqlException, so the failure must reach the caller
            // after it is logged, neither swallowed nor wrapped.
            Assert.Throws<SqlException>(() => DataAccess.ExecuteSql("Test", sql, Name("Ann")));
            // The log holds earlier entries too, hence Contains; the file lies at
            // App_Data\DBErrLog\SqlErrorLog.txt under the base directory.
            string log = File.ReadAllText(Path.Combine(Dir.App_Data, "DBErrLog", "SqlErrorLog.txt"), Encoding.GetEncoding("gb2312"));
            Assert.Contains("#########Sql异常开始#########", log);
            // The entry must hold the connection name and the SQL text, each followed by a tab.
            Assert.Contains("\tTest\t" + sql + "\t", log);
        }
    }
}
