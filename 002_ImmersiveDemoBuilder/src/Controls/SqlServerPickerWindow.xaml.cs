/*
 * Lets the user build a SQL Server connection string from a server name and one of its databases.
 * The server list is refilled with three fixed names on construction and on demand. Loading
 * databases queries the chosen server with Windows authentication, fills the database list and
 * rebuilds the preview text. Confirming copies that preview out and sets a true dialog result.
 */
using System;
using System.Windows;
using Microsoft.Data.SqlClient;

namespace ImmersiveDemoBuilder.Controls
{
    public partial class SqlServerPickerWindow : Window
    {
        public string SelectedConnectionString { get; private set; } = "";

        public SqlServerPickerWindow()
        {
            InitializeComponent();
            RefreshInstances();
        }

        private void RefreshInstances_Click(object sender, RoutedEventArgs e)
        {
            RefreshInstances();
        }

        private void RefreshInstances()
        {
            CmbInstances.Items.Clear();
            CmbInstances.Items.Add("(local)");
            CmbInstances.Items.Add("localhost");
            CmbInstances.Items.Add(Environment.MachineName);
            // Selects the first entry so a server is chosen before databases are loaded.
            CmbInstances.SelectedIndex = 0;
        }

        private void LoadDatabases_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var serverSelection = CmbInstances.SelectedItem?.ToString() ?? "";

                // No database is named here; listing databases needs only the server and the
                // current Windows login.
                using var conn = new SqlConnection($"Server={serverSelection};Trusted_Connection=True;TrustServerCertificate=True;");
                conn.Open();
                using var cmd = new SqlCommand("SELECT name FROM sys.databases ORDER BY name", conn);
                using var reader = cmd.ExecuteReader();

                CmbDatabases.Items.Clear();
                while (reader.Read())
                {
                    CmbDatabases.Items.Add(reader.GetString(0));
                }
                // Picking the first database lets UpdatePreview pass its check that both lists
                // have a selection.
                CmbDatabases.SelectedIndex = 0;
                UpdatePreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading databases:\n" + ex.Message);
            }
        }

        private void UpdatePreview()
        {
            if (CmbInstances.SelectedItem == null || CmbDatabases.SelectedItem == null) return;
            TxtConnectionPreview.Text = $"Server={CmbInstances.SelectedItem};Database={CmbDatabases.SelectedItem};Trusted_Connection=True;TrustServerCertificate=True;";
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // Returns the last preview text built, not a string rebuilt from the current
            // selections.
            SelectedConnectionString = TxtConnectionPreview.Text;
            DialogResult = true;
        }
    }
}
