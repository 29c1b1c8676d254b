using Renci.SshNet;
using Renci.SshNet.Common;
using System.Net.Sockets;

namespace TelvoMex.Core.Tools;

/// <summary>
/// Keeps two failures apart for callers: no SSH server at the address, and a server that answered
/// and then refused or failed.
/// </summary>
internal sealed class SshNetCiscoSessionFactory : ICiscoSessionFactory
{
    public async Task<ICiscoSession> ConnectAsync(
        string host,
        int port,
        string username,
        string password,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var client = new SshClient(host, port, username, password);
        try
        {
            client.ConnectionInfo.Timeout = timeout;
            // Connect is blocking, so it runs on a pool thread. The token only stops the task from
            // starting; once Connect runs, only the timeout set above bounds it.
            await Task.Run(() => client.Connect(), ct).ConfigureAwait(false);
        }
        catch (Exception failure)
            when (ReachedNoSshServer(failure, client.ConnectionInfo.ServerVersion))
        {
            // The filter runs before the clauses below, so a failure before the server banner
            // arrives is reported as no server. A SocketException after the banner falls through
            // to the next clause instead.
            client.Dispose();
            throw new CiscoSshServerNotReachedException(failure.Message, failure);
        }
        catch (SocketException reason)
        {
            client.Dispose();
            // A socket failure after the server has spoken is rewrapped, so callers see one
            // SSH-level type for it.
            throw new SshConnectionException(reason.Message, reason);
        }
        catch
        {
            // Any other failure, such as rejected credentials, keeps its own type. The client is
            // released first because no session will own it.
            client.Dispose();
            throw;
        }

        // The session now owns the client, and disposing the session disposes it.
        return new SshNetCiscoSession(client);
    }

    /// Whether the failure means there was no SSH server at the address at
    /// all, as opposed to one that was there and said no. The giveaway is
    /// that the version exchange never finished: Renci.SshNet records the
    /// server's banner in ConnectionInfo.ServerVersion only once the server
    /// has spoken. A failure before that point can only have come from the
    /// connection itself or a timeout, not from any failing credential.
    internal static bool ReachedNoSshServer(Exception failure, string? serverVersion)
    {
        if (serverVersion is not null)
            return false;

        return failure is SocketException or SshConnectionException
            or SshOperationTimeoutException;
    }
}

internal sealed class SshNetCiscoSession : ICiscoSession
{
    private readonly SshClient _client;

    public SshNetCiscoSession(SshClient client) => _client = client;

    public bool IsConnected
    {
        get
        {
            // Reading the state of a disposed or broken client can throw. Both cases count as not
            // connected.
            try { return _client.IsConnected; }
            catch (ObjectDisposedException) { return false; }
            catch (SshException) { return false; }
        }
    }

    public ICiscoShell CreateShell(string terminalName)
    {
        // The terminal is 200 columns by 50 rows, 800 by 600 pixels, with a 4096-byte buffer.
        var stream = _client.CreateShellStream(terminalName, 200, 50, 800, 600, 4096);
        return new SshNetCiscoShell(stream);
    }

    public void Disconnect()
    {
        // Every failure is swallowed so that Dispose always goes on to release the client.
        try
        {
            if (_client.IsConnected)
                _client.Disconnect();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        Disconnect();
        try
        {
            _client.Dispose();
        }
        catch
        {
        }
    }
}

internal sealed class SshNetCiscoShell : ICiscoShell
{
    private readonly ShellStream _stream;

    public SshNetCiscoShell(ShellStream stream) => _stream = stream;

    public bool DataAvailable => _stream.DataAvailable;

    public string Read() => _stream.Read();

    public void WriteLine(string command) => _stream.WriteLine(command);

    public void WriteRaw(ReadOnlySpan<byte> bytes)
    {
        _stream.Write(bytes);
        // Flushed at once so the bytes reach the device now rather than waiting in the stream's
        // buffer.
        _stream.Flush();
    }

    public void Dispose()
    {
        try
        {
            _stream.Dispose();
        }
        catch
        {
        }
    }
}
