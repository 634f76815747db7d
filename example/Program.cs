/*
 * A console demo of DataAccess over the connection entry named Demo: each name given is inserted
 * and its new id printed, then all rows are read back as User objects and printed. Any exception
 * prints only its message and makes the exit code 1; otherwise it is 0.
 */
using System;
using System.Data.SqlClient;
using Service.Data;

namespace Example
{
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Adds each name on the command line to table Users, then lists every user.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // IF NOT EXISTS lets the program run again on the same database, adding names to
                // the users already there.
                DataAccess.ExecuteSql("Demo", "CREATE TABLE IF NOT EXISTS Users (Id INTEGER PRIMARY KEY, Name TEXT)");
                foreach (string name in args)
                {
                    int id = DataAccess.InsertSqlRutSysNo("Demo", "INSERT INTO Users (Name) VALUES (@Name); SELECT CAST(last_insert_rowid() AS INT)", new[] { new SqlParameter("@Name", name) });
                    Console.WriteLine("Added " + name + " as user " + id);
                }
                foreach (User user in DataAccess.GetDataSet("Demo", "SELECT Id, Name FROM Users").Tables[0].ToList<User>())
                {
                    Console.WriteLine(user.Id + "\t" + user.Name);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
