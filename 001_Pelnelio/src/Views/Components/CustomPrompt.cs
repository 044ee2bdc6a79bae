/*
 * Asks for text by sending a prompt request through MessagingCenter with the page as sender. It
 * returns a task that the subscriber completes through SetResult.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Pelnelio.Views.Components
{
	public static class CustomPrompt
	{
		public const string CustomPromptSignalName = "Pelnelio.Prompt";

		public static Task<string> DisplayCustomPromptAsync(this Page page, string title, string message, string accept = "OK", string cancel = "Cancel",
			string placeholder = null, int maxLength = -1, Keyboard keyboard = null, string initialValue = "", bool password = false)
		{
			var arguments = new CustomPromptArguments(title, message, accept, cancel, placeholder, maxLength, keyboard, initialValue, password);
			MessagingCenter.Send(page, CustomPromptSignalName, arguments);
			// If no subscriber handles the message, this task never completes.
			return arguments.Result.Task;
		}
	}
}
