/*
 * Builds an empty VirtualizingStackPanel and returns it as a plain object; the service provider
 * argument is not used.
 */
namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class XamlPanelLoader
    {
        private partial class PanelFactory
        {
            public static object BuildPanel(global::System.IServiceProvider serviceProvider)
            {
                var panel = new Avalonia.Controls.VirtualizingStackPanel();
                // The BeginInit/EndInit pair sets nothing in between, so the panel completes
                // initialization with defaults.
                panel.BeginInit();
                panel.EndInit();
                return panel;
            }
        }
    }
}
