namespace TelvoMex.App.CommandLine
{
    /// <summary>
    /// How many tokens a <see cref="CliFlag"/> takes after itself (CLI-SPEC.md §3).
    /// </summary>
    internal enum CliArity
    {
        /// <summary>A bare switch; it consumes nothing.</summary>
        None,
        /// <summary>Exactly one value, which must not look like another option.</summary>
        RequiredValue,
        /// <summary>One value when the next token looks like a value; otherwise none.</summary>
        OptionalValue,
        /// <summary>The legacy form: whatever token follows is taken as the value.</summary>
        LegacyValue,
        /// <summary>The flag itself takes nothing; the bare tokens after it join its target list.</summary>
        TargetList,
    }
}
