/*
 * Tracks how one Active Directory domain controller sees a single user account's lockout and
 * password state, and shows that as one row of a Windows Forms list view. The constructor takes
 * the controller's short name and site. target records which user to watch and calls refresh,
 * which binds a new DirectoryEntry on that controller, reads the attributes and calls populate to
 * write the row. reset, force_change, extend and unlock write to that bound entry, so until target
 * has run they only show a message and return. Errors are shown in message boxes rather than
 * thrown to the caller.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Windows.Forms;

namespace DCLockoutStatus
{
    /// <summary>
    /// refresh sets Locked when lockoutTime is above zero; every other case ends as Unlocked.
    /// </summary>
    public enum ADState { Locked = 0 , Unlocked = 1 }

    public class DC
    {
        public string name;
        /// <summary>
        /// Cleared when reading the site finds the server down; site then stays null.
        /// </summary>
        public bool valid;

        private string site;

        private ADState user_state;
        private string bad_pwd_count;
        private DateTime last_bad_pwd;
        private DateTime pwd_last_set;
        private DateTime lockout_time;
        /// <summary>
        /// Set to this in the constructor and never reassigned here, so a locked row's last column
        /// shows this controller's own name.
        /// </summary>
        private DC orig_lock;

        private DomainController server;

        // store pointer to the listview item for that DC
        public ListViewItem myview;

        DirectoryEntry user;
        private string user_name;
        private string user_DN;

        public DC(DomainController dc)
        {
            // get values from ActiveDirectory
            server = dc;
            // Keeps the text before the first dot, in upper case, so "dc01.corp.local" becomes
            // "DC01". The name must contain a dot, or Substring gets length -1 and throws.
            name = dc.Name.Substring(0, dc.Name.IndexOf(".")).ToUpper();

            user_name = "";
            user_DN = "";

            user_state = ADState.Unlocked;
            bad_pwd_count = "0";
            // Placeholders until refresh reads the attributes; datestring shows them as ordinary
            // current times, not "Never".
            last_bad_pwd = DateTime.Now;
            pwd_last_set = DateTime.Now;
            lockout_time = DateTime.Now;
            orig_lock = this;

            myview = null;
            user = null;
            valid = true;

            try
            {
                // Reading SiteName contacts the server, which is why only this step can fail with
                // ActiveDirectoryServerDownException.
                site = dc.SiteName;
            }
            catch (ActiveDirectoryServerDownException e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                valid = false;  // stop this fool DC
            }

        }

        /// <summary>
        /// Sets the password and clears lockoutTime in one commit. It does not call refresh, so the
        /// row keeps its old values until the next refresh.
        /// </summary>
        public void reset(string new_pass)
        {
            if (user == null) {
                 System.Windows.Forms.MessageBox.Show("No dude selected.");
                 return;
            }

            if (new_pass == "")     // nothing set, nothing to do
                return;

            try
            {
                // SetPassword is called through reflection, so errors from the directory arrive
                // wrapped in TargetInvocationException; the handler below shows the inner message.
                user.Invoke("SetPassword", new object[] { new_pass });
                user.Properties["LockOutTime"].Value = 0;
                user.CommitChanges();
            }
            catch (System.UnauthorizedAccessException e)
            {
                System.Windows.Forms.MessageBox.Show("Access Denied.");
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                System.Windows.Forms.MessageBox.Show("Error on " + name + ": " + e.InnerException.Message);
            }
        }

        /// <summary>
        /// Writing 0 to pwdLastSet makes the user change the password at next logon. Only
        /// access-denied errors are caught here; any other exception reaches the caller.
        /// </summary>
        public void force_change()
        {
            if (user == null) {
                 System.Windows.Forms.MessageBox.Show("No dude selected.");
                 return;
            }

            try
            {
                user.Properties["pwdLastSet"].Value = 0;
                user.CommitChanges();
            }
            catch (System.UnauthorizedAccessException e)
            {
                System.Windows.Forms.MessageBox.Show("Access Denied.");
            }
        }

        public void extend()
        {
            if (user == null) {
                 System.Windows.Forms.MessageBox.Show("No dude selected.");
                 return;
            }

            try
            {
            // Writing 0 and committing, then writing -1 and committing, makes the directory stamp
            // pwdLastSet with the current time. The password's age then starts again from now. The
            // row is not refreshed afterwards.
            user.Properties["pwdLastSet"].Value = 0;
            user.CommitChanges();
            user.Properties["pwdLastSet"].Value = -1;
            user.CommitChanges();
            }
            catch (Exception e)
            {
                MessageBox.Show("Exception Message: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Writing 0 to lockoutTime unlocks the account. The refresh at the end only runs when the
        /// commit succeeds.
        /// </summary>
        public void unlock()
        {
            if (user == null) {
                 System.Windows.Forms.MessageBox.Show("No dude selected.");
                 return;
            }

            try
            {
                user.Properties["LockOutTime"].Value = 0;
                user.CommitChanges();
            }
            catch (System.UnauthorizedAccessException e)
            {
                System.Windows.Forms.MessageBox.Show("Access Denied.");
                return;
            }

            // refresh settings from AD
            refresh();
        }

        // report OS version and IP address of the DC
        public string get_dc_info()
        {
            if (server == null)
                return "not connected.";

            return "OS Version: " + server.OSVersion + ", IP Address: " + server.IPAddress;
        }

        public void target(string u_name, string u_DN)
        {
            user_name = u_name;
            user_DN = u_DN;

            refresh();
        }

        public void refresh()
        {
            // Binding to one named controller matters because badPwdCount and badPasswordTime are
            // not replicated; each controller keeps its own values.
            string AD_path = "LDAP://" + server.Name + "/";
            ActiveDs.IADsLargeInteger large;
            long n;

            // With no user selected, nothing is read and the row is left as it is.
            if (user_name == "")    // didn't select a dude
                return;

            AD_path += user_DN;
            // A fresh DirectoryEntry on every refresh rereads the attributes instead of using
            // cached values; the one it replaces is released first.
            if (user != null)
                user.Dispose();
            user = new DirectoryEntry(AD_path);

            if (user.Properties.Contains("badPasswordTime")) {
                large = (ActiveDs.IADsLargeInteger)user.Properties["badPasswordTime"].Value;
                // IADsLargeInteger splits the 64-bit value in two. LowPart is cast to uint so its
                // sign bit is not spread over the high half: HighPart 1 with LowPart -1 gives
                // 0x1FFFFFFFF. FromFileTime reads this as 100-nanosecond ticks since 1601 and
                // converts it to local time.
                n = (((long)large.HighPart) << 32) | (uint)large.LowPart;
                last_bad_pwd = DateTime.FromFileTime(n);
            }

            if (user.Properties.Contains("pwdLastSet")) {
                large = (ActiveDs.IADsLargeInteger)user.Properties["pwdLastSet"].Value;
                n = (((long)large.HighPart) << 32) | (uint)large.LowPart;
                pwd_last_set = DateTime.FromFileTime(n);
            }

            if (user.Properties.Contains("lockoutTime")) {
                large = (ActiveDs.IADsLargeInteger)user.Properties["lockoutTime"].Value;
                n = (((long)large.HighPart) << 32) | (uint)large.LowPart;
                if (n > 0)
                    user_state = ADState.Locked;
                else
                    user_state = ADState.Unlocked;
                // A value of 0 becomes a date in 1601, which datestring shows as "Never".
                lockout_time = DateTime.FromFileTime(n);
            }
            else    // never locked out
                user_state = ADState.Unlocked;

            if (user.Properties.Contains("badPwdCount")) {
                bad_pwd_count = Convert.ToString(user.Properties["badPwdCount"].Value);
            }

            // Writes the new values into the row, then updates the timestamp on the main form.
            populate();

            mainForm.my_main.update_timestamp();
        }

        // initialize a listview item for this dc
        public ListViewItem init_li()
        {
            // Columns are 0 name, 1 site, 2 state, 3 bad password count, 4 last bad password, 5
            // password last set, 6 lockout time, 7 locking controller. Every row gets all eight,
            // which populate relies on when it indexes 2 to 7.
            myview = new ListViewItem(name);
            myview.SubItems.Add(site);

            if (user_name == "") {  // didn't select dude yet, so return an empty row

                // blank out all values after the site
                for (int i = 2; i <= 7; ++i)
                    myview.SubItems.Add("");
                return myview;
            }

            switch (user_state) {
                case ADState.Locked:
                    myview.SubItems.Add("Locked");
                    myview.SubItems.Add(bad_pwd_count);
                    myview.SubItems.Add(datestring(last_bad_pwd));
                    myview.SubItems.Add(datestring(pwd_last_set));
                    myview.SubItems.Add(datestring(lockout_time));
                    myview.SubItems.Add(orig_lock.name);
                    break;
                case ADState.Unlocked:
                    myview.SubItems.Add("Not Locked");
                    myview.SubItems.Add(bad_pwd_count);
                    myview.SubItems.Add(datestring(last_bad_pwd));
                    myview.SubItems.Add(datestring(pwd_last_set));
                    myview.SubItems.Add("N/A");
                    myview.SubItems.Add("N/A");
                    break;
                default:
                    break;
            }
            return myview;
            
        }
        
        // fill the sub-items for grid listview
        public ListViewItem populate()
        {
            // target already has been initialized. mostly just refreshing data now
            if (myview == null)
                return init_li();

            // The loop starts at 1, so the site column is blanked along with the data columns.
            if (user_name == "") {  // didn't select dude yet, so blank it out

                for (int i = 1; i < myview.SubItems.Count; ++i) {  // start with one so we skip the name column
                    myview.SubItems[i].Text = "";
                }
                return myview;
            }

            switch (user_state) {
                case ADState.Locked:
                   myview.SubItems[2].Text = "Locked";
                   myview.SubItems[3].Text = bad_pwd_count;
                   myview.SubItems[4].Text = datestring(last_bad_pwd);
                   myview.SubItems[5].Text = datestring(pwd_last_set);
                   myview.SubItems[6].Text = datestring(lockout_time);
                   myview.SubItems[7].Text = orig_lock.name;
                    break;
                case ADState.Unlocked:
                   myview.SubItems[2].Text = "Not Locked";
                   myview.SubItems[3].Text = bad_pwd_count;
                   myview.SubItems[4].Text = datestring(last_bad_pwd);
                   myview.SubItems[5].Text = datestring(pwd_last_set);
                   myview.SubItems[6].Text = "N/A";
                   myview.SubItems[7].Text = "N/A";
                    break;
                default:
                    break;
            }

            return myview;
        }

        private string datestring(DateTime dt)
        {
            // An attribute value of 0 converts to a time in 1601, or just before it in local time.
            // Any year before 1602 is therefore shown as "Never".
            if (dt.Year < 1602)
                return "Never";
            else
                return dt.ToShortDateString() + " " + dt.ToShortTimeString();
        }


    }  // end class
}
