namespace TelvoMex.Core.Tools;

/// <summary>
/// <para>Whether a specific registered external tool can be invoked, and, if so,
/// the reason it can't when it can't. <see cref="Unknown"/> is a probe that failed,
/// which is not the same statement as a tool being absent.</para>
/// <para>A closed family of three forms: available, known-absent, could-not-ask.
/// <see cref="Present"/> carries the path worth invoking; <see cref="Unknown"/>
/// carries the reason the judgement is withheld; each unavailable form derives its
/// <see cref="MissingToolReport"/> from its own fields.</para>
/// </summary>
public abstract record ToolAvailability
{
    /// <summary>
    /// Only derived records in this assembly can call this constructor, which keeps the set of
    /// forms closed.
    /// </summary>
    private protected ToolAvailability(ExternalTool tool)
    {
        // Enum.IsDefined rejects integers cast into ExternalTool that match no member.
        if (!Enum.IsDefined(tool))
            throw new ArgumentOutOfRangeException(nameof(tool), tool, "not an external tool");

        Tool = tool;
    }

    public ExternalTool Tool { get; }

    /// <summary>Invocable, at <see cref="ExecutablePath"/>, as version <see cref="Version"/>. The only form
    /// that has a path to offer.</summary>
    public sealed record Present : ToolAvailability
    {
        public Present(ExternalTool tool, string executablePath, string version) : base(tool)
        {
            // The path must be invocable, so a blank one is refused. Version is not checked.
            ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
            ExecutablePath = executablePath;
            Version = version;
        }

        public string ExecutablePath { get; }

        public string Version { get; }
    }

    /// <summary>Not invocable: either known to be absent (<see cref="Absent"/>) or
    /// not determinable (<see cref="Unknown"/>), on the given <see cref="Platform"/>.</summary>
    public abstract record Unavailable : ToolAvailability
    {
        /// <summary>
        /// The guidance to hand the operator. The caller supplies what the tool is needed for.
        /// </summary>
        public abstract MissingToolReport Report(string neededFor);

        private protected Unavailable(ExternalTool tool, ToolPlatform platform) : base(tool)
        {
            // The guidance covers only defined platforms, so cast values are rejected before any
            // report is built.
            if (!Enum.IsDefined(platform))
                throw new ArgumentOutOfRangeException(nameof(platform), platform, "not a platform the guidance covers");

            Platform = platform;
        }

        public ToolPlatform Platform { get; }
    }

    /// <summary>Decided: the tool is not installed where the resolver looks.</summary>
    public sealed record Absent : Unavailable
    {
        public Absent(ExternalTool tool, ToolPlatform platform) : base(tool, platform)
        {
        }

        public override MissingToolReport Report(string neededFor) =>
            ExternalToolGuidance.Describe(Tool, Platform, neededFor);
    }

    /// <summary>No judgement made: the probe could not be completed. Saying "not installed"
    /// here is a misdiagnosis, which is why this is not <see cref="Absent"/>.</summary>
    public sealed record Unknown : Unavailable
    {
        public Unknown(ExternalTool tool, ToolPlatform platform, string reason) : base(tool, platform)
        {
            // An Unknown must always be able to say why no judgement was made, so the reason
            // cannot be blank.
            ArgumentException.ThrowIfNullOrWhiteSpace(reason);
            Reason = reason;
        }

        public string Reason { get; }

        /// <summary>
        /// The probe's reason is passed on so the guidance does not claim the tool is not
        /// installed.
        /// </summary>
        public override MissingToolReport Report(string neededFor) =>
            ExternalToolGuidance.DescribeUndetermined(Tool, Platform, Reason, neededFor);
    }
}
