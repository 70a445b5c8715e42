/*
 * Named outcomes a selector can report, from opening and highlighting through sending a request to
 * installation; None is the default.
 */
namespace SalvagerMod.UI
{
    public enum SelectorEvent
    {
        None = 0,
        Opened = 1,
        Closed = 2,
        NothingPending = 3,
        Highlighted = 4,
        NeedHighlight = 5,
        Busy = 6,
        RequestSent = 7,
        Installed = 8,
        Advanced = 9,
        AllResolved = 10,
        NoConfirmation = 11,
    }
}
