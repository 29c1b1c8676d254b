/*
 * Holds the current settings, saves replacements, names the active file, and signals changes.
 */
using System;

namespace TelvoMex.Core.Settings
{
    public interface ISettingsStore
    {
        TelvoMexSettings Current { get; }

        void Save(TelvoMexSettings settings);

        string ActiveFilePath { get; }

        event EventHandler<TelvoMexSettings>? Changed;
    }
}
