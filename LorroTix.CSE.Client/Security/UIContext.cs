/*
 * Interface contexts with explicit values: Execute is 0 and Install is 1.
 */
namespace LorroTix.CSE.Client.Security
{
    internal enum UIContext
    {
        Execute = 0,
        Install = 1,
    }
}
