namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Check-out states, distinguishing objects checked out by others from those checked out by the
    /// current user.
    /// </summary>
    public enum MFCheckOutStatus
    {
        CheckedIn = 0,
        CheckedOut = 1,
        CheckedOutToMe = 2,
    }
}
