/*
 * Selects between two ways, Post and Send, of executing a callback item.
 */
namespace LorroTix.Core.Threading.Synchronization
{
    internal enum CallbackItemExecutionMode
    {
        Post,
        Send
    }
}
