/*
 * Finds the first multi-line EditText in MainActivity's view tree and sets its text through the
 * accessibility SetText action; registered as the INativeTestService dependency.
 */
[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.NativeTestService))]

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
            // The current activity must be a MainActivity; the predicate picks fields whose input
            // type carries the multi-line flag.
            var editor = SearchEditor<Android.Widget.EditText>(((MainActivity)CrossCurrentActivity.Current.Activity).Window.DecorView as ViewGroup, (edit) => ((Android.Text.InputTypes)edit.InputType).HasFlag(Android.Text.InputTypes.TextFlagMultiLine));

            var args = new Android.OS.Bundle();

            // The text goes in a bundle under the key the SetText action reads.
            args.PutCharSequence(Android.Views.Accessibility.AccessibilityNodeInfo.ActionArgumentSetTextCharsequence, "1234dkasjdksajkdjsakdjalkdjasldkasjdlsajdlkajdlskajda");

            editor.PerformAccessibilityAction(Android.Views.Accessibility.Action.SetText, args);
        }

        /// <summary>
        /// The first view of type T under the group, depth first, that the condition accepts.
        /// </summary>
        private static T SearchEditor<T>(ViewGroup group, Func<T, bool> condition) where T : Android.Views.View
        {
            // For a null group, such as a non-ViewGroup child, the lifted comparison is false, so
            // the loop is skipped and the recursion ends there.
            for (var i = 0; i < group?.ChildCount; i++)
            {
                var child = group.GetChildAt(i);
                // Each child is tested before its subtree is searched, so the first match in
                // depth-first order wins.
                if (child is T view && condition(view)) return view;
                var found = SearchEditor(child as ViewGroup, condition);
                if (found != null) return found;
            }
            return null;
        }
    }
}
