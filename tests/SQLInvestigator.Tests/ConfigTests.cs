using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace SQLInvestigator.Tests
{
    /// <summary>
    /// Job 2: the connection is remembered in SQLInvestigator.Config
    /// </summary>
    public class ConfigTests
    {
        [Fact]
        public void SavedConnectionLoadsBackAndIsNotInClearText()
        {
            string path = Path.GetTempFileName();
            SqlConnectionStringBuilder saved = new SqlConnectionStringBuilder { DataSource = "127.0.0.1,14330", InitialCatalog = "master", UserID = "investigator", Password = "Secret1" };

            DBUtilities.SaveInformation(path, saved);
            SqlConnectionStringBuilder loaded = DBUtilities.LoadInfo(path);

            Assert.Equal("127.0.0.1,14330", loaded.DataSource);
            Assert.False(loaded.IntegratedSecurity);
            Assert.Equal("investigator", loaded.UserID);
            Assert.Equal("Secret1", loaded.Password);
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("investigator", text);
            Assert.DoesNotContain("Secret1", text);
            Assert.DoesNotContain("14330", text);
            File.Delete(path);
        }

        [Fact]
        public void WindowsAuthenticationIsSavedWithoutUserAndPassword()
        {
            string path = Path.GetTempFileName();

            DBUtilities.SaveInformation(path, new SqlConnectionStringBuilder { DataSource = "server", IntegratedSecurity = true, UserID = "investigator", Password = "Secret1" });
            SqlConnectionStringBuilder loaded = DBUtilities.LoadInfo(path);

            Assert.True(loaded.IntegratedSecurity);
            Assert.Equal("", loaded.UserID);
            Assert.Equal("", loaded.Password);
            File.Delete(path);
        }

        [Fact]
        public void NoConfigFileLoadsNothing()
        {
            Assert.Null(DBUtilities.LoadInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())));
        }
    }
}
