/*
 * Checks that DBUtilities.SaveInformation and LoadInfo carry a SqlConnectionStringBuilder through
 * a config file at a given path. The server, user and password must load back equal without any of
 * them appearing as plain text in the file. With Windows authentication, the user and password
 * must not be kept. A missing file, or one that cannot be read, must load as null and must not be
 * left open.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

namespace SQLInvestigator.Tests
{
    /// <summary>
    /// The connection is remembered in SQLInvestigator.Config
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
            // The raw file text must not hold the user, the password, or even the port that is
            // part of the data source.
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("investigator", text);
            Assert.DoesNotContain("Secret1", text);
            Assert.DoesNotContain("14330", text);

            // a key that anyone knows (all zeros) must not read the password back from the file
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            // The password is read from the value attribute of the /config/password node and
            // Base64-decoded. That needs the file to be XML with that node.
            byte[] stored = Convert.FromBase64String(doc.SelectSingleNode("/config/password").Attributes["value"].Value);
            ICryptoTransform zeroKey = new AesCryptoServiceProvider { Key = new byte[32], IV = new byte[16] }.CreateDecryptor();
            // A decryption that throws CryptographicException leaves readBack null. That passes
            // the check just as a wrong plaintext does.
            string readBack = null;
            try
            {
                readBack = Encoding.Unicode.GetString(zeroKey.TransformFinalBlock(stored, 0, stored.Length));
            }
            catch (CryptographicException)
            {
            }
            Assert.NotEqual("Secret1", readBack);
            File.Delete(path);
        }

        [Fact]
        public void WindowsAuthenticationIsSavedWithoutUserAndPassword()
        {
            string path = Path.GetTempFileName();

            // The user and password are set together with IntegratedSecurity, so the checks below
            // show that saving drops them, not that they were never given.
            DBUtilities.SaveInformation(path, new SqlConnectionStringBuilder { DataSource = "server", IntegratedSecurity = true, UserID = "investigator", Password = "Secret1" });
            SqlConnectionStringBuilder loaded = DBUtilities.LoadInfo(path);

            Assert.True(loaded.IntegratedSecurity);
            Assert.Equal("", loaded.UserID);
            Assert.Equal("", loaded.Password);
            File.Delete(path);
        }

        [Fact]
        public void NoConfigFileOrOneThatCannotBeReadLoadsNothing()
        {
            // A random name in the temp folder is never created, so it stands for a missing config
            // file.
            Assert.Null(DBUtilities.LoadInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())));

            // a config that this user's key can't read loads nothing, and is left free to be saved over on close
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<config><dataSource value=\"33l/JYXJ62AivBkcfYmpP8mXgFweT9mPu+rOWR1G3/I=\" /></config>");
            Assert.Null(DBUtilities.LoadInfo(path));
            // Opening with FileShare.None would fail if LoadInfo still held the file, so this
            // shows that the file was released.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            File.Delete(path);
        }
    }
}
