using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Google
{
    /// <summary>
    /// Represents an ACL scope
    /// </summary>
    public class AclScope
    {
        /// <summary>
        /// Defaults to a single-user scope with an empty value, which has to be filled in before
        /// use.
        /// </summary>
        private AclScopeType type = AclScopeType.User;
        /// <summary>
        /// Holds an email address for user or group scopes and a domain name for domain scopes.
        /// </summary>
        private string value = string.Empty;

        /// <summary>
        /// Gets or sets the scope type
        /// </summary>
        public AclScopeType Type
        {
            get => type;
            set => type = value;
        }

        /// <summary>
        /// Gets or sets the scope value (email address for user/group, domain for domain)
        /// </summary>
        public string Value
        {
            get => value;
            set => this.value = value;
        }
    }
}
