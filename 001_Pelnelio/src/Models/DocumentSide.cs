namespace Pelnelio.Models
{
    /// <summary>
    /// The two sides of a document: Front 0 and Back 1.
    /// </summary>
    public enum DocumentSide
    {
        Front,Back
    }
}
