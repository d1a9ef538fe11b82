/*
 * Builds a window that lists the current domain's controllers and shows a chosen account's values
 * on each of them. The constructor lays out the list, a right-click menu, a button bar and a
 * status label. It then fills dcs and the list rows together, so both keep the same order. Select
 * turns the typed sAMAccountName into a distinguished name and passes both to target on every kept
 * DC. Refresh and the menu actions call DC methods on all kept DCs or on the selected one.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Windows.Forms;

namespace DCLockoutStatus
{
    public class mainForm : Form
    {
        // the window that DC.refresh stamps
        public static mainForm my_main;

        // the valid DCs, one row each
        private List<DC> dcs = new List<DC>();

        public ListView list = new ListView();
        public TextBox user_box = new TextBox();
        public TextBox pass_box = new TextBox();
        public Button select_button = new Button();
        public Button refresh_button = new Button();
        public ContextMenuStrip menu = new ContextMenuStrip();
        private Label status = new Label();

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new mainForm());
        }

        public mainForm()
        {
            // Each new window replaces this static reference, so when several windows exist the
            // last one constructed is the one held.
            my_main = this;
            Text = "DC Lockout Status";
            Width = 1000;
            Height = 400;

            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.Dock = DockStyle.Fill;
            // Subitem positions follow this order, from 0 for the name to 7 for Orig Lock, and the
            // tests read cells by those positions.
            string[] columns = { "DC Name", "Site", "User State", "Bad Pwd Count", "Last Bad Pwd", "Pwd Last Set", "Lockout Time", "Orig Lock" };
            foreach (string column in columns)
                list.Columns.Add(column, 120);

            // right-click actions on the selected row
            add_action("Unlock Account", dc => dc.unlock());
            // The lambda reads pass_box.Text when the item is clicked, so it uses whatever
            // password is typed at that moment.
            add_action("Reset Password", dc => { dc.reset(pass_box.Text); dc.refresh(); });
            add_action("Force Change at Next Logon", dc => { dc.force_change(); dc.refresh(); });
            add_action("Extend Password", dc => { dc.extend(); dc.refresh(); });
            add_action("DC Info", dc => MessageBox.Show(dc.get_dc_info(), dc.name));
            list.ContextMenuStrip = menu;

            select_button.Text = "Select";
            select_button.Click += delegate { select_target(); };
            refresh_button.Text = "Refresh";
            refresh_button.Click += delegate { foreach (DC dc in dcs) dc.refresh(); };
            pass_box.UseSystemPasswordChar = true;

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top;
            bar.AutoSize = true;
            bar.Controls.Add(new Label { Text = "Account:", AutoSize = true, Anchor = AnchorStyles.Left });
            bar.Controls.AddRange(new Control[] { user_box, select_button, refresh_button });
            bar.Controls.Add(new Label { Text = "New password:", AutoSize = true, Anchor = AnchorStyles.Left });
            bar.Controls.Add(pass_box);
            status.Dock = DockStyle.Bottom;

            // The Fill-docked list is added before the Top and Bottom controls so that it takes
            // only the space they leave.
            Controls.Add(list);
            Controls.Add(bar);
            Controls.Add(status);
            AcceptButton = select_button;

            // a row for each DC that answered
            foreach (DomainController server in Domain.GetCurrentDomain().DomainControllers) {
                DC dc = new DC(server);
                if (!dc.valid)
                    continue;
                dcs.Add(dc);
                list.Items.Add(dc.init_li());
            }
        }

        private void add_action(string text, Action<DC> action)
        {
            menu.Items.Add(text, null, delegate {
                // MultiSelect is off, so the first selected item is the only one; the row is
                // matched to its DC by reference against myview.
                if (list.SelectedItems.Count > 0)
                    action(dcs.Find(dc => dc.myview == list.SelectedItems[0]));
            });
        }

        // look the account up and point every DC at it
        private void select_target()
        {
            SearchResult found;
            // The typed text goes into the filter as it is; FindOne gives null when nothing
            // matches, and the next check reports that.
            using (DirectorySearcher searcher = new DirectorySearcher("(sAMAccountName=" + user_box.Text + ")"))
                found = searcher.FindOne();
            if (found == null) {
                MessageBox.Show("Account " + user_box.Text + " not found.");
                return;
            }

            string dn;
            // The entry is disposed once its distinguishedName is read; every DC then gets the
            // same account name and distinguished name.
            using (DirectoryEntry entry = found.GetDirectoryEntry())
                dn = (string)entry.Properties["distinguishedName"].Value;
            foreach (DC dc in dcs)
                dc.target(user_box.Text, dn);
        }

        public void update_timestamp()
        {
            // DateTime.Now.ToString() follows the current culture's format.
            status.Text = "Last refresh: " + DateTime.Now.ToString();
        }
    }
}
