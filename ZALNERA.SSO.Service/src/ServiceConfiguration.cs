/*
 * Gives process-wide access to the SSO pipeline components through a lazily created singleton.
 * Every property creates a new object on each read, either directly or by asking SSOSettings to
 * instantiate the type registered under a key, so no manager state is shared between calls.
 */
using ZALNERA.SSO.Tokens;
using ZALNERA.SSO.Claims;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.Service
{
    public class ServiceConfiguration
    {
        private static readonly object lockobj = new object();
        private static ServiceConfiguration _instance = null;


        public ClaimsAuthenticationManager AuthenticationManager
        {
            // A new manager is returned on every access, so state set on one instance is not seen
            // through a later Instance.AuthenticationManager read.
            get { return new ClaimsAuthenticationManager(); }
        }

        public ClaimsAuthorizationManager AuthorizationManager
        {
            get { return new ClaimsAuthorizationManager(); }
        }

        public SecurityToken SecurityToken
        {
            // Resolved by the configuration key "SecurityToken"; the concrete type depends on
            // SSOSettings, not on this class.
            get { return SSOSettings.Instance.CreatInstance<SecurityToken>("SecurityToken"); }
        }

        public SecurityTokenHandler SecurityTokenHandler
        {
            get { return SSOSettings.Instance.CreatInstance<SecurityTokenHandler>("SecurityTokenHandler"); }
        }

        public LocalModelDBValidationHandler DBAssemblyDefinitionHandler
        {
            get { return SSOSettings.Instance.CreatLocalModelInstance<LocalModelDBValidationHandler>("DBAssemblyDefinition"); }
        }


        private ServiceConfiguration()
        { }

        public static ServiceConfiguration Instance
        {
            get
            {
                // The lock is taken on every read, not only on first creation, so concurrent first
                // calls still produce a single instance.
                lock (lockobj)
                {
                    if (_instance == null)
                    {
                        _instance = new ServiceConfiguration();
                    }
                }

                return _instance;
            }
        }
    }
}
