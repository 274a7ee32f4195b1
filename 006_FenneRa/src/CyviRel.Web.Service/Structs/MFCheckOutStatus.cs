namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// The numeric values are set explicitly, so keep them unchanged when reordering or adding
    /// members.
    /// </summary>
    public enum MFCheckOutStatus
    {
        /// <summary>
        /// The file is not checked out to any user.
        /// </summary>
        CheckedIn = 0,

        /// <summary>
        /// The file is checked out to someone (other than the current user).
        /// </summary>
        CheckedOut = 1,

        /// <summary>
        /// The file is checked out to the current user.
        /// </summary>
        CheckedOutToCurrentUser = 2,
    }
}
