// Example host: a plain stand-in for the finance program that loads the import plugins. It shows
// each plugin's button, hands its LoadFile the host's tables and settings, and prints what comes
// back. It is not the real host and does nothing more.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using RBBL;

namespace ExampleHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            var args = HostArgs();
            var form = new Form { Text = "Example host", Width = 900, Height = 500 };
            var toolStrip = new ToolStrip();
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add((ToolStripStatusLabel)args["progress"]);
            form.Controls.Add(new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, DataSource = ((DataTable)args["table"]).DefaultView });
            form.Controls.Add(toolStrip);
            form.Controls.Add(statusStrip);
            foreach (IBasicInterface plugin in new IBasicInterface[] { new RBBL.RBBL(), new CharlesSchwab.CharlesSchwab() })
            {
                ToolStripButton button = plugin.GetButton(new Dictionary<string, object> { { "version", "1.0" } });
                // The buttons come with transparent text; this host shows it in the usual colour.
                button.ForeColor = SystemColors.ControlText;
                button.Click += (sender, e) => Import(plugin, args);
                toolStrip.Items.Add(button);
            }
            Application.Run(form);
        }

        /// <summary>
        /// The tables and settings that the host hands to every plugin's LoadFile.
        /// </summary>
        public static Dictionary<string, object> HostArgs()
        {
            var table = new DataTable("table");
            table.Columns.Add("Account");
            table.Columns.Add("Date", typeof(DateTime));
            table.Columns.Add("FITID");
            table.Columns.Add("Memo");
            table.Columns.Add("Amount", typeof(decimal));
            table.Columns.Add("TRNTYPE");
            table.Columns.Add("Reference");
            table.Columns.Add("Payee");
            table.Columns.Add("Currency");
            var accounts = new DataTable("accounts");
            accounts.Columns.Add("Number");
            accounts.Columns.Add("Name");
            accounts.Columns.Add("Type");
            accounts.Columns.Add("Currency");
            accounts.Columns.Add("Balance", typeof(decimal));
            accounts.Columns.Add("Flag", typeof(int));
            return new Dictionary<string, object>
            {
                { "table", table },
                { "accounts", accounts },
                { "payeeTable", new DataTable("payeeTable") },
                { "progress", new ToolStripStatusLabel("Ready ...") },
                { "filePath", "" },
                { "currency", "USD" },
                { "defAccount", "" },
                { "dateFormat", "Default" }
            };
        }

        /// <summary>
        /// A plugin whose public ownDialog is true picks its own file; any other gets the path from
        /// the host's dialog.
        /// </summary>
        private static void Import(IBasicInterface plugin, Dictionary<string, object> args)
        {
            args["filePath"] = "";
            if (!true.Equals(plugin.GetType().GetField("ownDialog")?.GetValue(plugin)))
            {
                using (var dialog = new OpenFileDialog { Filter = "CSV Files|*.csv|All Files|*.*" })
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                    args["filePath"] = dialog.FileName;
                }
            }
            Dictionary<string, object> result = plugin.LoadFile(args);
            if (result == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> entry in result)
            {
                Console.WriteLine("{0}: {1}", entry.Key, entry.Value);
            }
            foreach (DataRow row in ((DataTable)args["accounts"]).Rows)
            {
                Console.WriteLine("account: {0}", string.Join(", ", row.ItemArray));
            }
        }
    }
}
