/*
 * Builds a control theme for Button that inherits from a resource found by key and adds a fixed
 * margin, then returns the new theme. The context treats the theme as the current parent while
 * that lookup runs, so the push and the pop must bracket the work.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CompiledAvaloniaXaml;

public partial class XamlPanelLoader
{
    private partial class PanelFactory
    {
        public static object BuildButtonTheme(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(serviceProvider);
            global::Avalonia.Styling.ControlTheme themeInstance = new global::Avalonia.Styling.ControlTheme();
            global::Avalonia.Styling.ControlTheme theme = themeInstance;
            {
                // Makes the theme the parent seen by the resource lookup below; PopParent must
                // follow once the setters are added.
                context.PushParent((object)theme);
                theme.TargetType = typeof(global::Avalonia.Controls.Button);
                {
                    global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension basedOnExtension =
                        new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)("NavigationBackButtonNormalStyle"));
                    // The target property is set only around ProvideValue and cleared afterwards,
                    // so later lookups through this context don't see it.
                    context.ProvideTargetProperty = (global::Avalonia.AvaloniaProperty)XamlIlHelpers.aaf();
                    object basedOn = basedOnExtension.ProvideValue((global::System.IServiceProvider)context);
                    context.ProvideTargetProperty = null;
                    // This cast throws if the resource found is not a ControlTheme.
                    theme.BasedOn = ((global::Avalonia.Styling.ControlTheme)(basedOn));
                }
                global::Avalonia.Styling.Setter marginSetter = new global::Avalonia.Styling.Setter();
                marginSetter.Property = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.MarginProperty);
                // Margin order is left, top, right, bottom: 4 left, 2 top, 0 right, 2 bottom.
                marginSetter.Value = ((object)new global::Avalonia.Thickness(4d, 2d, 0d, 2d));
                ((global::Avalonia.Styling.StyleBase)(theme)).Add((global::Avalonia.Styling.SetterBase)marginSetter);
                context.PopParent();
            }
            return themeInstance;
        }
    }
}
