using System;
using System.Text;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Collections.Generic;
namespace NorteTor
{
    public class LDAP: IDisposable
    {
        /// <summary>
        /// Active Directory attribute names as they appear in the LDAP schema; requests and filters
        /// use these exact strings.
        /// </summary>
        public const String LDAP_ATTR_OBJECT_CLASS = "objectClass";
        public const String LDAP_ATTR_ACCOUNT_NAME = "sAMAccountName";
        public const String LDAP_ATTR_PASSWORD = "unicodePwd";
        public const String LDAP_ATTR_USER_PRINCIPAL_NAME = "userPrincipalName";
        public const String LDAP_ATTR_USER_ACCOUNT_CONTROL = "userAccountControl";
        public const String LDAP_ATTR_DISTINGUISHED_NAME = "distinguishedName";

        /// <summary>
        /// Mail-related attribute names; EnableMailbox writes mail and proxyAddresses.
        /// </summary>
        public const String LDAP_ATTR_EXCH_HOME_MDB = "homeMDB";
        public const String LDAP_ATTR_EXCH_HOME_MTA = "homeMTA";
        public const String LDAP_ATTR_MAIL = "mail";
        public const String LDAP_ATTR_EXCH_MAIL_NICKNAME = "mailNickname";
        public const String LDAP_ATTR_EXCH_PROXY_ADDR = "proxyAddresses";

        public const String LDAP_ATTR_DISPLAY_NAME = "displayName";
        public const String LDAP_ATTR_EMPLOYEE_ID = "employeeID";
        public const String LDAP_ATTR_MANAGER = "manager";
        public const String LDAP_ATTR_DIALIN = "msNPAllowDialin";
        public const String LDAP_ATTR_HOME_DIRECTORY = "homeDirectory";
        public const String LDAP_ATTR_PROFILE_PATH = "profilePath";
        public const String LDAP_ATTR_LOGIN_SCRIPT = "scriptPath";
        public const String LDAP_ATTR_OFC_COUNTRY = "co";
        public const String LDAP_ATTR_OFC_COUNTRY_CODE = "countryCode";
        public const String LDAP_ATTR_OFC_CITY = "l";
        public const String LDAP_ATTR_OFC_POSTALCODE = "postalCode";
        public const String LDAP_ATTR_OFC_POBOX = "postOfficeBox";
        public const String LDAP_ATTR_OFC_STATE = "st";
        public const String LDAP_ATTR_OFC_STREET_ADDR = "streetAddress";
        public const String LDAP_ATTR_OFC_PHONE = "telephoneNumber";
        public const String LDAP_ATTR_FIRST_NAME = "givenName";
        public const String LDAP_ATTR_LAST_NAME = "sn";
        public const String LDAP_ATTR_ACCT_EXPIRES = "accountExpires";
        public const String LDAP_ATTR_MEMBERS="member";

        /// <summary>
        /// objectClass values used both when creating a user entry and in the search filters that
        /// tell users from groups.
        /// </summary>
        public const String LDAP_VALUE_USERCLASS = "user";
        public const String LDAP_VALUE_GROUPCLASS = "group";

        /// <summary>
        /// Both fields are set by the constructors, and every request method shares the one
        /// connection.
        /// </summary>
        protected LdapDirectoryIdentifier _ldapDirectoryIdentifier = null;
        protected LdapConnection _ldapConnection = null;

        /// <summary>
        /// Binds right away, so an unreachable server or rejected credentials make the constructor
        /// throw. With useCurrentCredentials the process's default network credentials are sent
        /// using Negotiate; otherwise LdapConnection's own defaults apply.
        /// </summary>
        public LDAP(String server, bool useCurrentCredentials)
        {
            _ldapDirectoryIdentifier = new LdapDirectoryIdentifier(server);

            if (useCurrentCredentials)
            {
                _ldapConnection = new LdapConnection(_ldapDirectoryIdentifier,
                    CredentialCache.DefaultNetworkCredentials, AuthType.Negotiate);
            }
            else
            {
                _ldapConnection = new LdapConnection(_ldapDirectoryIdentifier);
            }
            _ldapConnection.Bind();
        }

