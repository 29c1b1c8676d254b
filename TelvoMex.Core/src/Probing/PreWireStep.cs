namespace TelvoMex.Core.Probing
{
    // One step a send or connect attempt runs before the packet or segment actually leaves; FailedSocketCall.Step
    // names the most recent one to have been reached.
    internal enum PreWireStep
    {
        Bind = 0,
        Ttl = 1,
        Dscp = 2,
        Send = 3,
        Connect = 4
    }
}
