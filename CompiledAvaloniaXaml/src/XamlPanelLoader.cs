/*
 * Static factory that takes a service provider, builds a context from it, and returns a new icon
 * source.
 */
namespace CompiledAvaloniaXaml {
    public partial class XamlPanelLoader {
        private partial class PanelFactory {
            public static object BuildSymbolIconSource(global::System.IServiceProvider serviceProvider) {
                var ctx = CreateContext(serviceProvider);
                // Each call returns a fresh instance, typed only as object, so callers must cast
                // it.
                return new global::FluentAvalonia.UI.Controls.SymbolIconSource{Symbol = global::FluentAvalonia.UI.Controls.Symbol.Checkmark};
            }
        }
    }
}
