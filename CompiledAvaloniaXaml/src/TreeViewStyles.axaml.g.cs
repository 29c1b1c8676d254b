namespace CompiledAvaloniaXaml {
    
    
    public partial class XamlPanelLoader {
        
        private partial class ThemeBuilder {
            public static object BuildExpanderTheme(global::System.IServiceProvider prov) {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx = CreateContext(prov);
                global::Avalonia.Styling.ControlTheme simple_39 = new global::Avalonia.Styling.ControlTheme();
                global::Avalonia.Styling.ControlTheme ctrl_2 = simple_39;
                ctx.PushParent(ctrl_2);
                ctrl_2.TargetType = typeof(global::Avalonia.Controls.Primitives.ToggleButton);
                global::Avalonia.Styling.ControlTheme xcapture_117 = ctrl_2;
                global::Avalonia.Styling.ControlTheme instance_22 = ctrl_2;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension inst_30 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)"ExpanderToggleButtonTheme"));
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> customContext_129 = ctx;
                ctx.ProvideTargetProperty = XamlIlHelpers.Convert_ValueIs_default_3();
                object temp_24 = inst_30.ProvideValue(((global::System.IServiceProvider)(customContext_129)));
                ctx.ProvideTargetProperty = null;
                instance_22.BasedOn = (global::Avalonia.Styling.ControlTheme)temp_24;
                global::Avalonia.Styling.Style simple_40 = new global::Avalonia.Styling.Style();
                global::Avalonia.Styling.Style sty_11 = simple_40;
                ctx.PushParent(sty_11);
                sty_11.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(default(global::Avalonia.Styling.Selector))), typeof(global::Avalonia.Controls.TextBlock)), "ExpandCollapseChevron");
                global::Avalonia.Styling.Style xcapture_122 = sty_11;
                global::Avalonia.Styling.Setter simple_41 = new global::Avalonia.Styling.Setter();
                global::Avalonia.Styling.Setter s_11 = simple_41;
                ctx.PushParent(s_11);
                s_11.Property = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Styling.Setter instance_23 = s_11;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension inst_31 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)"ExpanderChevronRightGlyph"));
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> customContext_134 = ctx;
                ctx.ProvideTargetProperty = XamlIlHelpers.Convert_ValueIs_default_4();
                object temp_25 = inst_31.ProvideValue(((global::System.IServiceProvider)(customContext_134)));
                ctx.ProvideTargetProperty = null;
                instance_23.Value = temp_25;
                ctx.PopParent();
                xcapture_122.Add(s_11);
                ctx.PopParent();
                xcapture_117.Add(sty_11);
                ctx.PopParent();
                return ctrl_2;
            }
        }
    }
}
