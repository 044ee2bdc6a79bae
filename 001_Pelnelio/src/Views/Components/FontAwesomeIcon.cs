using Xamarin.Forms;

namespace Pelnelio.Views.Components
{
    /// <summary>
    /// A glyph of the FontAwesome font.
    /// </summary>
    public class FontAwesomeIcon : Label
    {
        public FontAwesomeIcon()
        {
            FontFamily = Properties.Resources.FONTAWESOME;
        }

        public FontAwesomeIcon(string glyph) : this()
        {
            Text = glyph;
        }
    }
}
