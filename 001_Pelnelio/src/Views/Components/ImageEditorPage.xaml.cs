/*
 * A page that lets the user crop, rotate and flip a picked image and hands the edited bytes back
 * through a TaskCompletionSource. The constructor loads the bytes, trims the editor's toolbar, and
 * sets the crop aspect once the image loads. Saving takes two passes: the first save is cancelled
 * and reissued at a reduced size. The second copies the resized stream into the picked file and
 * completes the task.
 */
using Pelnelio.Services;
using Syncfusion.SfImageEditor.XForms;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageEditorPage : ContentPage
    {
        private readonly PickedFile _pickedFile;
        private readonly bool _isSquare;
        /// <summary>
        /// Toolbar items, and sub-items of footer items, whose names are not in this list are
        /// removed in the constructor.
        /// </summary>
        private readonly string[] _allowedToolbarItems = new[]
        {
            "Crop",
            "Rotate",
            "Transform",
            "Flip",
            "Reset",
            "Undo",
            "Redo",
            "Save"
        };
        private readonly TaskCompletionSource<PickedFile> _taskCompletionSource;

        /// <summary>
        /// False until the first save has requested the resized save, so the next ImageSaving event
        /// carries the final bytes.
        /// </summary>
        bool _resized = false;

        public ImageEditorPage(PickedFile pickedFile, bool isSquare, bool vertical, bool freeCrop, TaskCompletionSource<PickedFile> taskCompletionSource)
        {
            InitializeComponent();
            _resized = false;
            _pickedFile = pickedFile;
            _isSquare = isSquare;
            _taskCompletionSource = taskCompletionSource;

            ImageEditor.Source = ImageSource.FromStream(() => new MemoryStream(_pickedFile.Data));

            ImageEditor.ImageLoaded += (object sender, ImageLoadedEventArgs args) =>
            {
                // Square takes precedence over freeCrop. Otherwise vertical gives a 2:3
                // width-to-height crop and horizontal gives 3:2.
                if (_isSquare)
                    ImageEditor.ToggleCropping(1, 1);
                else if (freeCrop)
                    ImageEditor.ToggleCropping();
                else
                    ImageEditor.ToggleCropping(vertical ? 2 : 3, vertical ? 3 : 2);
            };

            ImageEditor.BatchBegin();
            // Remove all but allowed items
            foreach (var item in ImageEditor.ToolbarSettings.ToolbarItems.ToArray())
            {
                if (!_allowedToolbarItems.Contains(item.Name))
                    ImageEditor.ToolbarSettings.ToolbarItems.Remove(item);
                else if (item is FooterToolbarItem)
                {
                    foreach (var child in ((FooterToolbarItem)item).SubItems.ToArray())
                        if (!_allowedToolbarItems.Contains(child.Name))
                            ((FooterToolbarItem)item).SubItems.Remove(child);
                }
            }
            ImageEditor.BatchCommit();
        }

        private void ImageEditor_ImageSaving(object sender, ImageSavingEventArgs args)
        {
            // The editor's own save is always cancelled, and the bytes are taken from args.Stream
            // instead.
            args.Cancel = true;

            if (!_resized)
            {
                // Restrict file to max
                var width = ImageEditor.OriginalImageSize.Width > ImageEditor.OriginalImageSize.Height ? 600 : 400;

                var factor = width / ImageEditor.OriginalImageSize.Width;
                var height = ImageEditor.OriginalImageSize.Height * factor;
                // Set before Save, so the ImageSaving event that this Save raises takes the else
                // branch.
                _resized = true;
                ImageEditor.Save(null, new Size(width, height));
            }
            else
            {
                using (var ms = new MemoryStream())
                {
                    args.Stream.CopyTo(ms);
                    _pickedFile.Data = ms.ToArray();

                    _taskCompletionSource.SetResult(_pickedFile);
                }
            }
        }

        /// <summary>
        /// Consuming the back press keeps the page open, so it is left through the editor instead.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;
    }
}
