/*
 * Interface choices are numbered from 1, so a default zero value matches no member.
 */
namespace LorroTix.CSE.Client.Security
{
    internal enum UiChoice
    {
        All = 1,
        NoUI = 2,
        NoBad = 3,
        NoGood = 4,
    }
}
