namespace LorroTix.CSE.Service.Interop
{
    /// <summary>
    /// The window messages the service broadcasts.
    /// </summary>
    enum WindowsMessage : uint
    {
        /// <summary>
        /// A setting changed; with the text "Environment", the environment variables.
        /// </summary>
        WM_WININICHANGE = 0x001A,
    }
}
