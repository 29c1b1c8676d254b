using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Views;

/// <summary>
/// The Monitor-mode Dashboard page; its DataContext is a <see cref="DashboardViewModel"/>. The
/// view supplies the file dialogs the view model's CSV import and export ask for.
/// </summary>
public partial class DashboardView : UserControl
{
    private static readonly FilePickerFileType CsvFiles = new("CSV target list") { Patterns = ["*.csv"] };

    public DashboardView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is DashboardViewModel vm)
        {
            vm.RequestImportFilePath = PickImportFileAsync;
            vm.RequestExportFilePath = PickExportFileAsync;
        }
    }

    private async Task<string?> PickImportFileAsync()
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import target list",
            AllowMultiple = false,
            FileTypeFilter = [CsvFiles],
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<string?> PickExportFileAsync()
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export target list",
            SuggestedFileName = "targets.csv",
            DefaultExtension = "csv",
            FileTypeChoices = [CsvFiles],
        });
        return file?.TryGetLocalPath();
    }
}
