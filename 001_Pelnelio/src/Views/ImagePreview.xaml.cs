/*
 * Shows one image in a modal page with a close button and an optional delete button. Delete
 * removes nothing itself: it raises Delete with the identifier given at construction, so the
 * opener decides what to remove and whether to close the page. A XAML markup extension turns file
 * names into image sources under the local application data folder.
 */
namespace Pelnelio.Views
{
    using System;
    using System.IO;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// Image preview.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImagePreview : ContentPage
    {
        /// <summary>
        /// Source of image.
        /// </summary>
        private ImageSource ImageSource;

        /// <summary>
        /// Identifier passed back when the image is deleted.
        /// </summary>
        private object _identifier;

        public class ImagePreviewEventArgs : EventArgs
        {
            public object Identifier { get; set; }
        }

        public event EventHandler<ImagePreviewEventArgs> Delete;

        public ImagePreview(ImageSource imageSource, object identifier, bool allowDelete)
        {
            _identifier = identifier;
            ImageSource = imageSource;
            // The page is its own binding context, set before the XAML elements are built.
            BindingContext = this;

            InitializeComponent();

            DeleteButton.IsVisible = allowDelete;

            // Height is the screen height minus the status bar and a fixed 120 units; for example,
            // 800 - 24 - 120 = 656.
            Image.HeightRequest = App.ScreenHeight - App.StatusBarHeight - 120;
            Image.WidthRequest = App.ScreenWidth;

            Image.Source = imageSource;
        }

        /// <summary>
        /// Close the preview.
        /// </summary>
        /// <param name="sender">Button.</param>
        /// <param name="e">Click event.</param>
        private async void ClosePreviewButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Delete current image.
        /// </summary>
        /// <param name="sender">Button.</param>
        /// <param name="e">Click event.</param>
        private void DeleteButton_Clicked(object sender, EventArgs e)
        {
            ImagePreviewEventArgs args = new ImagePreviewEventArgs()
            {
                Identifier = _identifier
            };

            // The sender passed on is the delete button, not this page, and the page stays open
            // unless a handler pops it.
            this.Delete?.Invoke(sender, args);
        }
    }

    [ContentProperty(nameof(Source))]
    public class ImageFileExtension : IMarkupExtension
    {
        readonly string PersonalData
            = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // A null Source gives no image; otherwise "a.png" resolves to a.png inside the local
            // application data folder.
            if (this.Source == null)
                return null;

            ImageSource src =
                ImageSource.FromFile(Path.Combine(this.PersonalData, this.Source));

            return src;
        }
    }
}
