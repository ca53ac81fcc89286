using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Google
{
    /// <summary>
    /// Represents an access control rule
    /// </summary>
    public class AccessControlRule
    {
        private string id = string.Empty;
        /// <summary>
        /// A new rule grants reader access, the narrowest role set by default here.
        /// </summary>
        private AccessRole role = AccessRole.Reader;
        /// <summary>
        /// Scope is never null on a new rule, so Scope.Type and Scope.Value can be read directly.
        /// </summary>
        private AclScope scope = new();

        /// <summary>
        /// Gets or sets the identifier
        /// </summary>
        public string Id
        {
            get => id;
            set => id = value;
        }

        /// <summary>
        /// Gets or sets the access role
        /// </summary>
        public AccessRole Role
        {
            get => role;
            set => role = value;
        }

        /// <summary>
        /// Gets or sets the scope
        /// </summary>
        public AclScope Scope
        {
            get => scope;
            set => scope = value;
        }
    }
}
