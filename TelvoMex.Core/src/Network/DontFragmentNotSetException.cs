/*
 * An exception for an invalid operation that carries only a caller-supplied message.
 */
namespace TelvoMex.Core.Network;

public sealed class DontFragmentNotSetException : InvalidOperationException
{
    public DontFragmentNotSetException(string message)
        : base(message)
    {
    }
}
