namespace Pelnelio.Droid
{
    using Android.Views;
    using Pelnelio;
    using Pelnelio.Services;
    using Plugin.CurrentActivity;
    using System;
    using Xamarin.Forms;

    public partial class NativeTestService : INativeTestService
    {
        public void Test()
        {
            // Finds the first multi-line EditText under MainActivity's decor view. A null result
            // makes the call below throw.
            var editor = SearchEditor<Android.Widget.EditText>(((MainActivity)CrossCurrentActivity.Current.Activity).Window.DecorView as ViewGroup, (edit) => ((Android.Text.InputTypes)edit.InputType).HasFlag(Android.Text.InputTypes.TextFlagMultiLine));

            var args = new Android.OS.Bundle();

            args.PutCharSequence(Android.Views.Accessibility.AccessibilityNodeInfo.ActionArgumentSetTextCharsequence, "1234dkasjdksajkdjsakdjalkdjasldkasjdlsajdlkajdlskajda");

            // Sets the text through an accessibility action, the same path accessibility services
            // use, instead of assigning Text directly.
            editor.PerformAccessibilityAction(Android.Views.Accessibility.Action.SetText, args);
        }
    }
}
