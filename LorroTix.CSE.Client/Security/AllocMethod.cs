namespace LorroTix.CSE.Client.Security
{
    /// <summary>
    /// AllocMethod used for safe string SecureString class
    /// </summary>
    internal enum AllocMethod
    {
        /// <summary>
        /// Allocated from the HGlobal
        /// </summary>
        HGlobal = 0,

        /// <summary>
        /// Allocated from the CoTaskMem
        /// </summary>
        CoTaskMem = 1,
    }
}
