namespace TelvoMex.Core.Probing
{
    // Every captured ICMP reply is held against the identifier and sequence number embedded in the outgoing
    // probe. One that names the expected pair answers the probe; one that names a pair this probe did not send
    // belongs to someone else and is refused. One whose embedded header cannot be read back at all is
    // Unverifiable: it cannot be called "mine" with confidence, but it cannot be positively identified as
    // someone else's either.
    internal enum IcmpReplyVerdict
    {
        BelongsToThisProbe = 0,
        BelongsToAnotherProbe = 1,
        Unverifiable = 2,

        // The executors name the "answers this probe" verdict by how they use it: an echo reply that
        // matches (Match), the first ICMP error quoting a transport probe (First), an error the SYN
        // owns (Owned). All three are BelongsToThisProbe.
        Match = BelongsToThisProbe,
        First = BelongsToThisProbe,
        Owned = BelongsToThisProbe
    }
}
