namespace TelvoMex.Core.Tools;

/// <summary>One port row of an Nmap host: <c>tcp/22 open ssh</c>.</summary>
/// <param name="Protocol">tcp, udp or sctp, as Nmap printed it.</param>
/// <param name="Number">The port number.</param>
/// <param name="State">open, closed, filtered, open|filtered, …</param>
/// <param name="Service">The service name Nmap guessed or detected; null when it named none.</param>
public sealed record NmapPort(string Protocol, int Number, string State, string? Service)
{
    public bool IsOpen => State == "open";

    public override string ToString() => $"{Number}/{Protocol} {State}{(Service is null ? "" : " " + Service)}";
}
