using System.Threading.Tasks;
using Pelnelio.Views.Components;
using SkiaSharp;
using Xamarin.Forms;

namespace Pelnelio.Services
{
    public class PickedFile
    {
        public byte[] Data { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// The platform's image picker; null when the user cancels.
    /// </summary>
    public interface IImagePickerService
    {
        Task<PickedFile> PickImageAsync();
    }

    public static class ImagePickerService
    {
        /// <summary>
        /// Resizes an image to width by height; the bytes as given when they are not an image.
        /// </summary>
        public static byte[] RegularizeImage(byte[] data, int width, int height)
        {
            using var bitmap = SKBitmap.Decode(data);
            if (bitmap == null) return data;
            using var resized = bitmap.Resize(new SKImageInfo(width, height), SKFilterQuality.Medium);
            using var image = SKImage.FromBitmap(resized);
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
            return encoded.ToArray();
        }

        /// <summary>
        /// Picks an image on the phone, then lets the user crop it in ImageEditorPage; null when
        /// cancelled.
        /// </summary>
        public static async Task<PickedFile> PickImageAsync(Page page, bool isSquare, bool vertical, bool freeCrop)
        {
            var pickedFile = await DependencyService.Get<IImagePickerService>().PickImageAsync();
            if (pickedFile == null) return null;
            var taskCompletionSource = new TaskCompletionSource<PickedFile>();
            await page.Navigation.PushModalAsync(new ImageEditorPage(pickedFile, isSquare, vertical, freeCrop, taskCompletionSource));
            var editedFile = await taskCompletionSource.Task;
            await page.Navigation.PopModalAsync();
            return editedFile;
        }
    }
}
