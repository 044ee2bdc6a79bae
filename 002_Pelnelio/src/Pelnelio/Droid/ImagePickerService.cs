/*
 * Opens the system chooser for any image type and returns a task that stays pending until
 * MainActivity.OnActivityResult completes the source stored on the current activity, with the
 * picked file or null. Each call replaces that source, so an earlier unanswered pick is never
 * completed.
 */
using System.Threading.Tasks;
using Android.Content;
using Pelnelio.Services;
using Plugin.CurrentActivity;
using Pelnelio.Languages;

[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.ImagePickerService))]

namespace Pelnelio.Droid
{
    /// <summary>
    /// Picks an image with the phone's picker; MainActivity answers with the file.
    /// </summary>
    public class ImagePickerService : IImagePickerService
    {
        public Task<PickedFile> PickImageAsync()
        {
            var activity = (MainActivity)CrossCurrentActivity.Current.Activity;
            activity.PickImageTaskCompletionSource = new TaskCompletionSource<PickedFile>();
            var intent = new Intent(Intent.ActionGetContent).SetType("image/*");
            activity.StartActivityForResult(Intent.CreateChooser(intent, ResValues.PickImage), LoadingActivity.PickImageId);
            return activity.PickImageTaskCompletionSource.Task;
        }
    }
}
