using Android.App;
using Android.Text;
using Android.Widget;
using Pelnelio.Views.Components;
using Xamarin.Forms;

namespace Pelnelio.Droid.Components
{
    /// <summary>
    /// Answers the shared code's "Pelnelio.Prompt" message with a dialog holding a text field.
    /// </summary>
    public static class CustomPrompt
    {
        /// <summary>One subscription for the app: the activity that subscribed last, the one in front, shows each prompt.</summary>
        private static readonly object Subscriber = new object();

        public static void Subscribe(Activity activity)
        {
            MessagingCenter.Unsubscribe<Page, CustomPromptArguments>(Subscriber, Views.Components.CustomPrompt.CustomPromptSignalName);
            MessagingCenter.Subscribe<Page, CustomPromptArguments>(Subscriber, Views.Components.CustomPrompt.CustomPromptSignalName, (page, arguments) =>
            {
                var input = new EditText(activity)
                {
                    Text = arguments.InitialValue,
                    Hint = arguments.Placeholder,
                    InputType = arguments.IsPassword ? InputTypes.ClassText | InputTypes.TextVariationPassword : InputTypes.ClassText,
                };
                new AlertDialog.Builder(activity)
                    .SetTitle(arguments.Title)
                    .SetMessage(arguments.Message)
                    .SetView(input)
                    .SetPositiveButton(arguments.Accept, (s, e) => arguments.SetResult(input.Text))
                    .SetNegativeButton(arguments.Cancel, (s, e) => arguments.SetResult(null))
                    .Show();
            });
        }
    }
}
