namespace LorroTix.DTO.Synchronization
{
    /// <summary>
    /// Computer group type.
    /// </summary>
    public enum ComputerGroupType
    {
        /// <summary>
        /// A normal computer group.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// All computers.
        /// </summary>
        All = 1,

        /// <summary>
        /// Unassigned computers.
        /// </summary>
        Unassigned = 2,
    }
}
