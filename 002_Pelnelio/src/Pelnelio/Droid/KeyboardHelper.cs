/*
 * Hides the soft keyboard for the current activity and clears focus from its view tree, registered
 * as the IKeyboardHelper dependency.
 */
[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.KeyboardHelper))]

namespace Pelnelio.Droid
{
    using Android.Content;
    using Android.OS;
    using Android.Views;
    using Android.Views.InputMethods;
    using Plugin.CurrentActivity;
    using Xamarin.Forms;

    public class KeyboardHelper : IKeyboardHelper
    {
        public void HideKeyboard()
        {
            var activity = CrossCurrentActivity.Current.Activity;

            var inputMethodManager = activity.GetSystemService(Context.InputMethodService) as InputMethodManager;

            if (inputMethodManager != null)
            {
                // Token of the focused view's window; null when no view has focus.
                IBinder windowToken = activity.CurrentFocus?.WindowToken;

                inputMethodManager.HideSoftInputFromWindow(windowToken, HideSoftInputFlags.None);

                // Clearing focus on the decor view removes it from whichever descendant holds it.
                activity.Window.DecorView.ClearFocus();
            }
        }
    }
}
