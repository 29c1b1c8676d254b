namespace CompiledAvaloniaXaml
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Media;
    using global::Avalonia.Platform;
    using global::Avalonia.Markup.Xaml.XamlIl.Runtime;
    public partial class XamlPanelLoader
    {
        private partial class StackPanelFactory
        {
            public static object BuildStackPanel(System.IServiceProvider prov)
            {
                var context = CreateContext(prov);
                context.IntermediateRoot = new global::Avalonia.Controls.VirtualizingStackPanel();
                var __d = (global::System.ComponentModel.ISupportInitialize)context.IntermediateRoot;
                __d.BeginInit();
                __d.EndInit();
                return context.IntermediateRoot;
            }
        }
    }
}
