using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SQLInvestigator.Tests
{
    /// <summary>
    /// Starts the built stubs/SqlServerStandIn on a free port with a new data folder, and stops it at the end
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string User = "investigator", Password = "Secret1";

        readonly Process m_Server;
        readonly string m_DataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ServerFixture()
        {
            // Single throws when the test assembly lacks the SqlServerStandIn metadata or has it
            // twice.
            string standIn = typeof(ServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SqlServerStandIn").Value;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{standIn}\" 0 {User} {Password} \"{m_DataFolder}\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_Server = Process.Start(start);
            DataSource = m_Server.StandardOutput.ReadLine().Replace("Listening on ", "");
        }

        /// <summary>
        /// What a user types in the Server field
        /// </summary>
        public string DataSource { get; }

        /// <summary>
        /// The connection string of a SQL Server login, as MainWindow builds it
        /// </summary>
        public string ConnectionString(string database)
        {
            return new SqlConnectionStringBuilder { DataSource = DataSource, InitialCatalog = database, UserID = User, Password = Password }.ConnectionString;
        }

        public void Dispose()
        {
            // The server holds SQLite files of the folder open, so it must have exited before the
            // delete.
            m_Server.Kill();
            m_Server.WaitForExit();
            Directory.Delete(m_DataFolder, true);
        }
    }
}
