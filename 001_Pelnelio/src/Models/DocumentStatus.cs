namespace Pelnelio.Models
{
    /// <summary>
    /// Review states of a document, Missing 0 through Accepted 3.
    /// </summary>
    public enum DocumentStatus
    {
        Missing,
        UnderReview,
        Rejected,
        Accepted
    }
}
