/*
 * State actions carry implicit values counting up from zero, so Ignore is 0 and AutoCacheFlush is
 * 4.
 */
namespace LorroTix.CSE.Client.Security
{
    internal enum StateAction
    {
        Ignore,
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush,
    }
}
