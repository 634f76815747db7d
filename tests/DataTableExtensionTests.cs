/*
 * Tests the DataTable and DataRow mapping extensions both ways: rows become objects by matching
 * column names to property names, and objects become a table with one column per property. Users
 * builds two rows with an Extra column that no property matches and a DBNull Name in the second
 * row. The last test times the DataAccess constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace Service.Data.Tests
{
    public class DataTableExtensionTests
    {
        /// <summary>
        /// Missing has no column in Users, so it shows which properties keep their default value.
        /// Age is nullable, to show how ToDataTable types such a column.
        /// </summary>
        public class User
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Missing { get; set; }
            public int? Age { get; set; }
        }

        static DataTable Users()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Extra", typeof(string));
            table.Rows.Add(1, "Ann", "x");
            // The second row's Name is DBNull, which the mapping tests expect to leave the
            // property null.
            table.Rows.Add(2, DBNull.Value, "y");
            return table;
        }

        [Fact]
        public void ToListMapsMatchingColumnsAndSkipsDBNull()
        {
            List<User> users = Users().ToList<User>();
            Assert.Equal(2, users.Count);
            Assert.Equal(1, users[0].Id);
            Assert.Equal("Ann", users[0].Name);
            Assert.Equal(2, users[1].Id);
            Assert.Null(users[1].Name);
            Assert.Null(users[0].Missing);
        }

        [Fact]
        public void ToDataTableMakesAColumnForEachPropertyAndStoresNullAsDBNull()
        {
            DataTable table = new[] { new User { Id = 7, Name = null }, new User { Age = 30 } }.ToDataTable();
            Assert.Equal(new[] { "Id", "Name", "Missing" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName });
            Assert.Equal(typeof(int), table.Columns["Id"].DataType);
            Assert.Equal(7, table.Rows[0]["Id"]);
            Assert.Equal(DBNull.Value, table.Rows[0]["Name"]);
            // Age is declared int? yet the column type is int, so nullable property types are
            // expected to be unwrapped. Null values then go in as DBNull.
            Assert.Equal(typeof(int), table.Columns["Age"].DataType);
            Assert.Equal(DBNull.Value, table.Rows[0]["Age"]);
            Assert.Equal(30, table.Rows[1]["Age"]);
        }

        [Fact]
        public void ToEntityTakesTheFirstRowAndGivesNullForAnEmptyTable()
        {
            User user = Users().ToEntity<User>();
            Assert.Equal(1, user.Id);
            Assert.Equal("Ann", user.Name);
            // Clone copies the columns without the rows, which gives the empty-table case.
            Assert.Null(Users().Clone().ToEntity<User>());
            Assert.Null(((DataTable)null).ToEntity<User>());
        }

        [Fact]
        public void ToEntityFromARowLeavesDBNullAndMissingColumnsUntouched()
        {
            User user = Users().Rows[1].ToEntity<User>();
            Assert.Equal(2, user.Id);
            Assert.Null(user.Name);
            Assert.Null(user.Missing);
        }

        [Fact]
        public void AnUnlicensedCheckWaitsAndGoesOn()
        {
            DateTime start = DateTime.Now;
            new DataAccess();
            // Only a lower bound is checked: the constructor must block for at least 450 ms and
            // then return without throwing.
            Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(450));
        }
    }
}
