// Replacement of System.DirectoryServices.Protocols (Mono's throws NotImplementedException on every
// request): the members NorteTor.LDAP calls, handing the work to Mono's Novell.Directory.Ldap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Novell.Directory.Ldap;
using NovellLdap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    /// <summary>
    /// Requests and responses here only carry data. LdapConnection turns them into Novell calls on
    /// the connection that Bind opens, so Bind has to run before SendRequest and before Dispose has
    /// anything to close.
    /// </summary>
    public enum AuthType { Anonymous, Basic, Negotiate, Ntlm, Digest, Sicily, Dpa, Msn, External, Kerberos }
    public enum SearchScope { Base, OneLevel, Subtree }
    public enum DirectoryAttributeOperation { Add, Delete, Replace }

    /// <summary>LDAP result codes (RFC 4511).</summary>
    public enum ResultCode
    {
        Success = 0, OperationsError = 1, ProtocolError = 2, TimeLimitExceeded = 3, SizeLimitExceeded = 4,
        AuthMethodNotSupported = 7, StrongAuthRequired = 8, Referral = 10, AdminLimitExceeded = 11,
        ConfidentialityRequired = 13, NoSuchAttribute = 16, UndefinedAttributeType = 17, ConstraintViolation = 19,
        AttributeOrValueExists = 20, InvalidAttributeSyntax = 21, NoSuchObject = 32, InvalidDNSyntax = 34,
        InappropriateAuthentication = 48, InsufficientAccessRights = 50, Busy = 51, Unavailable = 52,
        UnwillingToPerform = 53, NamingViolation = 64, ObjectClassViolation = 65, NotAllowedOnNonLeaf = 66,
        NotAllowedOnRdn = 67, EntryAlreadyExists = 68, Other = 80
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server) { Servers = new[] { server }; }
        public string[] Servers { get; private set; }
    }

    public class DirectoryAttribute
    {
        readonly List<object> values = new List<object>();
        public DirectoryAttribute() { }
        public DirectoryAttribute(string name, string value) : this(name, (object)value) { }
        public DirectoryAttribute(string name, byte[] value) : this(name, (object)value) { }
        public DirectoryAttribute(string name, params object[] values)
        {
            Name = name;
            this.values.AddRange(values);
        }

        public string Name { get; set; }
        public int Add(string value) { values.Add(value); return values.Count - 1; }
        public int Add(byte[] value) { values.Add(value); return values.Count - 1; }

        internal LdapAttribute ToLdap()
        {
            LdapAttribute attribute = new LdapAttribute(Name);
            foreach (object value in values)
            {
                byte[] bytes = value as byte[];
                if (bytes == null)
                {
                    attribute.addValue((string)value);
                    continue;
                }
                sbyte[] copy = new sbyte[bytes.Length];
                Buffer.BlockCopy(bytes, 0, copy, 0, bytes.Length);
                attribute.addValue(copy);
            }
            return attribute;
        }
    }

    public class DirectoryAttributeModification : DirectoryAttribute
    {
        public DirectoryAttributeOperation Operation { get; set; }
    }

    public abstract class DirectoryRequest { }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList;
        }
        public string DistinguishedName { get; set; }
        public string Filter { get; set; }
        public SearchScope Scope { get; set; }
        public string[] Attributes { get; private set; }
    }

    public class AddRequest : DirectoryRequest
    {
        public AddRequest(string distinguishedName, params DirectoryAttribute[] attributes)
        {
            DistinguishedName = distinguishedName;
            Attributes = attributes;
        }
        public string DistinguishedName { get; set; }
        public DirectoryAttribute[] Attributes { get; private set; }
    }

    public class ModifyRequest : DirectoryRequest
    {
        public ModifyRequest(string distinguishedName, params DirectoryAttributeModification[] modifications)
        {
            DistinguishedName = distinguishedName;
            Modifications = modifications;
        }
        public ModifyRequest(string distinguishedName, DirectoryAttributeOperation operation, string attributeName, params object[] values)
            : this(distinguishedName, new DirectoryAttributeModification { Name = attributeName, Operation = operation })
        {
            foreach (object value in values)
                if (value is byte[]) Modifications[0].Add((byte[])value); else Modifications[0].Add((string)value);
        }
        public string DistinguishedName { get; set; }
        public DirectoryAttributeModification[] Modifications { get; private set; }
    }

    public class DirectoryResponse
    {
        public ResultCode ResultCode { get; internal set; }
    }

    public class AddResponse : DirectoryResponse { }
    public class ModifyResponse : DirectoryResponse { }

    /// <summary>
    /// Only the distinguished name is kept here; the library's entry also carries the attributes
    /// the search returned.
    /// </summary>
    public class SearchResultEntry
    {
        internal SearchResultEntry(string distinguishedName) { DistinguishedName = distinguishedName; }
        public string DistinguishedName { get; private set; }
    }

    public class SearchResponse : DirectoryResponse
    {
        public SearchResponse() { Entries = new List<SearchResultEntry>(); }
        public List<SearchResultEntry> Entries { get; private set; }
    }

    public abstract class DirectoryConnection : IDisposable
    {
        public abstract DirectoryResponse SendRequest(DirectoryRequest request);
        public virtual void Dispose() { }
    }

    public class LdapConnection : DirectoryConnection
    {
        readonly string host;
        readonly int port = 389;
        readonly NetworkCredential credential;
        NovellLdap.LdapConnection connection;

        /// <summary>
        /// With no credential this binds anonymously here, whereas the library's one-argument
        /// constructor uses Negotiate with the current user's credentials.
        /// </summary>
        public LdapConnection(LdapDirectoryIdentifier identifier) : this(identifier, null, AuthType.Anonymous) { }

        /// <summary>
        /// authType is ignored here: Bind always does a simple bind, while the library
        /// authenticates by the type it is given.
        /// </summary>
        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            string[] hostPort = identifier.Servers[0].Split(':');
            host = hostPort[0];
            if (hostPort.Length > 1) port = int.Parse(hostPort[1]);
            this.credential = credential;
        }

        /// <summary>Connects (LDAPS on port 636) and binds simply as DOMAIN\user, or anonymously without a credential.</summary>
        public void Bind()
        {
            connection = new NovellLdap.LdapConnection();
            // TLS is chosen by the port alone here; the library takes it from
            // SessionOptions.SecureSocketLayer whatever the port.
            if (port == 636)
            {
                // The directory's certificate is self-signed.
                Mono.Security.Interface.MonoTlsSettings.DefaultSettings.RemoteCertificateValidationCallback = (h, c, ch, e) => true;
                connection.SecureSocketLayer = true;
            }
            connection.Connect(host, port);
            if (credential == null)
                connection.Bind(null, null);
            else
                connection.Bind(string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName, credential.Password);
        }

        /// <summary>
        /// A failed add or modify comes back as a response holding the LDAP result code, whereas
        /// the library throws DirectoryOperationException; an LdapException from a search is not
        /// caught here.
        /// </summary>
        public override DirectoryResponse SendRequest(DirectoryRequest request)
        {
            SearchRequest search = request as SearchRequest;
            if (search != null)
                return Search(search);
            DirectoryResponse response = request is AddRequest ? (DirectoryResponse)new AddResponse() : new ModifyResponse();
            try
            {
                AddRequest add = request as AddRequest;
                if (add != null)
                {
                    LdapAttributeSet set = new LdapAttributeSet();
                    foreach (DirectoryAttribute attribute in add.Attributes)
                        set.Add(attribute.ToLdap());
                    connection.Add(new LdapEntry(add.DistinguishedName, set));
                }
                else
                {
                    ModifyRequest modify = (ModifyRequest)request;
                    connection.Modify(modify.DistinguishedName,
                        modify.Modifications.Select(m => new LdapModification((int)m.Operation, m.ToLdap())).ToArray());
                }
            }
            catch (LdapException ex)
            {
                response.ResultCode = (ResultCode)ex.ResultCode;
            }
            return response;
        }

        SearchResponse Search(SearchRequest request)
        {
            SearchResponse response = new SearchResponse();
            LdapSearchResults results = connection.Search(request.DistinguishedName, (int)request.Scope, request.Filter, request.Attributes, false);
            while (results.hasMore())
            {
                // Continuation references are dropped here, where the library lists them in
                // SearchResponse.References.
                try { response.Entries.Add(new SearchResultEntry(results.next().DN)); }
                catch (LdapReferralException) { }
            }
            return response;
        }

        /// <summary>
        /// Sends the unbind and lets the server close the connection. Novell's Disconnect closes the
        /// TLS stream under its reader thread's blocked read; Mono's SslStream then throws an
        /// AggregateException there, which the reader does not catch, and that ends the process.
        /// The server's close gives the reader a clean end of stream, and it shuts the connection itself.
        /// </summary>
        public override void Dispose()
        {
            if (connection == null || !connection.Connected)
                return;
            connection.SendRequest(new LdapUnbindRequest(null), null);
            SpinWait.SpinUntil(() => !connection.Connected, 10000);
        }
    }
}
