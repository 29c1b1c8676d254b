using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Tools;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The OUI Lookup page: offline vendor lookup on the embedded IEEE registry (<see cref="OuiDatabase"/>).
/// In MAC mode (<see cref="IsMacLookupMode"/>) <see cref="SearchText"/> is a MAC or a block prefix —
/// or pasted device output, every MAC of which is looked up; otherwise it is a part of a vendor's
/// name. The mode is the page's own switch (the <c>--oui</c> start-up option sets it before the text).
/// </summary>
public sealed partial class OuiLookupViewModel : ObservableObject
{
    /// <summary>Most rows a vendor search shows; the status line says when more matched.</summary>
    private const int MaxVendorRows = 500;

    private readonly ILogger<OuiLookupViewModel> _logger;
    private readonly OuiDatabase _database;

    public OuiLookupViewModel(ILogger<OuiLookupViewModel> logger, OuiDatabase database)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>True: <see cref="SearchText"/> is a MAC or prefix; false: a vendor name.</summary>
    [ObservableProperty] private bool _isMacLookupMode = true;

    [ObservableProperty] private string _statusText = "Enter a MAC address, an OUI prefix or a vendor name.";

    [ObservableProperty] private bool _isBusy;

    /// <summary>The rows of the last search.</summary>
    public ObservableCollection<OuiResultRow> Results { get; } = [];

    /// <summary>For a vendor search: the matching vendors with their block counts, most blocks first.</summary>
    public ObservableCollection<VendorSummary> VendorSummaries { get; } = [];

    /// <summary>Loads the embedded registry (once); the page calls it when first shown.</summary>
    public async Task InitializeAsync()
    {
        if (_database.IsLoaded) return;
        await _database.LoadAsync().ConfigureAwait(true);
        StatusText = _database.IsLoaded
            ? $"OUI database: {_database.EntryCount:N0} registry blocks loaded."
            : "The embedded OUI database could not be loaded.";
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        var text = SearchText?.Trim() ?? string.Empty;
        Results.Clear();
        VendorSummaries.Clear();
        if (text.Length == 0)
        {
            StatusText = IsMacLookupMode ? "Enter a MAC address or OUI prefix." : "Enter a vendor name.";
            return;
        }

        IsBusy = true;
        try
        {
            if (!_database.IsLoaded) await _database.LoadAsync().ConfigureAwait(true);
            if (!_database.IsLoaded)
            {
                StatusText = "The embedded OUI database could not be loaded.";
                return;
            }

            if (IsMacLookupMode) SearchByMac(text);
            else SearchByVendor(text);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OUI search for {Text} failed", text);
            StatusText = "Search failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Clear()
    {
        Results.Clear();
        VendorSummaries.Clear();
        SearchText = string.Empty;
        StatusText = "Enter a MAC address, an OUI prefix or a vendor name.";
    }

    private void SearchByMac(string text)
    {
        // A multi-line paste (a MAC or ARP table) is searched MAC by MAC.
        if (text.Contains('\n'))
        {
            var pairs = OuiDatabase.ExtractMacsFromText(text);
            if (pairs.Count == 0)
            {
                StatusText = "No MAC address found in the pasted text.";
                return;
            }

            var known = 0;
            foreach (var mac in pairs.Select(p => p.NormalizedMac).Distinct())
            {
                if (AddMacRow(mac)) known++;
            }
            StatusText = $"{pairs.Select(p => p.NormalizedMac).Distinct().Count()} MAC address(es) found, {known} with a registered vendor.";
            return;
        }

        var normalized = OuiDatabase.NormalizeMac(text);
        if (normalized is null || normalized.Length is < 6 or > 12)
        {
            StatusText = $"'{text}' is not a valid MAC address or OUI prefix — expected 6 to 12 hex digits, " +
                         "e.g. 00:1A:2B:3C:4D:5E, 001a.2b3c.4d5e or 00-1A-2B (choose Vendor name to search by name).";
            return;
        }

        StatusText = AddMacRow(normalized)
            ? $"{OuiDatabase.FormatPrefix(normalized)}: {Results[^1].Vendor}"
            : Results.Count > 0 && Results[^1].AddressType is { } type && type != "Globally Unique (OUI)"
                ? $"{OuiDatabase.FormatPrefix(normalized)} is {type.ToLowerInvariant()}: such addresses carry no registered vendor."
                : $"No vendor is registered for {OuiDatabase.FormatPrefix(normalized[..6])}.";
    }

    /// <summary>Adds the row for one normalized MAC/prefix; true when a vendor was found.</summary>
    private bool AddMacRow(string normalized)
    {
        var shown = normalized.Length == 12 ? OuiDatabase.FormatMac(normalized) : OuiDatabase.FormatPrefix(normalized);
        var addressType = normalized.Length >= 2 ? OuiDatabase.GetMacInfo(normalized).TypeDescription : null;
        var entry = _database.Lookup(normalized);
        if (entry is null)
        {
            Results.Add(new OuiResultRow(shown, OuiDatabase.FormatPrefix(normalized[..6]), "(not registered)", "", "", addressType));
            return false;
        }

        Results.Add(OuiResultRow.From(entry, shown, addressType));
        return true;
    }

    private void SearchByVendor(string text)
    {
        var matches = _database.SearchByVendor(text);
        if (matches.Count == 0)
        {
            StatusText = $"No vendor name contains '{text}'.";
            return;
        }

        foreach (var summary in _database.GetVendorSummaries(matches)) VendorSummaries.Add(summary);
        foreach (var entry in matches.Take(MaxVendorRows)) Results.Add(OuiResultRow.From(entry));
        StatusText = $"{matches.Count:N0} block(s) from {VendorSummaries.Count:N0} vendor(s) match '{text}'" +
                     (matches.Count > MaxVendorRows ? $"; the first {MaxVendorRows} are shown." : ".");
    }
}
