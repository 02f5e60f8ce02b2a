using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace SQLInvestigator.Tests
{
    /// <summary>
    /// The shipped scripts, read from the Scripts folder copied beside SQLInvestigator.exe
    /// </summary>
    public class ScriptTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture m_Server;
        readonly string m_ScriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");

        public ScriptTests(ServerFixture server)
        {
            m_Server = server;
        }

        DataTable Run(string scriptPath, string database)
        {
            DataTable result = new DataTable();
            // LoadData fills result by ref; a false return fails the test, with the script path as
            // its message.
            Assert.True(DBUtilities.LoadData(m_Server.ConnectionString(database), File.ReadAllText(scriptPath), ref result), scriptPath);
            return result;
        }

        [Fact]
        public void ConnectionTabScriptsGiveRows()
        {
            DataTable properties = Run(Path.Combine(m_ScriptPath, "ServerProperties.sql"), "master");
            Assert.NotEmpty(properties.Rows[0]["ProductVersion"].ToString());
            Assert.NotEmpty(Run(Path.Combine(m_ScriptPath, "ServerConfiguration.sql"), "master").Rows);
        }

        [Fact]
        public void ServerAndDatabaseScriptsShowWhatTheServerHolds()
        {
            // Shop is made through master and Orders inside Shop. The Server scripts, run in
            // master, must then show Shop, and the DataBase scripts, run in Shop, must show
            // Orders.
            Assert.True(DBUtilities.RunCommand(false, m_Server.ConnectionString("master"), "CREATE DATABASE Shop", null));
            Assert.True(DBUtilities.RunCommand(false, m_Server.ConnectionString("Shop"), "CREATE TABLE Orders (id int)", null));

            foreach (string script in Directory.GetFiles(Path.Combine(m_ScriptPath, "Server"), "*.sql", SearchOption.AllDirectories))
                Assert.Contains(Run(script, "master").Rows.Cast<DataRow>(), row => row.ItemArray.Contains("Shop"));
            foreach (string script in Directory.GetFiles(Path.Combine(m_ScriptPath, "DataBase"), "*.sql", SearchOption.AllDirectories))
                Assert.Contains(Run(script, "Shop").Rows.Cast<DataRow>(), row => row.ItemArray.Contains("Orders"));
        }
    }
}
