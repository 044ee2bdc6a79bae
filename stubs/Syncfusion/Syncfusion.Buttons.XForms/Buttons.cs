// Stand-in for Syncfusion's Xamarin.Forms buttons (SfButton), which are paid and not
// served. Built on Xamarin.Forms views, with only the members Pelnelio uses.
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class SfButton : Button
    {
        public new Thickness CornerRadius { get; set; }
        public object BackgroundGradient { get; set; }
    }
}
