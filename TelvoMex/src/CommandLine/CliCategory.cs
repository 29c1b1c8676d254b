namespace TelvoMex.App.CommandLine
{
    /// <summary>
    /// The §3 groupings of <see cref="CliFlagTable"/>, in the order --help prints them.
    /// </summary>
    internal enum CliCategory
    {
        /// <summary>Flags that open a mode, with or without a target.</summary>
        ModeLaunchers,
        /// <summary>Flags that change how the launched mode probes.</summary>
        ProbeModifiers,
        /// <summary>Bulk target lists and saved sessions.</summary>
        BulkSession,
        /// <summary>Application-wide switches.</summary>
        Application,
        /// <summary>Console-only launch modes that never open a window.</summary>
        LaunchModes,
        /// <summary>Help, version and about.</summary>
        Information,
        /// <summary>Diagnostic logging.</summary>
        DiagnosticLogging,
        /// <summary>Recognised but never honoured; hidden from --help.</summary>
        Reserved,
    }
}
