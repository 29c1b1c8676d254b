namespace TelvoMex.Core.Probing
{
    // The outcome of screening a target string before it is used.
    public enum ProbeTargetScreen
    {
        Allowed = 0,
        NotAnAddress = 1,
        Refused = 2
    }
}
