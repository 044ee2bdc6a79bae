namespace Pelnelio.Models
{
    public enum UpToDateLevel
    {
        /// <summary>
        /// Result of the version check; NotUpToDate blocks use until the app is updated.
        /// </summary>
        UpToDate, PartiallyUpToDate, NotUpToDate
    }
}
