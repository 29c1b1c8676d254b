using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace TelvoMex.UI.Views;

/// <summary>
/// Finds the view for a view model by name: <c>TelvoMex.UI.ViewModels.XxxViewModel</c> is shown
/// by the UserControl <c>TelvoMex.UI.Views.XxxView</c>, created with the view model as its
/// DataContext. Registered in App.axaml's data templates so every ContentControl that holds a
/// page view model (the mode pages, the trace tabs, dialogs) shows its view.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    private static readonly ConcurrentDictionary<Type, Type?> ViewTypes = new();

    public bool Match(object? data) =>
        data is not null && data.GetType().Assembly == typeof(ViewLocator).Assembly
        && data.GetType().Name.EndsWith("ViewModel", StringComparison.Ordinal);

    public Control? Build(object? param)
    {
        if (param is null) return null;
        var viewType = ViewTypes.GetOrAdd(param.GetType(), FindViewType);
        if (viewType is null)
            return new TextBlock { Text = "No view for " + param.GetType().Name, Margin = new Avalonia.Thickness(12) };

        var view = (Control)Activator.CreateInstance(viewType)!;
        view.DataContext = param;
        return view;
    }

    private static Type? FindViewType(Type viewModelType)
    {
        var name = viewModelType.Name;
        var viewName = "TelvoMex.UI.Views." + name[..^"ViewModel".Length] + "View";
        var type = viewModelType.Assembly.GetType(viewName) ?? typeof(ViewLocator).Assembly.GetType(viewName);
        return type is not null && typeof(Control).IsAssignableFrom(type) ? type : null;
    }
}