        public LDAP(string server, string adminUser, string adminPassword)
        {
            _ldapDirectoryIdentifier = new LdapDirectoryIdentifier(server);

            NetworkCredential ldapCredential = null;

            // Splits at the first backslash, so "DOMAIN\admin" gives user "admin" and domain
            // "DOMAIN". With no backslash the whole string is the user name and no domain is
            // passed.
            if (adminUser.IndexOf('\\') == -1)
                ldapCredential = new NetworkCredential(adminUser, adminPassword);
            else
                ldapCredential = new NetworkCredential(adminUser.Substring(adminUser.IndexOf('\\') + 1), adminPassword, adminUser.Substring(0,adminUser.IndexOf('\\')));

            _ldapConnection = new LdapConnection(_ldapDirectoryIdentifier, ldapCredential, AuthType.Negotiate);
            try
            {
                _ldapConnection.Bind();
            }
            catch
            {
                // No caller gets the object to dispose when the constructor throws.
                _ldapConnection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns false when the add request reports a non-success result, otherwise the combined
        /// group result. Throws if the name already exists or a group is missing; in the latter
        /// case the user entry has already been created.
        /// </summary>
        public bool CreateUser(String ldapRootPath, String ldapPath, String name, String password, String email, AdsUserFlags flags, String[] groups, Dictionary<string, string> attributes)
        {
            ldapRootPath = EnsureDistinguished(ldapRootPath);
            ldapPath = EnsureDistinguished(ldapPath);

            // The duplicate check searches only the subtree under ldapPath, not ldapRootPath.
            if (FindUser(ldapPath, name) != null)
                throw new ApplicationException("User Already Exists");

            String newUserDistinguishedName = CreateUserObjectInAD(ldapPath, name, password, email, flags, attributes);

            if (newUserDistinguishedName == null)
                return false;

            // A null groups array skips membership entirely and reports success.
            if (groups != null)
            {
                return AddUserToGroups(newUserDistinguishedName, ldapRootPath, groups);
            }
            return true;
        }

        public String FindUser(String ldapPath, String name)
        {
            return FindUser(ldapPath, name, true);
        }

        /// <summary>
        /// Returns the DN only when exactly one entry matches. Zero or several matches both give
        /// null. With includeSub false the scope is Base, so only the entry at ldapPath itself is
        /// tested against the filter.
        /// </summary>
        public String FindUser(String ldapPath, String name, Boolean includeSub)
        {
            ldapPath = EnsureDistinguished(ldapPath);

            SearchScope scope = SearchScope.Base;
            if (includeSub)
                scope = SearchScope.Subtree;

            // The name is escaped so characters like "*" or "(" match literally instead of
            // changing the filter.
            String query = "(&(objectClass=" + LDAP_VALUE_USERCLASS + ")(sAMAccountName=" + EscapeFilterValue(name) + "))";

            SearchRequest request = new SearchRequest(
                ldapPath,  
                query,
                scope,      
                new[] { LDAP_ATTR_ACCOUNT_NAME }
            );

            SearchResponse searchResponse = (SearchResponse)_ldapConnection.SendRequest(request);
            if (searchResponse.Entries.Count == 1)
                return searchResponse.Entries[0].DistinguishedName;

            return null;
        }

        public String CreateUserObjectInAD(string path, string name, string password, string email, AdsUserFlags flags, Dictionary<string,string> attributes)
        {
            path = EnsureDistinguished(path);

            // The CN is the raw name, for example name "jdoe" and path
            // "OU=Staff,DC=example,DC=com" give "cn=jdoe,OU=Staff,DC=example,DC=com". The same
            // string is returned as the new user's DN.
            string ldapPath = "cn=" + name + "," + path;

            // create a list of attributes to add
            List<DirectoryAttribute> attributesList = new List<DirectoryAttribute>();
            attributesList.Add(new DirectoryAttribute(LDAP_ATTR_OBJECT_CLASS, LDAP_VALUE_USERCLASS));
            attributesList.Add(new DirectoryAttribute(LDAP_ATTR_ACCOUNT_NAME, name));
            // userPrincipalName takes the e-mail value as given. Without an e-mail the account has none.
            if (!string.IsNullOrEmpty(email))
                attributesList.Add(new DirectoryAttribute(LDAP_ATTR_USER_PRINCIPAL_NAME, email));
            // userAccountControl takes the flags' integer value written as a decimal string.
            attributesList.Add(new DirectoryAttribute(LDAP_ATTR_USER_ACCOUNT_CONTROL, System.Convert.ToString((int)flags)));
            // The password goes in the add request itself, encoded by GetPasswordData.
            attributesList.Add(new DirectoryAttribute(LDAP_ATTR_PASSWORD, GetPasswordData(password)));

            // add additional attributes
            if (attributes != null)
            {
                // Extra attributes follow the built-in ones. A key that repeats a built-in name
                // adds a second attribute of that name to the request, and the server's handling
                // of it decides the outcome.
                foreach (KeyValuePair<string, string> pair in attributes)
                {
                    attributesList.Add(new DirectoryAttribute(pair.Key, pair.Value));
                }
            }

            try
            {
                AddRequest request = new AddRequest(ldapPath, attributesList.ToArray());
                AddResponse newUser = (AddResponse) _ldapConnection.SendRequest (request);
                if (newUser.ResultCode != ResultCode.Success)
                {
                    return null;
                }
                return ldapPath;
            }
            catch (Exception ee)
            {
                throw ee;
            }
        }

        /// <summary>
        /// Every group name must resolve under ldapRoot. The first unresolved name throws, leaving
        /// memberships already added in place. A null groupNames array throws on Length.
        /// </summary>
        public Boolean AddUserToGroups(String userDistinguishedName, String ldapRoot, String[] groupNames)
        {
            ldapRoot = EnsureDistinguished(ldapRoot);

            Boolean success = true;
            for (int i = 0; i < groupNames.Length; ++i )
            {
                String group = FindGroup(ldapRoot, groupNames[i]);
                if (group == null)
                    throw new ApplicationException("Group " + groupNames[i] + " was not found.");
                // The non-short-circuit &= still attempts every later group after one add fails.
                // The result is true only if all adds succeeded.
                success &= AddUserToGroup(userDistinguishedName, group);
            }
            return success;
        }

        public String FindGroup(String ldapPath, String name)
        {
            return FindGroup(ldapPath, name, true);
        }

        /// <summary>
        /// Same lookup as FindUser but filtered on objectClass group. Again exactly one match is
        /// required, or null is returned.
        /// </summary>
        public String FindGroup(String ldapPath, String name, Boolean includeSub)
        {
            ldapPath = EnsureDistinguished(ldapPath);

            SearchScope scope = SearchScope.Base;
            if (includeSub)
                scope = SearchScope.Subtree;

            String query = "(&(objectClass=" + LDAP_VALUE_GROUPCLASS + ")(sAMAccountName=" + EscapeFilterValue(name) + "))";

            SearchRequest request = new SearchRequest(
                ldapPath,  
                query,
                scope,      
                new[] { LDAP_ATTR_ACCOUNT_NAME }
            );

            SearchResponse searchResponse = (SearchResponse)_ldapConnection.SendRequest(request);
            if (searchResponse.Entries.Count == 1)
                return searchResponse.Entries[0].DistinguishedName;

            return null;
        }

        /// <summary>
        /// Adds the user DN as one more value of the group's member attribute. The group DN must be
        /// a full distinguished name, since no prefix stripping happens here.
        /// </summary>
        public Boolean AddUserToGroup(String userDistinguished, String groupDistinguished)
        {

            ModifyRequest request = new ModifyRequest(groupDistinguished,
            DirectoryAttributeOperation.Add, LDAP_ATTR_MEMBERS, new[]
                        { 
                            userDistinguished
                        });


            ModifyResponse response = (ModifyResponse)_ldapConnection.SendRequest(request);
            if (response.ResultCode == ResultCode.Success)
                return true;

            return false;
        }

        /// <summary>
        /// Sets mail to the first address and proxyAddresses to all of them, the first as the
        /// primary "SMTP:" one. The attributes that need a mail server's store are not written.
        /// </summary>
        public bool EnableMailbox(String userDistinguished, String[] emailAddresses)
        {
            // An empty emailAddresses array throws here when index 0 is read.
            DirectoryAttributeModification mail = new DirectoryAttributeModification();
            mail.Name = LDAP_ATTR_MAIL;
            mail.Add(emailAddresses[0]);
            mail.Operation = DirectoryAttributeOperation.Replace;

            DirectoryAttributeModification proxies = new DirectoryAttributeModification();
            proxies.Name = LDAP_ATTR_EXCH_PROXY_ADDR;
            // For addresses A and B, proxyAddresses becomes "SMTP:A" and "smtp:B"; the uppercase
            // prefix marks the primary one.
            for (int i = 0; i < emailAddresses.Length; ++i)
                proxies.Add((i == 0 ? "SMTP:" : "smtp:") + emailAddresses[i]);
            proxies.Operation = DirectoryAttributeOperation.Replace;

            // Both Replace modifications go in one request, so the two attributes are written
            // together.
            ModifyResponse response = (ModifyResponse)_ldapConnection.SendRequest(new ModifyRequest(userDistinguished, mail, proxies));
            return response.ResultCode == ResultCode.Success;
        }

        protected String EnsureDistinguished(String ldapPath)
        {
            if (ldapPath.IndexOf("LDAP://") >= 0)
                return ldapPath.Substring("LDAP://".Length);
            else if (ldapPath.IndexOf("LDAPS://") >= 0)
                return ldapPath.Substring("LDAPS://".Length);
            else
                return ldapPath;
        }

        /// <summary>
        /// Escapes the special filter characters as a backslash plus two hex digits, for example
        /// "a*b" becomes "a\2ab". Null returns null.
        /// </summary>
        private static String EscapeFilterValue(String value)
        {
            if (value == null)
                return null;

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Delete of the old value plus Add of the new one in a single modify is the Active
        /// Directory form of a user password change, which needs the old password to match.
        /// </summary>
        private static void ChangePassword(
            DirectoryConnection connection, 
            string userDN, 
            string oldPassword, 
            string newPassword)
        {
            DirectoryAttributeModification delete = new DirectoryAttributeModification();
            delete.Name = LDAP_ATTR_PASSWORD;
            delete.Add(GetPasswordData(oldPassword));
            delete.Operation = DirectoryAttributeOperation.Delete;

            DirectoryAttributeModification add = new DirectoryAttributeModification();
            add.Name = LDAP_ATTR_PASSWORD;
            add.Add(GetPasswordData(newPassword));
            add.Operation = DirectoryAttributeOperation.Add;

            ModifyRequest modification = new ModifyRequest(userDN, delete, add);
            connection.SendRequest(modification);
        }

        /// <summary>
        /// Replace of unicodePwd is the administrative reset form and needs no old password.
        /// </summary>
        private static void SetPassword(
            DirectoryConnection connection, 
            string userDN, 
            string password)
        {
            DirectoryAttributeModification replace = new DirectoryAttributeModification();
            replace.Name = LDAP_ATTR_PASSWORD;
            replace.Add(GetPasswordData(password));
            replace.Operation = DirectoryAttributeOperation.Replace;

            ModifyRequest modification = new ModifyRequest(userDN, replace);
            connection.SendRequest(modification);
        }

        /// <summary>
        /// unicodePwd must be the password wrapped in double quotes and encoded as UTF-16
        /// little-endian. For example, "ab" becomes the four characters "ab" in quotes, which is 8
        /// bytes.
        /// </summary>
        private static byte[] GetPasswordData(string password)
        {
            string formattedPassword = string.Format("\"{0}\"", password);

            return Encoding.Unicode.GetBytes(formattedPassword);
        }

        /// <summary>
        /// Only the connection is disposed. The object should not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_ldapConnection != null)
                _ldapConnection.Dispose();
        }

    }
}
