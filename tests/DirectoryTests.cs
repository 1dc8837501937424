/*
 * Exercises the LDAP class directly against a directory server. The tests cover account creation
 * with flags, attributes and groups, the errors for a duplicate account and an unknown group,
 * escaping of search filters, mailbox addresses, and the credential check in the constructor. They
 * also open and dispose many connections in a separate process. Entries are read back through
 * Directory.Read to check what LDAP wrote. A logon is proven by constructing an LDAP object as the
 * new account and disposing it, since the constructor throws on bad credentials.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NorteTor;
using Xunit;

namespace Tests
{
    public class LdapTests
    {
        /// <summary>
        /// Each test opens its own admin connection and disposes it.
        /// </summary>
        static LDAP Admin() { return new LDAP(Directory.Server, Directory.Admin, Directory.AdminPassword); }

        [Fact]
        public void CreateUserMakesAnAccountThatCanBindAndJoinsItsGroups()
        {
            string name = Directory.NewName("nh"), group = Directory.NewName("grp");
            string groupDn = Directory.AddGroup(group);
            using (LDAP ldap = Admin())
            {
                Assert.True(ldap.CreateUser("LDAP://" + Directory.Users, "LDAPS://" + Directory.Users, name, "Pass-word1", name + "@demo.prirevo.com",
                    AdsUserFlags.NormalAccount, new[] { group }, new Dictionary<string, string> { { "givenName", "Ann" } }));

                string dn = ldap.FindUser(Directory.Users, name);
                Assert.Equal("cn=" + name + "," + Directory.Users, dn, StringComparer.OrdinalIgnoreCase);
                var entry = Directory.Read(dn);
                Assert.Equal(name, entry.getAttribute("sAMAccountName").StringValue);
                Assert.Equal(name + "@demo.prirevo.com", entry.getAttribute("userPrincipalName").StringValue);
                // 512 is the Active Directory NORMAL_ACCOUNT flag, and the exact match means no
                // other flag, such as disabled, is set.
                Assert.Equal("512", entry.getAttribute("userAccountControl").StringValue);
                Assert.Equal("Ann", entry.getAttribute("givenName").StringValue);
                Assert.Contains(dn, Directory.Read(groupDn).getAttribute("member").StringValueArray, StringComparer.OrdinalIgnoreCase);
                new LDAP(Directory.Server, "DEMO\\" + name, "Pass-word1").Dispose();

                // A second create with the same name throws instead of returning false. The
                // message text is what callers can test against.
                Assert.Equal("User Already Exists", Assert.Throws<ApplicationException>(() =>
                    ldap.CreateUser(Directory.Users, Directory.Users, name, "Pass-word1", "x@demo.prirevo.com", AdsUserFlags.NormalAccount, null, null)).Message);
            }
        }

        [Fact]
        public void GroupsThatHoldTheAccountOrDoNotExist()
        {
            using (LDAP ldap = Admin())
            {
                // Domain Users holds every new account through its primary group: the add answers 'already exists'.
                string first = Directory.NewName("nh"), second = Directory.NewName("nh");
                Assert.False(ldap.CreateUser(Directory.Users, Directory.Users, first, "Pass-word1", first + "@demo.prirevo.com",
                    AdsUserFlags.NormalAccount, new[] { "Domain Users" }, null));
                // An unknown group throws with its name in the message, unlike a group that
                // already holds the account, which makes CreateUser return false.
                Assert.Equal("Group nogroup was not found.", Assert.Throws<ApplicationException>(() =>
                    ldap.CreateUser(Directory.Users, Directory.Users, second, "Pass-word1", second + "@demo.prirevo.com",
                        AdsUserFlags.NormalAccount, new[] { "nogroup" }, null)).Message);
            }
        }

        [Fact]
        public void SearchesEscapeFilterCharacters()
        {
            string prefix = Directory.NewName("w");
            using (LDAP ldap = Admin())
            {
                Assert.True(ldap.CreateUser(Directory.Users, Directory.Users, prefix + "x", "Pass-word1", prefix + "@demo.prirevo.com", AdsUserFlags.NormalAccount, null, null));
                Assert.NotNull(ldap.FindUser(Directory.Users, prefix + "x"));
                // In LDAP filter syntax '*' is a wildcard. An unescaped filter would match the
                // account created above, so null shows that the star is taken literally.
                Assert.Null(ldap.FindUser(Directory.Users, prefix + "*"));
                Assert.Null(ldap.FindGroup(Directory.Users, "Domain*"));
                // This control shows the exact group name is still found, so the null on 751 comes
                // from escaping and not from a failing search.
                Assert.NotNull(ldap.FindGroup(Directory.Users, "Domain Users"));
            }
        }

        [Fact]
        public void ConnectionsOpenedAndDisposedInALoopLeaveTheProcessRunning()
        {
            // The test host outlives an exception that ends one of its threads (its config keeps the legacy
            // policy); the site does not. So the loop runs in Mono's C# shell, which ends as the site would.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Starts Mono's csharp shell with references to the two assemblies in the test's bin
            // folder. The script is fed through standard input.
            ProcessStartInfo start = new ProcessStartInfo("csharp", string.Format("-r:\"{0}\" -r:\"{1}\"",
                Path.Combine(bin, "NorteTor.dll"), Path.Combine(bin, "DirectoryServicesProtocols.dll")))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process shell = Process.Start(start))
            {
                // This WriteLine overload formats its first argument, so {0} to {3} are replaced
                // by the server, admin, password and container. The @ keeps the backslash in the
                // admin name literal in the script.
                shell.StandardInput.WriteLine("for (int i = 0; i < 50; i++) using (var ldap = new NorteTor.LDAP(\"{0}\", @\"{1}\", \"{2}\")) ldap.FindUser(\"{3}\", \"Administrator\");",
                    Directory.Server, Directory.Admin, Directory.AdminPassword, Directory.Users);
                // The pause gives a failing background thread time to end the process. In that
                // case "still running" is never printed and the exit code is not 0.
                shell.StandardInput.WriteLine("System.Threading.Thread.Sleep(500); Console.WriteLine(\"still running\");");
                // Closing input ends the script, so ReadToEnd and WaitForExit return once the
                // shell finishes.
                shell.StandardInput.Close();
                Assert.Equal("still running", shell.StandardOutput.ReadToEnd().Trim());
                shell.WaitForExit();
                Assert.Equal(0, shell.ExitCode);
            }
        }

        [Fact]
        public void AWrongAdminPasswordFailsInTheConstructor()
        {
            // The constructor binds at once, so bad credentials fail here rather than on the first
            // search.
            Assert.ThrowsAny<Exception>(() => new LDAP(Directory.Server, Directory.Admin, "wrong"));
        }

        [Fact]
        public void EnableMailboxSetsTheAddresses()
        {
            string name = Directory.NewName("nh");
            using (LDAP ldap = Admin())
            {
                ldap.CreateUser(Directory.Users, Directory.Users, name, "Pass-word1", name + "@demo.prirevo.com", AdsUserFlags.NormalAccount, null, null);
                string dn = ldap.FindUser(Directory.Users, name);
                Assert.True(ldap.EnableMailbox(dn, new[] { "ann@demo.prirevo.com", "a.lee@demo.prirevo.com" }));
                var entry = Directory.Read(dn);
                Assert.Equal("ann@demo.prirevo.com", entry.getAttribute("mail").StringValue);
                // The "SMTP:" prefix marks the first address as primary, and the others get
                // lower-case "smtp:". The order of the given list is kept.
                Assert.Equal(new[] { "SMTP:ann@demo.prirevo.com", "smtp:a.lee@demo.prirevo.com" },
                    entry.getAttribute("proxyAddresses").StringValueArray);
                // A DN that does not exist gives false instead of an exception.
                Assert.False(ldap.EnableMailbox("cn=nobody," + Directory.Users, new[] { "x@demo.prirevo.com" }));
            }
        }
    }
}
