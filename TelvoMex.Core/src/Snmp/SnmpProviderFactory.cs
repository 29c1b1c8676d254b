using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Security;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Snmp;

/// <summary>
/// The single construction boundary for SharpSnmpLib USM authentication and privacy providers.
/// Selections without a matching provider throw rather than substituting another algorithm.
/// </summary>
public static class SnmpProviderFactory
{
    /// <summary>Creates the SharpSnmpLib authentication provider for the selected protocol:
    /// MD5, SHA-1, SHA-256, SHA-384 or SHA-512; any other selection is rejected.</summary>
    /// <param name="protocol">The authentication protocol selection.</param>
    /// <param name="password">The authentication password.</param>
    /// <param name="logger">Optional logger.</param>
    /// <returns>A SharpSnmpLib authentication provider.</returns>
    /// <exception cref="ArgumentOutOfRangeException">No provider exists for the selection.</exception>
    public static IAuthenticationProvider CreateAuthenticationProvider(
        SnmpAuthProtocol protocol,
        OctetString password,
        ILogger? logger = null)
    {
        // Each selection maps to exactly one provider. The default arm throws for any unlisted
        // value, including an integer cast to the enum, so no other algorithm is used in its
        // place.
        IAuthenticationProvider provider = protocol switch
        {
            SnmpAuthProtocol.MD5 => new MD5AuthenticationProvider(password),
            SnmpAuthProtocol.SHA1 => new SHA1AuthenticationProvider(password),
            SnmpAuthProtocol.SHA256 => new SHA256AuthenticationProvider(password),
            SnmpAuthProtocol.SHA384 => new SHA384AuthenticationProvider(password),
            SnmpAuthProtocol.SHA512 => new SHA512AuthenticationProvider(password),
            _ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol,
                "No SNMPv3 authentication provider exists for this selection. SnmpProviderFactory " +
                "never substitutes one protocol's provider for another's — a noAuthNoPriv session " +
                "has no authentication provider, and SnmpEngine builds a DefaultPrivacyProvider for it instead."),
        };
        // The result is never null. Every path either returns a newly built provider or throws.
        return provider;
    }

    /// <summary>Creates the SharpSnmpLib privacy provider for the selected protocol:
    /// DES / AES128 / AES192 / AES256, given the authentication provider the privacy key derives from.</summary>
    /// <param name="protocol">The privacy protocol selection.</param>
    /// <param name="password">The privacy password.</param>
    /// <param name="auth">The authentication provider the privacy key derives from.</param>
    /// <param name="logger">Optional logger.</param>
    /// <returns>A SharpSnmpLib privacy provider.</returns>
    public static IPrivacyProvider CreatePrivacyProvider(
        SnmpPrivProtocol protocol,
        OctetString password,
        IAuthenticationProvider auth,
        ILogger? logger = null)
    {
        // The privacy key derives from the authentication provider, so that provider must be built
        // first and passed in. Any selection without a listed provider throws, so a no-privacy
        // selection never gets a placeholder provider from here.
        IPrivacyProvider provider = protocol switch
        {
            SnmpPrivProtocol.DES => new DESPrivacyProvider(password, auth),
            SnmpPrivProtocol.AES128 => new AESPrivacyProvider(password, auth),
            SnmpPrivProtocol.AES192 => new AES192PrivacyProvider(password, auth),
            SnmpPrivProtocol.AES256 => new AES256PrivacyProvider(password, auth),
            _ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol,
                "No SNMPv3 privacy provider exists for this selection. SnmpProviderFactory " +
                "never substitutes one protocol's provider for another's — an authNoPriv session " +
                "has no privacy provider, and SnmpEngine builds a DefaultPrivacyProvider for it instead."),
        };
        return provider;
    }
}
