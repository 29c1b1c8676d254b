// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// what to ask the release server about.
namespace NordeRix.Argus;

/// <summary>
/// The product, its running version, the platform it runs on, and the release server to ask.
/// </summary>
/// <param name="Product">Product name the server files releases under.</param>
/// <param name="Version">The running version (SemVer).</param>
/// <param name="Platform">Runtime identifier, e.g. <c>linux-x64</c> (see <see cref="PlatformRid.Detect"/>).</param>
/// <param name="BaseUrl">Release server root, e.g. <c>http://127.0.0.1:5080</c>.</param>
public record UpdateCheckConfig(string Product, string Version, string Platform, string BaseUrl)
{
    /// <summary>The release server address with no trailing slash.</summary>
    internal string Root => BaseUrl.TrimEnd('/');
}
