// Part of the phone stand-in: what the phone's screen shows above the app: alerts, action
// sheets, prompts, Android dialogs, permission requests and file picks, each answered once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms.Internals;

namespace AndroidStandIn
{
    public abstract class ScreenDialog
    {
        public abstract string Text { get; }

        /// <summary>Answers with a button's text, a typed text or a file; false when it does not fit.</summary>
        public abstract bool Answer(string answer);

        /// <summary>What the back key does: the dialog's cancel.</summary>
        public abstract void Cancel();
    }

    internal class AlertDialogEntry : ScreenDialog
    {
        private readonly AlertArguments _arguments;
        public AlertDialogEntry(AlertArguments arguments) => _arguments = arguments;

        public override string Text => $"alert: {_arguments.Title}\n  {_arguments.Message}\n  " + string.Join(" ", new[] { _arguments.Accept, _arguments.Cancel }.Where(x => x != null).Select(x => $"[{x}]"));

        public override bool Answer(string answer)
        {
            if (Matches(answer, _arguments.Accept)) _arguments.SetResult(true);
            else if (Matches(answer, _arguments.Cancel)) _arguments.SetResult(false);
            else return false;
            return true;
        }

        public override void Cancel() => _arguments.SetResult(false);

        internal static bool Matches(string answer, string button) => button != null && string.Equals(answer.Trim(), button.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    internal class ActionSheetEntry : ScreenDialog
    {
        private readonly ActionSheetArguments _arguments;
        public ActionSheetEntry(ActionSheetArguments arguments) => _arguments = arguments;

        private IEnumerable<string> Buttons => _arguments.Buttons.Concat(new[] { _arguments.Destruction, _arguments.Cancel }).Where(x => x != null);

        public override string Text => $"choose: {_arguments.Title}\n  " + string.Join(" ", Buttons.Select(x => $"[{x}]"));

        public override bool Answer(string answer)
        {
            var button = Buttons.FirstOrDefault(x => AlertDialogEntry.Matches(answer, x));
            if (button == null) return false;
            _arguments.SetResult(button);
            return true;
        }

        public override void Cancel() => _arguments.SetResult(_arguments.Cancel);
    }

    internal class PromptEntry : ScreenDialog
    {
        private readonly PromptArguments _arguments;
        public PromptEntry(PromptArguments arguments) => _arguments = arguments;

        public override string Text => $"prompt: {_arguments.Title}\n  {_arguments.Message} ({_arguments.Placeholder})\n  [{_arguments.Accept}] [{_arguments.Cancel}]";

        public override bool Answer(string answer)
        {
            _arguments.SetResult(AlertDialogEntry.Matches(answer, _arguments.Cancel) ? null : AlertDialogEntry.Matches(answer, _arguments.Accept) ? _arguments.InitialValue : answer);
            return true;
        }

        public override void Cancel() => _arguments.SetResult(null);
    }

    internal class AndroidDialogEntry : ScreenDialog
    {
        internal readonly Android.App.AlertDialog Dialog;
        public AndroidDialogEntry(Android.App.AlertDialog dialog) => Dialog = dialog;

        public override string Text => $"dialog: {Dialog.Title}\n  {Dialog.Message}" + (Dialog.View == null ? "" : $"\n  text field ({Dialog.View.Hint})") +
            "\n  " + string.Join(" ", Dialog.Buttons.Select(x => $"[{x.Text}]"));

        /// <summary>A button's text presses it; any other text goes into the text field, then the first button.</summary>
        public override bool Answer(string answer)
        {
            var index = Dialog.Buttons.FindIndex(x => AlertDialogEntry.Matches(answer, x.Text));
            if (index < 0)
            {
                if (Dialog.View == null) return false;
                Dialog.View.Text = answer;
                index = 0;
            }
            Phone.Current.Screen.Close(Dialog);
            // Which is -1 for the first button and -2 for every other one, so with three or more
            // buttons the later ones cannot be told apart by Which.
            Dialog.Buttons[index].Handler?.Invoke(Dialog, new Android.Content.DialogClickEventArgs { Which = index == 0 ? -1 : -2 });
            return true;
        }

        public override void Cancel()
        {
            Phone.Current.Screen.Close(Dialog);
            // The back key runs the second button's handler here, while Android's cancel goes to
            // the dialog's cancel listener and presses no button.
            if (Dialog.Buttons.Count > 1) Dialog.Buttons[1].Handler?.Invoke(Dialog, new Android.Content.DialogClickEventArgs { Which = -2 });
        }
    }

    internal class PermissionRequest : ScreenDialog
    {
        private readonly string[] _permissions;
        private readonly Action<bool> _answered;

        public PermissionRequest(string[] permissions, Action<bool> answered)
        {
            _permissions = permissions;
            _answered = answered;
        }

        public override string Text => "permission: allow the app " + string.Join(", ", _permissions.Select(x => x.Substring(x.LastIndexOf('.') + 1))) + "?\n  [allow] [deny]";

        public override bool Answer(string answer)
        {
            if (!AlertDialogEntry.Matches(answer, "allow") && !AlertDialogEntry.Matches(answer, "deny")) return false;
            _answered(AlertDialogEntry.Matches(answer, "allow"));
            return true;
        }

        public override void Cancel() => _answered(false);
    }

    internal class FilePickRequest : ScreenDialog
    {
        private readonly string _type;
        private readonly Action<string> _answered;

        public FilePickRequest(string type, Action<string> answered)
        {
            _type = type;
            _answered = answered;
        }

        public override string Text => $"pick a file ({_type}): answer with its path, or cancel";

        public override bool Answer(string answer)
        {
            if (AlertDialogEntry.Matches(answer, "cancel")) _answered(null);
            else if (File.Exists(answer.Trim())) _answered(Path.GetFullPath(answer.Trim()));
            else return false;
            return true;
        }

        public override void Cancel() => _answered(null);
    }
}
