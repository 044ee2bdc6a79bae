// Stand-in for Syncfusion's Xamarin.Forms SfImageEditor, which is paid and not served. It loads its
// Source, crops to a ratio and saves the cropped, resized image through ImageSaving; SkiaSharp does
// the image work. Only the members Pelnelio uses.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace Syncfusion.SfImageEditor.XForms
{
    public class ToolbarItem
    {
        public string Name { get; set; }
    }

    public class FooterToolbarItem : ToolbarItem
    {
        public ObservableCollection<ToolbarItem> SubItems { get; } = new ObservableCollection<ToolbarItem>();
    }

    public class ToolbarSettings
    {
        /// <summary>
        /// None of these items is drawn in this stub, which shows only the image and one Save
        /// button, unlike Syncfusion's editor, which builds its toolbar from them.
        /// </summary>
        public ObservableCollection<ToolbarItem> ToolbarItems { get; } = new ObservableCollection<ToolbarItem>
        {
            new FooterToolbarItem { Name = "Crop" },
            new FooterToolbarItem { Name = "Text" },
            new ToolbarItem { Name = "Reset" },
            new ToolbarItem { Name = "Save" },
        };
    }

    public class ImageLoadedEventArgs : EventArgs
    {
    }

    public class ImageSavingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public Stream Stream { get; internal set; }
    }

    public class SfImageEditor : ContentView
    {
        private readonly Image _image = new Image();
        private readonly Button _saveButton = new Button { Text = "Save" };
        private ImageSource _source;
        private SKBitmap _bitmap;
        private SKRectI _cropRect;
        private Action _pendingSave;

        public SfImageEditor()
        {
            _saveButton.Clicked += (s, e) => Save(null, Size.Zero);
            Content = new StackLayout { Children = { _image, _saveButton } };
        }

        public ToolbarSettings ToolbarSettings { get; } = new ToolbarSettings();

        public Size OriginalImageSize { get; private set; }

        public event EventHandler<ImageLoadedEventArgs> ImageLoaded;
        public event EventHandler<ImageSavingEventArgs> ImageSaving;

        public ImageSource Source
        {
            get => _source;
            set
            {
                _source = value;
                _image.Source = value;
                // Only a StreamImageSource is decoded, so any other source is shown but leaves no
                // bitmap: cropping then does nothing and a save stays pending, unlike Syncfusion's
                // editor, which edits images from other sources too.
                _ = LoadAsync(value as StreamImageSource);
            }
        }

        private async Task LoadAsync(StreamImageSource source)
        {
            if (source?.Stream == null) return;
            using (var stream = await source.Stream(CancellationToken.None))
                _bitmap = SKBitmap.Decode(stream);
            if (_bitmap == null) return;
            OriginalImageSize = new Size(_bitmap.Width, _bitmap.Height);
            _cropRect = new SKRectI(0, 0, _bitmap.Width, _bitmap.Height);
            Device.BeginInvokeOnMainThread(() =>
            {
                ImageLoaded?.Invoke(this, new ImageLoadedEventArgs());
                var pendingSave = _pendingSave;
                _pendingSave = null;
                pendingSave?.Invoke();
            });
        }

        /// <summary>Free cropping: the whole image.</summary>
        public void ToggleCropping()
        {
            // Nothing lets the user drag a crop frame in this stub, and the whole image is simply
            // selected, unlike Syncfusion's ToggleCropping, which shows an adjustable crop
            // rectangle.
            if (_bitmap != null) _cropRect = new SKRectI(0, 0, _bitmap.Width, _bitmap.Height);
        }

        /// <summary>The largest centred area with the given width to height ratio.</summary>
        public void ToggleCropping(float widthRatio, float heightRatio)
        {
            if (_bitmap == null) return;
            int width = _bitmap.Width, height = (int)(_bitmap.Width * heightRatio / widthRatio);
            if (height > _bitmap.Height)
            {
                height = _bitmap.Height;
                width = (int)(_bitmap.Height * widthRatio / heightRatio);
            }
            int left = (_bitmap.Width - width) / 2, top = (_bitmap.Height - height) / 2;
            _cropRect = new SKRectI(left, top, left + width, top + height);
        }

        /// <summary>
        /// Crops, resizes to size (the cropped size when empty) and raises ImageSaving with the
        /// image encoded as JPEG, or PNG when format says so.
        /// </summary>
        public void Save(string format = null, Size size = default)
        {
            // A save asked for while the image still loads runs once it has loaded.
            if (_bitmap == null)
            {
                _pendingSave = () => Save(format, size);
                return;
            }
            using var cropped = new SKBitmap(_cropRect.Width, _cropRect.Height);
            _bitmap.ExtractSubset(cropped, _cropRect);
            int width = size.Width > 0 ? (int)size.Width : cropped.Width;
            int height = size.Height > 0 ? (int)size.Height : cropped.Height;
            using var resized = cropped.Resize(new SKImageInfo(width, height), SKFilterQuality.Medium) ?? cropped.Copy();
            using var image = SKImage.FromBitmap(resized);
            var encodedFormat = string.Equals(format, "png", StringComparison.OrdinalIgnoreCase) ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
            using var data = image.Encode(encodedFormat, 90);
            var args = new ImageSavingEventArgs { Stream = new MemoryStream(data.ToArray()) };
            ImageSaving?.Invoke(this, args);
        }
    }
}
