namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Kind of object a collateral-sheet WCV / unsecured value belongs to; parsed from the TYPE
    /// column of the stored values by name.
    /// </summary>
    public enum WcvObjectType
    {
        LIMIT,
        SUBLIMIT,
        PARTNER
    }

    /// <summary>
    /// Kind of object that changed between two collateral-sheet versions.
    /// </summary>
    public enum ChangedObjectType
    {
        LIMIT,
        SUBLIMIT,
        COLLATERAL,
        RELATION
    }
}
