/*
 * Obtains credentials by authenticating with a constant PIN through the plugin context's
 * operations, on each call.
 */
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.KaspiQrPlugin.Helpers
{
    public static class CredentialsHelper
    {
        private const string Pin = "YOUR_PIN";
    
        public static ICredentials GetCredentials()
        {
            return PluginContext.Operations.AuthenticateByPin(Pin);
        }
    }
}
