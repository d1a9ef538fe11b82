/*
 * Drives mainForm through its public controls, using the controllers and accounts in the shipped
 * domain.xml. target opens and shows a window, types an account and clicks Select. act selects a
 * row and clicks a context-menu item by its text. column collects one subitem from every row, and
 * is_now checks that a cell parses to within two minutes of the clock. Expected values such as
 * DC01 to DC03, jdoe's lockouts and asmith's record come from that file.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DCLockoutStatus;
using Xunit;

// Each test opens a new window, which reads the shipped domain.xml afresh.
public class JobTests
{
    /// <summary>
    /// These indices follow the column order set in the mainForm constructor; 0 (name) and 1 (site)
    /// are used as literals.
    /// </summary>
    const int state = 2, count = 3, last_bad = 4, pwd_set = 5, lockout = 6, orig = 7;

    static mainForm target(string account)
    {
        mainForm form = new mainForm();
        form.Show();
        form.user_box.Text = account;
        form.select_button.PerformClick();
        return form;
    }

    static void act(mainForm form, int row, string action)
    {
        form.list.Items[row].Selected = true;
        // First throws when no item has this text, so a renamed menu entry fails the test here.
        form.menu.Items.Cast<ToolStripItem>().First(i => i.Text == action).PerformClick();
    }

    static string[] column(mainForm form, int sub)
    {
        return form.list.Items.Cast<ListViewItem>().Select(i => i.SubItems[sub].Text).ToArray();
    }

    static void is_now(string cell)
    {
        // DateTime.Parse reads the cell in the current culture's format, and the two-minute margin
        // allows for cells shown without seconds.
        Assert.InRange((DateTime.Now - DateTime.Parse(cell)).TotalMinutes, -2, 2);
    }

    [Fact]
    public void dc_info_gives_os_and_address()
    {
        var xml = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "domain.xml")).Elements("controller").ToList();
        var servers = Domain.GetCurrentDomain().DomainControllers;
        // GetCurrentDomain re-reads the same file, so the count and order of controllers must
        // match the XML element for element.
        Assert.Equal(xml.Count, servers.Count);
        for (int i = 0; i < xml.Count; ++i)
            Assert.Equal("OS Version: " + (string)xml[i].Attribute("os") + ", IP Address: " + (string)xml[i].Attribute("address"),
                new DC(servers[i]).get_dc_info());
    }

    [Fact]
    public void start_lists_each_controller_with_its_site()
    {
        mainForm form = new mainForm();
        Assert.Equal(new[] { "DC01", "DC02", "DC03" }, column(form, 0));
        Assert.Equal(new[] { "HQ", "HQ", "Branch" }, column(form, 1));
    }

    [Fact]
    public void select_target_shows_each_controllers_own_values()
    {
        mainForm form = target("jdoe");
        Assert.Equal(new[] { "Locked", "Locked", "Locked" }, column(form, state));
        Assert.Equal(new[] { "5", "3", "1" }, column(form, count));
        Assert.Equal(new[] { "DC01", "DC02", "DC03" }, column(form, orig));
        // lockoutTime's low 32 bits have the top bit set
        DateTime locked = DateTime.FromFileTime(134420583000000000);
        Assert.All(column(form, lockout), cell => Assert.Equal(locked.ToShortDateString() + " " + locked.ToShortTimeString(), cell));

        // asmith, never locked out, has no lockoutTime
        form.user_box.Text = "asmith";
        form.select_button.PerformClick();
        Assert.Equal(new[] { "Not Locked", "Not Locked", "Not Locked" }, column(form, state));
        Assert.Equal(new[] { "Never", "Never", "Never" }, column(form, last_bad));
        Assert.Equal(new[] { "N/A", "N/A", "N/A" }, column(form, lockout));
        Assert.Equal(new[] { "N/A", "N/A", "N/A" }, column(form, orig));
    }

    [Fact]
    public void refresh_rereads_each_controller()
    {
        mainForm form = target("jdoe");
        // unlocked on DC03 from elsewhere
        DirectoryEntry user = new DirectoryEntry("LDAP://dc03.corp.example.com/CN=John Doe,OU=Staff,DC=corp,DC=example,DC=com");
        user.Properties["lockoutTime"].Value = 0;
        user.CommitChanges();
        form.refresh_button.PerformClick();
        Assert.Equal(new[] { "Locked", "Locked", "Not Locked" }, column(form, state));
    }

    [Fact]
    public void unlock_unlocks_that_row_only()
    {
        mainForm form = target("jdoe");
        // Row 1 is DC02; rows 0 and 2 must stay locked.
        act(form, 1, "Unlock Account");
        Assert.Equal(new[] { "Locked", "Not Locked", "Locked" }, column(form, state));
    }

    [Fact]
    public void reset_unlocks_and_stamps_pwd_last_set()
    {
        mainForm form = target("jdoe");
        form.pass_box.Text = "N3w-Pass!";
        act(form, 0, "Reset Password");
        Assert.Equal("Not Locked", column(form, state)[0]);
        is_now(column(form, pwd_set)[0]);
    }

    [Fact]
    public void reset_without_password_changes_nothing()
    {
        mainForm form = target("jdoe");
        act(form, 0, "Reset Password");
        Assert.Equal("Locked", column(form, state)[0]);
        // Comparing with row 1 assumes that DC01 and DC02 hold the same pwdLastSet for jdoe in
        // domain.xml.
        Assert.Equal(column(form, pwd_set)[1], column(form, pwd_set)[0]);
    }

    [Fact]
    public void force_change_shows_never()
    {
        mainForm form = target("asmith");
        act(form, 2, "Force Change at Next Logon");
        Assert.Equal("Never", column(form, pwd_set)[2]);
    }

    [Fact]
    public void extend_stamps_pwd_last_set()
    {
        mainForm form = target("asmith");
        act(form, 2, "Extend Password");
        is_now(column(form, pwd_set)[2]);
    }
}
