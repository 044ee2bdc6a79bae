/*
 * Defines a Xamarin.Forms application whose constructor loads the markup declared in its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Splash : Application
    {
        public Splash()
        {
            // Runs first so anything declared in the XAML exists before use.
            InitializeComponent();
        }
    }
}
