using System.Text;

namespace TelvoMex.App;

/// <summary>
/// Writes everything to two writers at once: the console the self-test was started on and the
/// <c>.log</c> file beside its JSON artifact. Disposing releases only the log writer; the console
/// writer stays owned by the process.
/// </summary>
internal sealed class TeeTextWriter : TextWriter
{
    private readonly TextWriter _console;
    private readonly TextWriter _log;
    private readonly object _gate = new();

    public TeeTextWriter(TextWriter console, TextWriter log)
    {
        _console = console ?? throw new ArgumentNullException(nameof(console));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public override Encoding Encoding => _console.Encoding;

    public override void Write(char value)
    {
        lock (_gate)
        {
            _console.Write(value);
            _log.Write(value);
        }
    }

    public override void Write(string? value)
    {
        lock (_gate)
        {
            _console.Write(value);
            _log.Write(value);
        }
    }

    public override void Write(char[] buffer, int index, int count)
    {
        lock (_gate)
        {
            _console.Write(buffer, index, count);
            _log.Write(buffer, index, count);
        }
    }

    public override void WriteLine(string? value)
    {
        lock (_gate)
        {
            _console.WriteLine(value);
            _log.WriteLine(value);
        }
    }

    public override void Flush()
    {
        lock (_gate)
        {
            _console.Flush();
            _log.Flush();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_gate)
            {
                _console.Flush();
                _log.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
