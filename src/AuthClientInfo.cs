/*
 * Holds a client ID, a tenant ID and an optional login, all set once in the constructor and
 * exposed through virtual read-only properties; the ID fields are protected, so subclasses can
 * read or replace them.
 */
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
    public class AuthClientInfo : IAuthenticationContextIds
    {
        protected string clientId;
        protected string tenantId;
        private string login;

        public virtual string ClientId => clientId;

        public virtual string TenantId => tenantId;

        public virtual string Login => login;

        public AuthClientInfo(string clientId, string tenantId, string login = null) {
            this.clientId = clientId;
            this.tenantId = tenantId;
            this.login = login; 
        }

    }
}
