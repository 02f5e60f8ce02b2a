/*
 * Stores SQL Server connection settings in an XML file and runs ad-hoc SQL through SqlClient.
 * SaveInformation writes the file and LoadInfo reads it back, with text values passed through
 * EncryptString and DecryptString. TestConnection checks credentials with a trivial query. The
 * DataExists, LoadData and LoadOneValue wrappers all route to the six-argument RunCommand. That
 * method opens a fresh connection per call, so no connection state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;

using System.Data.SqlClient;
using System.Data.Common;

using System.IO;
using System.Windows;
using System.Security.Cryptography;

namespace SQLInvestigator
{
    public class DBUtilities
    {
        /// <summary>
        /// Turns the string into UTF-16 bytes, protects them with DPAPI and returns Base64, so the
        /// blob can sit in an XML attribute.
        /// </summary>
        public static string EncryptString(string inString)
        {
            // Protected with the Windows user's key (DPAPI): only this user can read it back
            var inBlock = UnicodeEncoding.Unicode.GetBytes(inString);
            var encBlock = ProtectedData.Protect(inBlock, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encBlock);
        }

        public static string DecryptString(string inString)
        {
            var inBlock = Convert.FromBase64String(inString);
            // Only the same Windows user can unprotect the blob; a file written under another
            // account makes this call throw.
            var decBlock = ProtectedData.Unprotect(inBlock, null, DataProtectionScope.CurrentUser);
            return UnicodeEncoding.Unicode.GetString(decBlock);
        }


        /// <summary>
        /// Save connection info in XML config file
        /// </summary>
        public static void SaveInformation(string filePath, SqlConnectionStringBuilder confInfo)
        {
            // The existing file is removed first because the stream is opened with
            // FileMode.CreateNew, which fails if the file is already there.
            if (confInfo == null) return;
            if (File.Exists(filePath)) { File.Delete(filePath); }
            XmlDocument doc = new XmlDocument();

            XmlNode node0 = doc.CreateNode(XmlNodeType.Element, "config", "");
            XmlNode node1 = doc.CreateNode(XmlNodeType.Element, "dataSource", "");
            XmlAttribute attr1 = doc.CreateAttribute("value");
            attr1.Value = EncryptString(confInfo.DataSource);
            node1.Attributes.Append(attr1);

            XmlNode node2 = doc.CreateNode(XmlNodeType.Element, "initCatalog", "");
            XmlAttribute attr2 = doc.CreateAttribute("value");
            attr2.Value = EncryptString(confInfo.InitialCatalog);
            node2.Attributes.Append(attr2);

            XmlNode node3 = doc.CreateNode(XmlNodeType.Element, "integratedSecurity", "");
            XmlAttribute attr3 = doc.CreateAttribute("value");
            // The flag is stored as plain "1" or "0"; LoadInfo compares against "1", so any other
            // value reads back as false.
            attr3.Value = (confInfo.IntegratedSecurity) ? "1" : "0";
            node3.Attributes.Append(attr3);

            XmlNode node4 = doc.CreateNode(XmlNodeType.Element, "userName", "");
            XmlAttribute attr4 = doc.CreateAttribute("value");
            // With integrated security, user name and password are written as empty strings;
            // GetConfigData skips decryption for empty values, so they load back as empty.
            attr4.Value = (confInfo.IntegratedSecurity) ? "" : EncryptString(confInfo.UserID);
            node4.Attributes.Append(attr4);

            XmlNode node5 = doc.CreateNode(XmlNodeType.Element, "password", "");
            XmlAttribute attr5 = doc.CreateAttribute("value");
            attr5.Value = (confInfo.IntegratedSecurity) ? "" : EncryptString(confInfo.Password);
            node5.Attributes.Append(attr5);


            node0.AppendChild(node1);
            node0.AppendChild(node2);
            node0.AppendChild(node3);
            node0.AppendChild(node4);
            node0.AppendChild(node5);
            doc.AppendChild(node0);

            // Written as <config> with five child elements, each holding its data in a "value"
            // attribute, which is the layout LoadInfo's XPath queries expect.
            Stream fs = File.Open(filePath, FileMode.CreateNew);
            doc.Save(fs);
            fs.Close();
        }


        /// <summary>
        /// Reads the "value" attribute of the node at the given XPath and decrypts it. An empty
        /// attribute is returned as is, without decryption. A missing node or attribute throws,
        /// which LoadInfo's catch turns into a null result.
        /// </summary>
        private static string GetConfigData(XmlDocument doc, string name)
        {
            string result = doc.SelectSingleNode(name).Attributes["value"].Value;
            if (!string.IsNullOrEmpty(result))
                result = DecryptString(result);
            return result;
        }


        /// <summary>
        /// Load connection info from XML COnfig file
        /// </summary>
        public static SqlConnectionStringBuilder LoadInfo(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    SqlConnectionStringBuilder confInfo = new SqlConnectionStringBuilder();
                    StreamReader srXmlFile = new StreamReader(filePath);
                    XmlDocument xmldom = new XmlDocument();
                    // Clearing the resolver stops the loader from fetching external resources such
                    // as DTDs referenced by the file.
                    xmldom.XmlResolver = null;
                    xmldom.Load(srXmlFile);
                    srXmlFile.Close();

                    confInfo.DataSource = GetConfigData(xmldom, "/config/dataSource");
                    confInfo.InitialCatalog = GetConfigData(xmldom, "/config/initCatalog");
                    // This flag is not encrypted, so it is read directly instead of through
                    // GetConfigData.
                    confInfo.IntegratedSecurity = xmldom.SelectSingleNode("/config/integratedSecurity").Attributes["value"].Value == "1";
                    confInfo.UserID = GetConfigData(xmldom, "/config/userName");
                    confInfo.Password = GetConfigData(xmldom, "/config/password");

                    return confInfo;
                }
                catch { }
            }
            // Null means "no usable settings": either the file is absent or reading, XPath lookup
            // or decryption failed.
            return null;
        }

        /// <summary>
        /// Test connection params with master database
        /// </summary>
        public static bool TestConnection(string datasource, string catalog, bool integSec, string username, string password)
        {
            // The builder escapes each value into the connection string, so names containing
            // separators such as ';' stay intact.
            SqlConnectionStringBuilder csTest = new SqlConnectionStringBuilder();
            csTest.DataSource = datasource;
            csTest.InitialCatalog = catalog;
            csTest.IntegratedSecurity = integSec;
            csTest.UserID = username;
            csTest.Password = password;
            using (SqlConnection scTest = new SqlConnection(csTest.ConnectionString))
            {
                using (SqlCommand scCmd = new SqlCommand("SELECT 1", scTest))
                {
                    try
                    {
                        scTest.Open();
                        // Any failure in opening or running "SELECT 1", such as a bad server, bad
                        // login or unknown catalog, lands in the catch and yields false.
                        scCmd.ExecuteScalar();
                        scCmd.Dispose();
                        scTest.Close();
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }


        /// <summary>
        /// These overloads run the query only to learn whether it returns at least one row; no rows
        /// are kept, because no table is passed.
        /// </summary>
        public static bool DataExists(string connString, string queryString)
        {
            return RunCommand(true, connString, queryString, null);
        }

        public static bool DataExists(string connString, string queryString, DbParameter dbParm)
        {
            // A single parameter is wrapped in a one-item list to reuse the list-based overload.
            List<object> listParam = new List<object>(1);
            listParam.Add(dbParm);
            return RunCommand(true, connString, queryString, listParam);
        }

        public static bool DataExists(string connString, string queryString, List<object> cmdParms)
        {
            return RunCommand(true, connString, queryString, cmdParms);
        }

        /// <summary>
        /// Fills tabData with the result. It returns false when the query yields no rows or fails,
        /// and in either case tabData is left unfilled.
        /// </summary>
        public static bool LoadData(string connString, string queryString, ref DataTable tabData)
        {
            // Carica il risultato dell'Esecuzione della querySring in tabData
            return RunCommand(true, connString, queryString, null, ref tabData);
        }

        public static bool LoadData(string connString, string queryString, List<object> cmdParms, ref DataTable tabData)
        {
            return RunCommand(true, connString, queryString, cmdParms, ref tabData);
        }

        /// <summary>
        /// Load the single value [table.Rows[0]["column"]]. If there is no value then set it to defValue
        /// </summary>
        public static object LoadOneValue(string connString, string queryString, object defValue)
        {
            // Starts as DBNull so that a failed or empty query falls through to the defValue check
            // below.
            object result = DBNull.Value;

            DataTable dtTable = new DataTable();
            if (RunCommand(true, connString, queryString, null, ref dtTable))
            {
                // Only the first column of the first row is used; extra rows and columns are
                // ignored.
                result = dtTable.Rows[0][0];
            }
            // if value is null then set it to defValue
            if (result == DBNull.Value)
                result = defValue;

            return result;
        }

        /// <summary>
        /// Unlike the overload above, a DBNull in the first cell is returned as is; defValue is
        /// used only when the query fails or returns no rows.
        /// </summary>
        public static object LoadOneValue(string connString, string queryString, DbParameter dbParm, object defValue)
        {
            DataTable dtTable = new DataTable();
            List<object> listParam = new List<object>(1);
            listParam.Add(dbParm);
            if (RunCommand(true, connString, queryString, listParam, ref dtTable))
            {
                return dtTable.Rows[0][0];
            }
            else
                return defValue;
        }

        /// <summary>
        /// Passes a null table, so with doQuery set the call only reports whether rows came back.
        /// </summary>
        public static bool RunCommand(bool doQuery, string connString, string queryString, List<object> cmdParms)
        {
            DataTable dtTable = null;
            return RunCommand(doQuery, connString, CommandType.Text, queryString, cmdParms, ref dtTable);
        }

        public static bool RunCommand(bool doQuery, string connString, string queryString, List<object> cmdParms, ref DataTable tabData)
        {
            return RunCommand(doQuery, connString, CommandType.Text, queryString, cmdParms, ref tabData);
        }

        /// <summary>
        /// Does the actual work. With doQuery it returns true only when the reader has at least one
        /// row; otherwise it runs a non-query and returns true if no exception occurred. Errors are
        /// shown in a message box and reported as false, so callers never see the exception.
        /// </summary>
        public static bool RunCommand(bool doQuery, string connString, CommandType cmdType, string queryString, List<object> cmdParms, ref DataTable tabData)
        {
            bool result = false;
            using (SqlConnection conn = new SqlConnection(connString))
            using (SqlCommand cmd = conn.CreateCommand())
            {
                try
                {
                    cmd.CommandType = cmdType;
                    cmd.CommandText = queryString;
                    if (cmdParms != null)
                    {
                        // Items are handed to SqlParameterCollection.Add(object), which accepts
                        // only SqlParameter instances.
                        foreach (var item in cmdParms)
                            cmd.Parameters.Add(item);
                    }
                    conn.Open();
                    if (doQuery)
                    {
                        DbDataReader dtReader = cmd.ExecuteReader();
                        if (!dtReader.IsClosed && dtReader.HasRows)
                        {
                            // A null tabData turns the query into an existence check: rows are
                            // detected but not loaded.
                            if (tabData != null)
                                tabData.Load(dtReader);
                            result = true;
                        }
                    }
                    else
                    {
                        // The affected row count is discarded; success means only that no
                        // exception was thrown.
                        cmd.ExecuteNonQuery();
                        result = true;
                    }
                }
                catch (Exception exc)
                {
                    System.Windows.MessageBox.Show(exc.Message, "Error!");
                }
                // Clearing detaches the caller's parameter objects from this command, because a
                // SqlParameter cannot be added to a second command while it still belongs to
                // another.
                cmd.Parameters.Clear();
                conn.Close();
            }
            return result;
        }
    }
}
