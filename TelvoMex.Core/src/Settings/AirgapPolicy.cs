/*
 * Derives network permissions from the store's current airgap settings on each read, so values are
 * never cached, and re-raises the store's change events as its own.
 */
namespace TelvoMex.Core.Settings
{
    public sealed class AirgapPolicy : IAirgapPolicy
    {
        private readonly ISettingsStore _store;

        public AirgapPolicy(ISettingsStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _store.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public bool AllowExternalEnrichment => !_store.Current.Airgap.Enabled;

        public bool AllowInAppDns
        {
            get
            {
                var airgap = _store.Current.Airgap;
                // DNS stays allowed unless airgap mode and in-app DNS blocking are both on.
                return !airgap.Enabled || !airgap.BlockInAppDns;
            }
        }

        public event EventHandler? Changed;
    }
}
