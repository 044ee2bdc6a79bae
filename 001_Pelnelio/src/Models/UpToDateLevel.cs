namespace Pelnelio.Models
{
    public enum UpToDateLevel
    {
        /// <summary>
        /// Result of the version check; Required blocks use until the app is updated.
        /// </summary>
        Ok, Optional, Required
    }
}
