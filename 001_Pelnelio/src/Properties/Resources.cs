namespace Pelnelio.Properties
{
    /// <summary>
    /// The icon font and the glyphs the code names.
    /// </summary>
    public static class Resources
    {
        public const string FONTAWESOME = "FontAwesome";
        public const string FONTAWESOME_REGULAR_USER = "\uf007";
    }
}
