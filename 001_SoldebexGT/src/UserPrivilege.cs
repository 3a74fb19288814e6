namespace Soldebex.GT
{
    /// <summary>
    /// Privilege levels of a user, from the lowest to the highest
    /// </summary>
    public enum UserPrivilege
    {
        /// <summary>
        /// Values rise with privilege, so numeric comparisons between levels depend on this order;
        /// keep new levels in rank order.
        /// </summary>
        REPLIER = 0,
        VALIDATOR = 1,
        MANAGER = 2,
        DEVELOPER = 3,
        ADMIN = 4
    }
}
