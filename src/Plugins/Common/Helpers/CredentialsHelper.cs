using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Plugins.Common.Helpers
{
    public static class CredentialsHelper
    {
        /// <summary>
        /// Credentials for the front's operations: those of the user with the given pin, or of the
        /// cashier at the front when no pin is given.
        /// </summary>
        public static ICredentials GetCredentials(IOperationService operations, string pin = null)
        {
            return string.IsNullOrEmpty(pin) ? operations.GetDefaultCredentials() : operations.AuthenticateByPin(pin);
        }
    }
}
