using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace SQLInvestigator.Tests
{
    /// <summary>
    /// The connection test, the database list, a failing script and queries with parameters, through DBUtilities against the stand-in server
    /// </summary>
    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture m_Server;

        public ServerTests(ServerFixture server)
        {
            m_Server = server;
        }

        [Fact]
        public void TestConnectionTakesOnlyTheRightLogin()
        {
            Assert.True(DBUtilities.TestConnection(m_Server.DataSource, "master", false, ServerFixture.User, ServerFixture.Password));
            // Only the password differs from the call above, which must succeed. A false here
            // therefore shows that a wrong password is refused.
            Assert.False(DBUtilities.TestConnection(m_Server.DataSource, "master", false, ServerFixture.User, "wrong"));
        }

        [Fact]
        public void DatabaseListHoldsTheUserDatabasesInOrder()
        {
            string master = m_Server.ConnectionString("master");
            // Zeta is made before Alpha, so the expected order Alpha, Zeta has to come from the
            // ORDER BY and not from the order of creation.
            Assert.True(DBUtilities.RunCommand(false, master, "CREATE DATABASE Zeta", null));
            Assert.True(DBUtilities.RunCommand(false, master, "CREATE DATABASE Alpha", null));

            DataTable databases = new DataTable();
            Assert.True(DBUtilities.LoadData(master, "SELECT name FROM sys.databases WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb') ORDER BY name", ref databases));

            Assert.Equal(new[] { "Alpha", "Zeta" }, databases.Rows.Cast<DataRow>().Select(row => (string)row["name"]));
        }

        [Fact]
        public void FailingScriptLeavesTheTableEmpty()
        {
            DataTable result = new DataTable();

            // With no_such_table, LoadData must return false, and the table passed by ref must
            // then hold no rows.
            Assert.False(DBUtilities.LoadData(m_Server.ConnectionString("master"), "SELECT name FROM no_such_table", ref result));
            Assert.Equal(0, result.Rows.Count);
        }

        [Fact]
        public void ParameterQueriesFindOnlyMatchingRows()
        {
            string master = m_Server.ConnectionString("master");
            // One row, ada with the role admin, is what the four checks below look for.
            Assert.True(DBUtilities.RunCommand(false, master, "CREATE TABLE logins (name, role); INSERT INTO logins VALUES ('ada', 'admin')", null));

            Assert.True(DBUtilities.DataExists(master, "SELECT 1 FROM logins WHERE name = @name", new SqlParameter("@name", "ada")));
            Assert.False(DBUtilities.DataExists(master, "SELECT 1 FROM logins WHERE name = @name", new SqlParameter("@name", "bob")));
            // LoadOneValue returns the role of the matching row. When no row matches, as for bob,
            // it returns the default given as its last argument, here "none".
            Assert.Equal("admin", DBUtilities.LoadOneValue(master, "SELECT role FROM logins WHERE name = @name", new SqlParameter("@name", "ada"), "none"));
            Assert.Equal("none", DBUtilities.LoadOneValue(master, "SELECT role FROM logins WHERE name = @name", new SqlParameter("@name", "bob"), "none"));
        }
    }
}
