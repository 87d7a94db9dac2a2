using System.Globalization;
using System.Collections.Generic;
using Microsoft.IdentityServer.Web.Authentication.External;

namespace IxrivexAdfsMfaPlugin
{
    /// <summary>
    /// AD FS reads these properties to register and show the method. None of them keeps state
    /// between reads.
    /// </summary>
    class AuthenticationAdapterMetadata : IAuthenticationAdapterMetadata
    {
        /// <summary>
        /// Gets the friendly name for the authentication method
        /// </summary>
        public string AdminName
        {
            get
            {
                return "Ixrivex Authentication for ADFS"; // Optionally translate
            }
        }

        /// <summary>
        /// Gets the supported authentication methods
        /// </summary>
        public string[] AuthenticationMethods
        {
            get
            {
                // This must match the claim that TryEndAuthentication issues on success, the
                // multipleauthn method reference.
                return new string[] {
                    "http://schemas.microsoft.com/claims/multipleauthn",
                };
            }
        }

        /// <summary>
        /// Gets the LCIDs that are supported by this adapter
        /// </summary>
        public int[] AvailableLcids
        {
            get
            {
                // Only English and Latvian are declared. The keys in Descriptions and
                // FriendlyNames below use the same two LCIDs, so the three lists must be changed
                // together.
                return new int[] { new CultureInfo("en-us").LCID, new CultureInfo("lv").LCID }; // en-us, lv
            }
        }

        /// <summary>
        /// Gets the descriptions of the authentication method in all languages supported by the adapter
        /// </summary>
        public Dictionary<int, string> Descriptions
        {
            get
            {
                // A new dictionary is built on each read, so callers cannot change what later
                // reads return.
                return new Dictionary<int, string>()
                {
                    { new CultureInfo("en-us").LCID, "MFA adapter for Ixrivex" },
                    { new CultureInfo("lv").LCID, "Ixrivex daudzfaktoru autentifikācijas adapteris" },
                };
            }
        }

        /// <summary>
        /// Gets the friendly names of the authentication method in all languages supported by the adapter
        /// </summary>
        public Dictionary<int, string> FriendlyNames
        {
            get
            {
                return new Dictionary<int, string>() {
                    { new CultureInfo("en-us").LCID, "Ixrivex Authentication for ADFS v1.0" },
                    { new CultureInfo("lv").LCID, "Ixrivex Autentifikātors priekš ADFS v1.0" },
                };
            }
        }

        /// <summary>
        /// Gets the claim types that are required by this provider in order to execute.
        /// If none of the claim types is present in the incoming claim set, the
        /// provider will be skipped. For example, when used in conjunction with the Azure MFA adapter,
        /// this value should be set to the list of sign-in name claim types that the Azure adapter supports:
        /// "http://schemas.microsoft.com/ws/2012/01/signinname" (Azure AD) or
        /// "http://schemas.microsoft.com/ws/2012/01/augmentedsigninname" (Azure AD B2C).
        /// </summary>
        public string[] IdentityClaims
        {
            get
            {
                // Only the UPN claim is requested. BeginAuthentication sends its value as the user
                // name for the approval request, and an empty value is rejected there with form
                // code 1111.
                return new string[] {
                    "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn",
                };
            }
        }

        /// <summary>
        /// Gets a value indicating whether this adapter requires a user identity to execute
        /// </summary>
        public bool RequiresIdentity
        {
            get
            {
                // This has to stay true. The UPN claim above is the only input that identifies the
                // user to the approval service.
                return true; // since we match on UPNs
            }
        }

    }
}
