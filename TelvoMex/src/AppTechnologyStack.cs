using TelvoMex.UI;

namespace TelvoMex.App;

/// <summary>
/// Declares the third-party libraries TelvoMex ships, each identified by
/// a type from its assembly, for the app's technology list.
/// </summary>
internal static class AppTechnologyStack
{
    /// <summary>
    /// Each library is named by one public type from its assembly, so the list points at the loaded
    /// assembly itself; renaming or removing that type breaks the build here.
    /// </summary>
    public static TechnologyStack Instance { get; } = new(new[]
    {
        new TechnologyStack.Library("Avalonia", typeof(Avalonia.Application)),
        new TechnologyStack.Library("FluentAvalonia", typeof(FluentAvalonia.Styling.FluentAvaloniaTheme)),
        new TechnologyStack.Library("CommunityToolkit.Mvvm", typeof(CommunityToolkit.Mvvm.ComponentModel.ObservableObject)),
        new TechnologyStack.Library("SkiaSharp", typeof(SkiaSharp.SKCanvas)),
        new TechnologyStack.Library("SharpSnmpLib", typeof(Lextm.SharpSnmpLib.OctetString)),
        new TechnologyStack.Library("SharpPcap", typeof(SharpPcap.ICaptureDevice)),
        new TechnologyStack.Library("PacketDotNet", typeof(PacketDotNet.Packet)),
        new TechnologyStack.Library("SSH.NET", typeof(Renci.SshNet.SshClient)),
    });
}
