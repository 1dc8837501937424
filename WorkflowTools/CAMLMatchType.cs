namespace WorkflowTools
{
    /// <summary>
    /// enums to handle the different CAML match types for queries
    /// </summary>
    public enum CAMLMatchType
    {
        /// <summary>
        /// Starts at 1, so an unset value of 0 matches no member.
        /// </summary>
        BeginsWith = 1,
        Contains,
        DateRangesOverlap,
        Eq,
        Geq,
        Gt,
        IsNotNull,
        IsNull,
        Leq,
        Lt,
        Neq
    }
}
