/*
 * Main window for connecting to a SQL Server instance and running stored .sql scripts against it.
 * The constructor derives the config file path and the Scripts folder from the executable's
 * location. On load, saved connection settings are restored and two tree views are filled from
 * Scripts\Server and Scripts\DataBase. A successful connection test updates the shared
 * m_ConnBuilder, which every later query uses. Double-clicking a script sets that builder's
 * InitialCatalog first, and closing the window saves it with the catalog reset to master.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.IO;
using System.Data.SqlClient;

namespace SQLInvestigator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        string m_ConfigPath, m_ScriptPath;
        /// <summary>
        /// Single connection description shared by every query in this window; InitialCatalog is
        /// changed in place before each script runs.
        /// </summary>
        SqlConnectionStringBuilder m_ConnBuilder;

        public MainWindow()
        {
            InitializeComponent();

            // Uses the location of the assembly that defines the main window to find the files
            // next to it.
            string appPath = System.Windows.Application.Current.MainWindow.GetType().Assembly.Location;
            // Swaps the executable's extension, e.g. C:\Tools\SQLInvestigator.exe becomes
            // C:\Tools\SQLInvestigator.Config.
            m_ConfigPath = Path.ChangeExtension(appPath, "Config");
            m_ScriptPath = Path.Combine(Path.GetDirectoryName(appPath), "Scripts");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Load connection info
            m_ConnBuilder = DBUtilities.LoadInfo(m_ConfigPath);

            // LoadInfo returns null when the file is missing or unreadable, so the fields stay at
            // their defaults and an empty builder is created instead.
            if (m_ConnBuilder != null)
            {
                textSource.Text = m_ConnBuilder.DataSource;
                chkWinAut.IsChecked = m_ConnBuilder.IntegratedSecurity;
                textUserName.Text = m_ConnBuilder.UserID;
                textPassword.Password = m_ConnBuilder.Password;
                // Disable password
                gridUserPass.IsEnabled = !(chkWinAut.IsChecked.Value);
            }
            else
            {
                m_ConnBuilder = new SqlConnectionStringBuilder();
            }

            // Fill Trees
            FillScriptTreeView("Server", treeViewSrv);
            // Each tree gets one root node whose folder is Scripts\Server or Scripts\DataBase.
            FillScriptTreeView("DataBase", treeViewDB);
        }

        void Window_Closed(object sender, EventArgs e)
        {
            // Save connection info
            m_ConnBuilder.InitialCatalog = "master";
            // Catalog is forced to master so the database chosen in the DB tab is not saved and
            // restored.
            DBUtilities.SaveInformation(m_ConfigPath, m_ConnBuilder);
        }

        private void btnTestConn_Click(object sender, RoutedEventArgs e)
        {
            // Test if connection is successfull
            tabItemSrvInfo.IsEnabled = false;
            // Tabs and grids are cleared before testing, so a failed test leaves no results from
            // an earlier server on screen.
            tabItemDBInfo.IsEnabled = false;
            dgServerProp.ItemsSource = null;
            dgServerConf.ItemsSource = null;
            dataGridSrv.ItemsSource = null;
            dataGridDB.ItemsSource = null;

            // The test always targets master, so it only needs a reachable server and valid login,
            // not a particular database.
            if (DBUtilities.TestConnection(textSource.Text, "master", chkWinAut.IsChecked.Value, textUserName.Text, textPassword.Password))
            {
                imageConnNotOK.Visibility = Visibility.Hidden;
                imageConnOK.Visibility = Visibility.Visible;

                // The builder is updated only after a successful test, so later queries use the
                // credentials that just worked.
                m_ConnBuilder.DataSource = textSource.Text;
                m_ConnBuilder.InitialCatalog = "master";
                m_ConnBuilder.IntegratedSecurity = chkWinAut.IsChecked.Value;
                m_ConnBuilder.UserID = textUserName.Text;
                m_ConnBuilder.Password = textPassword.Password;

                tabItemSrvInfo.IsEnabled = true;
                tabItemDBInfo.IsEnabled = true;

                // Load Combox with dbname
                string sqlScript = "SELECT name FROM sys.databases WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb') ORDER BY name";
                // System databases are excluded, so the combo lists only user databases.
                UpdateComboBox(sqlScript, comboBoxDB, "name");

                // Load Script Data
                UpdateDataGrid("ServerProperties", dgServerProp);
                // These names have no .sql extension, so LoadScript looks for ServerProperties.sql
                // and ServerConfiguration.sql directly in the Scripts folder.
                UpdateDataGrid("ServerConfiguration", dgServerConf);
            }
            else
            {
                imageConnOK.Visibility = Visibility.Hidden;
                imageConnNotOK.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds the tree recursively: subfolders first, each with its own children, then the .sql
        /// files of the current folder.
        /// </summary>
        private void AddTreeNodeChildrenScript(string folder, TreeViewItem node)
        {
            foreach (string subDir in Directory.GetDirectories(folder))
            {
                TreeViewItem folderNode = new TreeViewItem();
                folderNode.Header = Path.GetFileName(subDir);
                // Folder nodes get the Tag "Folder", one of the strings TreeViewImageConverter
                // maps to an icon.
                folderNode.Tag = "Folder";
                node.Items.Add(folderNode);
                AddTreeNodeChildrenScript(subDir, folderNode);
            }

            foreach (string file in Directory.GetFiles(folder, "*.sql"))
            {
                TreeViewItem fileNode = new TreeViewItem();
                // The header drops the ".sql" text, e.g. "Waits.sql" shows as "Waits".
                fileNode.Header = Path.GetFileName(file).Replace(".sql", "");
                // File nodes keep the full path in Tag; the double-click handlers run only nodes
                // whose Tag ends in .sql.
                fileNode.Tag = file;
                node.Items.Add(fileNode);
            }
        }

        /// <summary>
        /// Fill TreeView with script Paths
        /// </summary>
        private void FillScriptTreeView(string sType, TreeView tvScript)
        {
            string folder = Path.Combine(m_ScriptPath, sType);

            TreeViewItem node = new TreeViewItem();
            node.Header = sType;
            // Root Tag is "Server" or "DataBase", matching the converter's cases, and does not end
            // in .sql, so double-clicking it runs nothing.
            node.Tag = sType;
            tvScript.Items.Add(node);

            AddTreeNodeChildrenScript(folder, node);
            // Every level is expanded, so all scripts are visible when the window opens.
            node.ExpandSubtree();
        }

        /// <summary>
        /// Load script from filepath
        /// </summary>
        private bool LoadScript(string NameOrPath, out string sqlScript)
        {
            sqlScript = null;
            string scriptPath = NameOrPath;
            // A full path ending in .sql (from a tree Tag) is used as given; a bare name is
            // resolved to Scripts\<name>.sql next to the executable.
            if (!(scriptPath.EndsWith(".sql", StringComparison.InvariantCultureIgnoreCase)))
            {
                scriptPath = Path.Combine(m_ScriptPath, NameOrPath + ".sql");
            }
            try
            {
                using (StreamReader sr = File.OpenText(scriptPath))
                {
                    sqlScript = sr.ReadToEnd();
                }
                return true;
            }
            catch (Exception exc)
            {
                // Read errors, such as a missing file, are reported in a message box and returned
                // as false, with sqlScript left null.
                MessageBox.Show(exc.Message, "Error");
            }
            return false;
        }


        /// <summary>
        /// Load sql query from path and fill DataGrid
        /// </summary>
        private bool UpdateDataGrid(string NameOrPath, DataGrid dataGrid)
        {
            bool result = false;
            string sqlScript = null;
            // The grid is cleared first, so a failed script leaves it empty instead of showing the
            // previous result.
            dataGrid.ItemsSource = null;
            if (LoadScript(NameOrPath, out sqlScript))
            {
                this.Cursor = System.Windows.Input.Cursors.Wait;
                DataTable tabStats = new DataTable();
                // Runs against whatever InitialCatalog the shared builder currently holds, which
                // the callers set beforehand.
                if (DBUtilities.LoadData(m_ConnBuilder.ConnectionString, sqlScript, ref tabStats))
                {
                    dataGrid.ItemsSource = tabStats.DefaultView;
                    result = true;
                }
                // The cursor is reset whether or not the query returned rows.
                this.Cursor = null;
            }
            return result;
        }


        /// <summary>
        /// Load sql query and fill ComboBox
        /// </summary>
        private bool UpdateComboBox(string sqlScript, ComboBox cbBox, string showCol)
        {
            DataTable tabCombo = new DataTable();
            if (DBUtilities.LoadData(m_ConnBuilder.ConnectionString, sqlScript, ref tabCombo))
            {
                // The combo shows the given column of each DataRowView; on failure or no rows its
                // previous items stay.
                cbBox.DisplayMemberPath = showCol;
                cbBox.ItemsSource = tabCombo.DefaultView;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The null check covers calls made before the named grid has been assigned.
        /// </summary>
        private void chkWinAut_Checked(object sender, RoutedEventArgs e)
        {
            // Disable password
            if (gridUserPass != null)
                gridUserPass.IsEnabled = !(chkWinAut.IsChecked.Value);
        }


        private void treeViewSrv_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (treeViewSrv.SelectedItem != null)
            {
                labelScriptSrv.Content = (treeViewSrv.SelectedItem as TreeViewItem).Header;
                string sqlScriptPath = (treeViewSrv.SelectedItem as TreeViewItem).Tag as string;
                if (sqlScriptPath.EndsWith(".sql", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Catalog is reset to master because the DB tab may have left the shared
                    // builder pointing at a user database.
                    m_ConnBuilder.InitialCatalog = "master";
                    UpdateDataGrid(sqlScriptPath, dataGridSrv);
                }
            }
        }

        private void treeViewDB_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Both a database and a tree node must be selected; otherwise only the warning below
            // is shown.
            if (comboBoxDB.SelectedValue != null && treeViewDB.SelectedItem != null)
            {
                labelScriptDB.Content = (treeViewDB.SelectedItem as TreeViewItem).Header;
                string sqlScriptPath = (treeViewDB.SelectedItem as TreeViewItem).Tag as string;
                if (sqlScriptPath.EndsWith(".sql", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Combo box has one only field so it must be the dbName
                    m_ConnBuilder.InitialCatalog = ((System.Data.DataRowView)comboBoxDB.SelectedValue)[0].ToString();
                    // InitialCatalog was set from the first column of the selected row, which is
                    // the only column the database query returns.
                    UpdateDataGrid(sqlScriptPath, dataGridDB);
                }
            }
            else
            {
                MessageBox.Show("You should select the Database to be investigated!", "DB not selected");
            }
        }

    }
}
