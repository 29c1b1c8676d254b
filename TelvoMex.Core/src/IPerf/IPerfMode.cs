namespace TelvoMex.Core.IPerf;

/// <summary>
/// Which end of an iPerf test this program plays: the client that connects and
/// drives the test, or the server that waits for one.
/// </summary>
public enum IPerfMode
{
    /// <summary>Connect to a server and run a test (<see cref="IPerfClient"/>).</summary>
    Client = 0,

    /// <summary>Listen for clients and serve their tests (<see cref="IPerfServer"/>).</summary>
    Server = 1,
}
