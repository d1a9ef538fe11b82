// Stand-in for Active Directory and its Windows client libraries (System.DirectoryServices and
// ActiveDs), which these machines lack. It reads the domain from domain.xml beside the program
// and keeps every change in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.DirectoryServices.ActiveDirectory;

namespace ActiveDs
{
    public interface IADsLargeInteger
    {
        int HighPart { get; }
        int LowPart { get; }
    }

    public class LargeInteger : IADsLargeInteger
    {
        public int HighPart { get; set; }
        public int LowPart { get; set; }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryServerDownException : Exception
    {
        public ActiveDirectoryServerDownException(string message) : base(message) { }
    }

    public class Domain
    {
        // the domain last read, which DirectoryEntry and DirectorySearcher work on
        internal static Domain current;

        public List<DomainController> DomainControllers = new List<DomainController>();

        // reads domain.xml beside the program afresh
        public static Domain GetCurrentDomain()
        {
            current = new Domain();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "domain.xml");
            foreach (XElement dc in XElement.Load(file).Elements("controller"))
                current.DomainControllers.Add(new DomainController(dc));
            return current;
        }
    }

    public class DomainController
    {
        // attributes kept as FILETIME numbers and handed out as IADsLargeInteger
        internal static readonly string[] large_integers = { "badPasswordTime", "pwdLastSet", "lockoutTime" };

        public string Name, OSVersion, IPAddress;
        internal bool down;
        private string site;
        // this controller's own copy of each account, attribute names in any case
        internal List<Dictionary<string, object>> accounts = new List<Dictionary<string, object>>();

        internal DomainController(XElement dc)
        {
            Name = (string)dc.Attribute("name");
            OSVersion = (string)dc.Attribute("os");
            IPAddress = (string)dc.Attribute("address");
            site = (string)dc.Attribute("site");
            down = (bool?)dc.Attribute("down") ?? false;

            foreach (XElement account in dc.Elements("account")) {
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (XAttribute a in account.Attributes()) {
                    string name = a.Name.LocalName;
                    if (large_integers.Contains(name))
                        values[name] = long.Parse(a.Value);
                    else if (name == "badPwdCount")
                        values[name] = int.Parse(a.Value);
                    else
                        values[name] = a.Value;
                }
                accounts.Add(values);
            }
        }

        public string SiteName
        {
            get
            {
                if (down)
                    throw new ActiveDirectoryServerDownException("The server " + Name + " is not operational.");
                return site;
            }
        }
    }
}

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private Dictionary<string, object> account;
        public PropertyCollection Properties;

        // path is LDAP://<controller name>/<distinguished name>
        public DirectoryEntry(string path)
        {
            string[] parts = path.Substring("LDAP://".Length).Split(new char[] { '/' }, 2);
            DomainController server = Domain.current.DomainControllers.Find(dc => dc.Name == parts[0]);
            account = server.accounts.Find(a => (string)a["distinguishedName"] == parts[1]);
            Properties = new PropertyCollection(account);
        }

        // drops the binding; the entry can't be used after this
        public void Dispose()
        {
            account = null;
            Properties = null;
        }

        // writes the values set since the last commit to this controller's copy
        public void CommitChanges()
        {
            foreach (KeyValuePair<string, object> change in Properties.changes) {
                object value = change.Value;
                if (DomainController.large_integers.Contains(change.Key, StringComparer.OrdinalIgnoreCase)) {
                    long n = Convert.ToInt64(value);
                    // -1 in pwdLastSet stamps the current time, but only over a stored 0
                    if (n == -1 && string.Equals(change.Key, "pwdLastSet", StringComparison.OrdinalIgnoreCase))
                        n = (long)account[change.Key] == 0 ? DateTime.Now.ToFileTime() : (long)account[change.Key];
                    value = n;
                }
                account[change.Key] = value;
            }
            Properties.changes.Clear();
        }

        public object Invoke(string method, params object[] args)
        {
            if (method != "SetPassword")
                throw new NotSupportedException(method);
            // The stub stores any password without the policy checks the server applies to
            // SetPassword. It also supports no other method, while the real Invoke calls any ADSI
            // method by name.
            account["unicodePwd"] = args[0];
            account["pwdLastSet"] = DateTime.Now.ToFileTime();
            return null;
        }
    }

    public class PropertyCollection
    {
        private Dictionary<string, object> account;
        // values set and not yet committed
        internal Dictionary<string, object> changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(Dictionary<string, object> account)
        {
            this.account = account;
        }

        public bool Contains(string name)
        {
            return account.ContainsKey(name);
        }

        public PropertyValueCollection this[string name]
        {
            get { return new PropertyValueCollection(this, name); }
        }

        internal object get(string name)
        {
            // A missing attribute throws KeyNotFoundException here, where the real Value gives
            // null.
            object value = account[name];
            if (!(value is long))
                return value;
            long n = (long)value;
            return new ActiveDs.LargeInteger { HighPart = (int)(n >> 32), LowPart = (int)n };
        }
    }

    public class PropertyValueCollection
    {
        private PropertyCollection properties;
        private string name;

        internal PropertyValueCollection(PropertyCollection properties, string name)
        {
            this.properties = properties;
            this.name = name;
        }

        public object Value
        {
            get { return properties.get(name); }
            // A value set here reads back unchanged until CommitChanges, while the real property
            // cache returns the new value at once.
            set { properties.changes[name] = value; }
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private string attribute, value;

        // filter is of the one form (attribute=value)
        public DirectorySearcher(string filter)
        {
            // Only a single (attribute=value) filter is understood here; the real searcher takes
            // any LDAP filter.
            string[] parts = filter.Trim('(', ')').Split(new char[] { '=' }, 2);
            attribute = parts[0];
            value = parts[1];
        }

        // binds to nothing until FindOne, so there is nothing to drop
        public void Dispose() { }

        // searches the first controller that answers; values match without regard to case, as in LDAP
        public SearchResult FindOne()
        {
            DomainController server = Domain.current.DomainControllers.Find(dc => !dc.down);
            Dictionary<string, object> account = server.accounts.Find(a => a.ContainsKey(attribute)
                && string.Equals(Convert.ToString(a[attribute]), value, StringComparison.OrdinalIgnoreCase));
            if (account == null)
                return null;
            return new SearchResult("LDAP://" + server.Name + "/" + account["distinguishedName"]);
        }
    }

    public class SearchResult
    {
        private string path;

        internal SearchResult(string path)
        {
            this.path = path;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(path);
        }
    }
}
