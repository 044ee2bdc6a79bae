/*
 * A toolbar item whose icon is a font glyph rather than an image. The constructor installs a
 * FontImageSource with default font, color, glyph and size, and the FontIcon and FontColor
 * properties read and write that source's glyph and color.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Services;
using Syncfusion.SfImageEditor.XForms;
using Resources = Pelnelio.Properties.Resources;

namespace Pelnelio.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class FontIconToolbarItem : Xamarin.Forms.ToolbarItem
    {
        /// <summary>
        /// Both properties cast IconImageSource to FontImageSource, so they only work while it is
        /// still the source set in the constructor.
        /// </summary>
        public string FontIcon
        {
            get => ((FontImageSource)IconImageSource).Glyph;
            set => ((FontImageSource)IconImageSource).Glyph = value;
        }

        public Color FontColor
        {
            get => ((FontImageSource)IconImageSource).Color;
            set => ((FontImageSource)IconImageSource).Color = value;
        }

        public FontIconToolbarItem()
        {
            IconImageSource = new FontImageSource
            {
                FontFamily = Resources.FONTAWESOME,
                Color = Color.White,
                Glyph = Resources.FONTAWESOME_REGULAR_USER,
                Size = 22
            };
        }
    }
}
