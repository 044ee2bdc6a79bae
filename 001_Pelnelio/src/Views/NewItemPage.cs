using Xamarin.Forms;

namespace Pelnelio.Views
{
    /// <summary>
    /// An empty page; ChangeLanguage builds it so its texts load in the new language.
    /// </summary>
    public class NewItemPage : ContentPage
    {
    }
}
