namespace TelvoMex.Core.Tools;

/// <summary>
/// One row of the interface-name taxonomy: a family of interface spellings that denote the same
/// interface, the <see cref="InterfaceKind"/> that family maps to, and the canonical name it is
/// normalised to.
///
/// <para>
/// <b>This is the row; <see cref="InterfaceNameCatalog"/> is the data.</b> The two are kept apart
/// deliberately, so that platform coverage is a matter of adding rows to the catalog rather than
/// writing matching code per platform.
/// </para>
/// </summary>
public sealed record InterfaceNameFamily {
    /// <summary>The platform family that uses these forms, for a person reading code or output.</summary>
    public required string Platform { get; init; }

    /// <summary>
    /// The kind that every spelling in Forms maps to. Many families share one kind: Gi, Te, Eth and
    /// ge- are all Physical. So the kind alone does not identify a family, and TryCanonicalise
    /// returns the family itself rather than just the kind.
    /// </summary>
    public required InterfaceKind Kind { get; init; }

    /// <summary>
    /// Every spelling this family uses. <c>Canonical</c> is the first entry of this list, so the
    /// preferred compact form is listed first, because
    /// <see cref="InterfaceNameCatalog.TryCanonicalise"/> renders <c>Canonical + number</c>.
    /// </summary>
    public required IReadOnlyList<string> Forms { get; init; }

    /// <summary>
    /// Real names observed for this family. A family matched by shape rather than by a form
    /// (bare slot/port names) has empty <see cref="Forms"/> but still lists its samples here.
    /// </summary>
    public required IReadOnlyList<string> Samples { get; init; }

    /// <summary>
    /// <c>true</c> for a family whose instances are names carrying a number (<c>Gi1/0/1</c>,
    /// <c>Eth49/1</c>, <c>Bundle-Ether10</c>) and are therefore built as
    /// <c>&lt;Form&gt;&lt;Number&gt;</c> in <see cref="InterfaceNameCatalog.BuildPattern"/>;
    /// <c>false</c> for a fixed name the platform uses unparameterised (<c>vPC Peer-Link</c>,
    /// <c>CPU</c>) — a number after one of those is something else and must not be captured as
    /// part of the interface.
    /// </summary>
    public bool TakesNumber { get; init; } = true;

    /// <summary>The spelling a token of this family normalises to: the first of <see cref="Forms"/>.</summary>
    public string Canonical => Forms.Count > 0 ? Forms[0] : (string?)null;
}
