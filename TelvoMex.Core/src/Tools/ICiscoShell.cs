/*
 * An interactive device shell: poll for data, read text, and write lines or raw bytes.
 */
using System;

namespace TelvoMex.Core.Tools
{
    internal interface ICiscoShell : IDisposable
    {
        bool DataAvailable { get; }

        string Read();

        void WriteLine(string command);

        void WriteRaw(ReadOnlySpan<byte> bytes);
    }
}
