/*
 * Xamarin.Forms button fixed at 20 by 20 units that draws its text in the FontAwesome font.
 */
using Xamarin.Forms;

namespace Pelnelio.Views.Components
{
    public class FontAwesomeButton : Button
    {
        public FontAwesomeButton()
        {
            HeightRequest = 20;
            WidthRequest = 20;
            FontFamily = "FontAwesome";
        }
        /// <summary>
        /// Runs the parameterless constructor first; a call with no argument binds to that
        /// constructor instead.
        /// </summary>
        public FontAwesomeButton(string fontAwesomeIcon = null) : this()
        {
            Text = fontAwesomeIcon;
        }
    }
}
