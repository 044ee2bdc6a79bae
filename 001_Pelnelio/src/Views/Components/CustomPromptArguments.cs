/*
 * Carries a prompt's display options to whichever subscriber shows it. It also holds the
 * TaskCompletionSource through which the entered text reaches the awaiting caller.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Pelnelio.Views.Components
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class CustomPromptArguments
	{
		public CustomPromptArguments(string title, string message, string accept = "OK", string cancel = "Cancel",
			string placeholder = null, int maxLength = -1, Keyboard keyboard = null, string initialValue = "", bool password = false)
		{
			IsPassword = password;
			Title = title;
			Message = message;
			Accept = accept;
			Cancel = cancel;
			Placeholder = placeholder;
			InitialValue = initialValue;
			MaxLength = maxLength;
			// A null keyboard falls back to Keyboard.Default, so subscribers always get a value.
			Keyboard = keyboard ?? Keyboard.Default;
			Result = new TaskCompletionSource<string>();
		}

		public bool IsPassword { get; }
		public string Title { get; }
		public string Message { get; }
		public string Accept { get; }
		public string Cancel { get; }
		public string Placeholder { get; }
		public string InitialValue { get; }
		public int MaxLength { get; }
		public Keyboard Keyboard { get; }
		public TaskCompletionSource<string> Result { get; }

		public void SetResult(string text)
		{
			// TrySetResult means only the first call completes the task; later calls are ignored
			// without throwing.
			Result.TrySetResult(text);
		}
	}
}
