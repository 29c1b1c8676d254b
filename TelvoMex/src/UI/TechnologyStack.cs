using System.Reflection;

namespace TelvoMex.UI;

/// <summary>
/// The third-party libraries the program ships, each anchored by one type from its assembly, so
/// the About text and the version line report the assembly that is really loaded.
/// </summary>
public sealed class TechnologyStack
{
    public TechnologyStack(IEnumerable<Library> libraries) => Libraries = libraries.ToArray();

    /// <summary>The libraries in declaration order.</summary>
    public IReadOnlyList<Library> Libraries { get; }

    /// <summary>One library, named for display and identified by a public type of its assembly.</summary>
    public sealed record Library(string Name, Type AnchorType)
    {
        /// <summary>The loaded assembly's informational version without build metadata, else its assembly version.</summary>
        public string Version
        {
            get
            {
                var assembly = AnchorType.Assembly;
                var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                return !string.IsNullOrEmpty(informational)
                    ? informational.Split('+')[0]
                    : assembly.GetName().Version?.ToString() ?? "unknown";
            }
        }
    }
}
