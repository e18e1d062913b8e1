using System.Net;
using System.Threading;
using Microsoft.SharePoint.Client;
using SPImportHelper.Settings;

namespace SPImportHelper
{
    /// <summary>
    /// Extensions of the client context, in the root namespace so that every part of the import
    /// sees them.
    /// </summary>
    public static class ClientContextExtensions
    {
        const int DefaultRetries = 3;
        const int DefaultRetryWaitMilliseconds = 1000;

        /// <summary>
        /// Sets the context's credentials for the authentication type of the settings.
        /// </summary>
        public static void AuthenticationSettings(this ClientContext clientContext, AuthenticationSettings settings)
        {
            switch (settings.AuthenticationType)
            {
                case AuthenticationType.Current:
                    clientContext.Credentials = CredentialCache.DefaultNetworkCredentials;
                    break;
                case AuthenticationType.Specified:
                    clientContext.Credentials = new NetworkCredential(settings.username, settings.password, settings.domain);
                    break;
                case AuthenticationType.Forms:
                    clientContext.AuthenticationMode = ClientAuthenticationMode.FormsAuthentication;
                    clientContext.FormsAuthenticationLoginInfo = new FormsAuthenticationLoginInfo(settings.username, settings.password);
                    break;
                case AuthenticationType.Office365:
                    clientContext.Credentials = new SharePointOnlineCredentials(settings.username, settings.securepassword);
                    break;
            }
        }

        /// <summary>
        /// Runs the query and, while the server cannot be reached, tries again after a short wait;
        /// the last failure is thrown. A ServerException is thrown at once.
        /// </summary>
        public static void ExecuteQueryDefaultRetry(this ClientContext clientContext)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    clientContext.ExecuteQuery();
                    return;
                }
                catch (WebException) when (attempt < DefaultRetries)
                {
                    Thread.Sleep(DefaultRetryWaitMilliseconds);
                }
            }
        }
    }
}
