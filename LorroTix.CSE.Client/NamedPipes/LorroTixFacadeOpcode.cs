namespace LorroTix.CSE.Client.NamedPipes
{
    /// <summary>
    /// Operation codes for communication between
    /// client and service via named pipes
    /// </summary>
    public enum LorroTixFacadeOpcode
    {
        /// <summary>
        /// Synchronizes all product policies
        /// </summary>
        FullSync = 1,

        /// <summary>
        /// Synchronize products
        /// </summary>
        UpdateProducts = 2,
    }
}
