/*
 * What framed a device session's text: a prompt, a help listing, or a banner.
 */
namespace TelvoMex.Core.Routing
{
    public enum SessionFramingKind
    {
        Prompt = 0,
        HelpListing = 1,
        SessionBanner = 2
    }
}
