/*
 * Air-gap switches for outside enrichment lookups and in-app DNS, with a change event.
 */
using System;

namespace TelvoMex.Core.Settings
{
    public interface IAirgapPolicy
    {
        bool AllowExternalEnrichment { get; }

        bool AllowInAppDns { get; }

        event EventHandler? Changed;
    }
}
