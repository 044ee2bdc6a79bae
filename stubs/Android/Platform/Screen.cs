// Part of the phone stand-in: the console screen. After every change it prints the visible page
// (title, toolbar, labels, fields with their values, buttons, pickers, switches, list rows, web
// views) and any open dialog, toast or notification, and it runs the commands a person would:
// tap, type, pick, toggle, answer, back, menu, push, network, token, home, open, screen, quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidStandIn
{
    public class Screen
    {
        private readonly List<ScreenDialog> _dialogs = new List<ScreenDialog>();
        private readonly List<string> _toasts = new List<string>();
        private readonly List<Android.App.Notification> _notifications = new List<Android.App.Notification>();
        private readonly List<string> _log = new List<string>();
        private string _lastText;

        /// <summary>Called with the new screen text whenever it changes.</summary>
        public Action<string> Changed { get; set; }

        public List<string> ToastHistory { get; } = new List<string>();
        public List<string> LogHistory { get; } = new List<string>();
        public List<Android.Content.Intent> OpenedIntents { get; } = new List<Android.Content.Intent>();
        public IReadOnlyList<Android.App.Notification> Notifications => _notifications;
        public ScreenDialog TopDialog => _dialogs.LastOrDefault();

        /// <summary>The screen as printed last.</summary>
        public string Text => _lastText ?? string.Empty;

        internal void Open(object dialog)
        {
            var entry = dialog switch
            {
                AlertArguments alert => new AlertDialogEntry(alert),
                ActionSheetArguments sheet => new ActionSheetEntry(sheet),
                PromptArguments prompt => (ScreenDialog)new PromptEntry(prompt),
                AlertDialog android => new AndroidDialogEntry(android),
                ScreenDialog other => other,
                _ => throw new ArgumentException(dialog.ToString()),
            };
            Phone.Current.UiThread.Post(() => _dialogs.Add(entry));
        }

        /// <summary>The app closed: its dialogs go with it.</summary>
        internal void CloseAll() => _dialogs.Clear();

        internal void Close(Dialog dialog) => Phone.Current.UiThread.Post(() => _dialogs.RemoveAll(x => x is AndroidDialogEntry entry && entry.Dialog == dialog));

        /// <summary>
        /// A toast stays on the printed screen until the next command runs, because Execute clears
        /// the list, unlike Android, where a toast goes away by itself after its short or long
        /// duration.
        /// </summary>
        internal void ShowToast(string text) => Phone.Current.UiThread.Post(() =>
        {
            _toasts.Add(text);
            ToastHistory.Add(text);
        });

        internal void Notify(int id, Android.App.Notification notification) => Phone.Current.UiThread.Post(() =>
        {
            notification.Id = id;
            _notifications.RemoveAll(x => x.Id == id);
            _notifications.Add(notification);
        });

        internal void CancelNotification(int id) => Phone.Current.UiThread.Post(() => _notifications.RemoveAll(x => x.Id == id));

        internal void ShowIntent(Android.Content.Intent intent) => Phone.Current.UiThread.Post(() =>
        {
            OpenedIntents.Add(intent);
            Log($"opened {intent.Action} {intent.Data}");
        });

        internal void Log(string line)
        {
            lock (_log)
            {
                _log.Add(line);
                LogHistory.Add(line);
            }
        }

        internal void Refresh()
        {
            var text = Render();
            if (text == _lastText) return;
            _lastText = text;
            Changed?.Invoke(text);
        }

        private string Render()
        {
            var output = new StringBuilder();
            var phone = Phone.Current;
            if (phone.IsAppClosed) output.AppendLine("(the app is closed)");
            var pages = phone.VisiblePages;
            var page = pages.LastOrDefault();
            var activity = phone.CurrentActivity;
            if (page == null && activity != null && activity.Window.DecorView.ChildCount > 0)
            {
                output.AppendLine($"== {activity.GetType().Name} ==");
                for (var i = 0; i < activity.Window.DecorView.ChildCount; i++)
                    if (activity.Window.DecorView.GetChildAt(i) is Felipecsl.GifImageViewLibrary.GifImageView gif && gif.IsAnimating) output.AppendLine("(animation playing)");
            }
            if (page != null)
            {
                output.AppendLine($"== {page.GetType().Name}: {pages.Select(x => x.Title).LastOrDefault(x => !string.IsNullOrEmpty(x))} ==");
                var names = ElementNames(page);
                var toolbar = pages.SelectMany(x => x.ToolbarItems).Select((x, i) => $"[{Name(x, names)}{WithoutIcons(x.Text)}]".Replace(" ]", "]").Replace("[]", $"[icon {i + 1}]")).ToList();
                if (toolbar.Any()) output.AppendLine("toolbar: " + string.Join(" ", toolbar));
                if (page.IsBusy) output.AppendLine("(busy)");
                foreach (var element in PageElements(page))
                {
                    var line = Describe(element, names);
                    if (line != null) output.AppendLine(line);
                }
            }
            foreach (var dialog in _dialogs) output.AppendLine("--- " + dialog.Text);
            foreach (var toast in _toasts) output.AppendLine("--- toast: " + toast);
            foreach (var notification in _notifications) output.AppendLine($"--- notification: {notification.Title}: {notification.Text}");
            lock (_log) foreach (var line in _log) output.AppendLine("--- " + line);
            return output.ToString();
        }

        /// <summary>The elements of the page's title view (in the navigation bar, with the toolbar), then those of the page.</summary>
        internal static IEnumerable<Element> PageElements(Page page) =>
            (NavigationPage.GetTitleView(page) is View titleView && titleView.IsVisible ? new Element[] { titleView }.Concat(VisibleElements(titleView)) : Enumerable.Empty<Element>())
            .Concat(VisibleElements(page));

        /// <summary>Every visible element under the page, in order, inside the rows of lists too.</summary>
        internal static IEnumerable<Element> VisibleElements(Element root)
        {
            foreach (var child in ((IElementController)root).LogicalChildren.ToList())
            {
                if (child is VisualElement visual && !visual.IsVisible) continue;
                if (child is Page) continue;
                yield return child;
                foreach (var inner in VisibleElements(child)) yield return inner;
            }
        }

        /// <summary>The x:Name of each named element: the fields of the page and of its own views.</summary>
        internal static Dictionary<Element, string> ElementNames(Element root)
        {
            var names = new Dictionary<Element, string>();
            foreach (var owner in new[] { root }.Concat(VisibleElements(root)))
            {
                // The names of templates (list rows) live in their own name scope.
                if (Xamarin.Forms.Internals.NameScope.GetNameScope(owner) is Xamarin.Forms.Internals.NameScope scope
                    && typeof(Xamarin.Forms.Internals.NameScope).GetField("_names", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(scope) is IDictionary<string, object> scoped)
                    foreach (var named in scoped)
                        if (named.Value is Element element && !names.ContainsKey(element)) names[element] = named.Key;
                if (owner.GetType().Assembly == typeof(Element).Assembly || owner.GetType().Namespace?.StartsWith("Syncfusion") == true) continue;
                for (var type = owner.GetType(); type != null && type.Assembly != typeof(Element).Assembly; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(x => typeof(Element).IsAssignableFrom(x.FieldType)))
                        if (field.GetValue(owner) is Element element && !names.ContainsKey(element) && !field.Name.Contains("<")) names[element] = field.Name;
            }
            return names;
        }

        private static string Name(Element element, Dictionary<Element, string> names) => names.TryGetValue(element, out var name) ? name + " " : "";

        /// <summary>The hint of an input: its placeholder, or the hint of the text input layout around it.</summary>
        internal static string Hint(Element element) =>
            (element as Entry)?.Placeholder ?? (element as Editor)?.Placeholder ?? (element as Picker)?.Title ?? HintAround(element);

        private static string HintAround(Element element)
        {
            for (var parent = element.Parent; parent != null && !(parent is Page); parent = parent.Parent)
            {
                var hint = parent.GetType().GetProperty("Hint")?.GetValue(parent) as string;
                if (hint != null) return hint;
            }
            return null;
        }

        private static string Describe(Element element, Dictionary<Element, string> names)
        {
            var name = Name(element, names);
            var hint = Hint(element);
            var hintText = string.IsNullOrEmpty(hint) ? "" : $"({hint}) ";
            switch (element)
            {
                case Label label:
                    var text = WithoutIcons(label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(x => x.Text)) : label.Text);
                    return string.IsNullOrWhiteSpace(text) || label.Parent?.Parent?.GetType().Name == "SfTextInputLayout" ? null : $"{name}{text}".Trim();
                case Entry entry:
                    return $"entry {name}{hintText}: {(entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? new string('*', entry.Text.Length) : entry.Text)}" + (entry.IsEnabled ? "" : " (disabled)") + Invalid(entry);
                case Editor editor:
                    return $"editor {name}{hintText}: {editor.Text}" + Invalid(editor);
                case Button button:
                    return $"[{name}{WithoutIcons(name.Length == 0 ? TextOf(button) : button.Text)}]".Replace(" ]", "]") + (button.IsEnabled ? "" : " (disabled)");
                case ImageButton imageButton:
                    return $"[{name}image]";
                case Picker picker:
                    var items = picker.ItemsSource != null ? picker.ItemsSource.Cast<object>().Select(x => picker.ItemDisplayBinding == null ? x?.ToString() : DisplayText(picker, x)).ToList() : picker.Items.ToList();
                    return $"picker {name}{hintText}: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < items.Count ? items[picker.SelectedIndex] : "")} {{{string.Join(" | ", items)}}}" + (picker.IsEnabled ? "" : " (disabled)") + Invalid(picker);
                case DatePicker datePicker:
                    return $"date {name}{hintText}: {datePicker.Date:yyyy-MM-dd}" + (datePicker.IsEnabled ? "" : " (disabled)");
                case TimePicker timePicker:
                    return $"time {name}{hintText}: {timePicker.Time:hh\\:mm}" + (timePicker.IsEnabled ? "" : " (disabled)");
                case Switch toggle:
                    return $"switch {name}{hintText}: {(toggle.IsToggled ? "on" : "off")}";
                case CheckBox checkBox:
                    return $"check {name}: {(checkBox.IsChecked ? "on" : "off")}";
                case RadioButton radio:
                    return $"({(radio.IsChecked ? "x" : " ")}) {name}{radio.Content}";
                case Xamarin.Forms.ListView list:
                    var rows = ListRows(list);
                    return rows.Count == 0 ? null : string.Join("\n", rows.Select((x, i) => $"  row {i + 1}: {x.Text}"));
                case WebView webView:
                    return $"web {name}: {WebViews.Describe(webView)}";
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? "(loading)" : null;
                default:
                    return element.GetType().Name == "ListViewItem" ? "- row:" : null;
            }
        }

        /// <summary>Icon glyphs (the font's private use characters) are left out.</summary>
        private static string WithoutIcons(string text) => text == null ? null : new string(text.Where(x => x < '\uE000' || x > '\uF8FF').ToArray()).Trim();

        private static string Invalid(VisualElement element) =>
            element.Behaviors.Any(x => x.GetType().GetProperty("ValidationResult")?.GetValue(x) != null) ? " (invalid)" : "";

        private static string DisplayText(Picker picker, object item)
        {
            var probe = new Label { BindingContext = item };
            probe.SetBinding(Label.TextProperty, new Binding(((Binding)picker.ItemDisplayBinding).Path));
            return probe.Text;
        }

        /// <summary>The rows of a Xamarin.Forms list, each built from its template.</summary>
        internal static List<(object Item, Cell Cell, string Text)> ListRows(Xamarin.Forms.ListView list)
        {
            var rows = new List<(object, Cell, string)>();
            foreach (var item in (list.ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var content = list.ItemTemplate?.CreateContent();
                var cell = content as Cell ?? new TextCell { Text = item?.ToString() };
                cell.BindingContext = item;
                var text = cell is TextCell textCell ? textCell.Text : cell is ViewCell viewCell ? string.Join(" ", VisibleElements(viewCell.View).OfType<Label>().Select(x => x.Text)) : item?.ToString();
                rows.Add((item, cell, text));
            }
            return rows;
        }

        /// <summary>Runs one command as a person would; returns what went wrong, or null.</summary>
        public string Execute(string line)
        {
            var (command, rest) = Split(line);
            lock (_log) _log.Clear();
            _toasts.Clear();
            var phone = Phone.Current;
            switch (command)
            {
                case "screen": return null;
                case "answer":
                    var dialog = _dialogs.LastOrDefault();
                    if (dialog == null) return "no dialog is open";
                    if (!dialog.Answer(rest)) return $"'{rest}' does not answer the dialog";
                    _dialogs.Remove(dialog);
                    return null;
                case "back":
                    // Back removes and cancels the top dialog whatever its cancelable setting,
                    // unlike Android, where a dialog set as not cancelable ignores the back key.
                    if (_dialogs.Any())
                    {
                        var top = _dialogs.Last();
                        _dialogs.Remove(top);
                        top.Cancel();
                        return null;
                    }
                    return Back();
                case "menu":
                    var flyout = phone.VisiblePages.OfType<FlyoutPage>().FirstOrDefault();
                    if (flyout == null) return "this page has no menu";
                    flyout.IsPresented = !flyout.IsPresented;
                    return null;
                case "push":
                    phone.Push(Tokens(rest).Select(x => x.Split(new[] { '=' }, 2)).ToDictionary(x => x[0], x => x.Length > 1 ? x[1] : ""));
                    return null;
                case "token":
                    phone.RefreshToken(rest);
                    return null;
                case "network":
                    phone.IsOnline = rest == "on";
                    return null;
                case "home":
                    phone.Sleep();
                    return null;
                case "restart":
                    Task.Run(phone.RestartApp);
                    return null;
                case "open":
                    phone.Resume();
                    return null;
            }
            if (_dialogs.Any()) return "a dialog is open: answer it or go back";
            // tap and toggle name one element, spaces included; type and pick name it first
            // ("quoted" when it has spaces), then the value.
            string key = rest.Trim().Trim('"'), value = "";
            if (command == "type" || command == "pick")
            {
                var first = Tokens(rest).FirstOrDefault() ?? "";
                key = first;
                value = rest.Substring(Math.Min(rest.Length, rest.StartsWith("\"") ? first.Length + 2 : first.Length)).Trim();
            }
            if (key.Length == 0) return $"'{command}' needs an element";
            var notification = command == "tap" ? _notifications.FirstOrDefault(x => x.Title == key || x.Text == key) : null;
            if (notification != null)
            {
                // The stub always removes a notification when it is tapped, unlike Android, which
                // removes it only when it was built to auto-cancel.
                _notifications.Remove(notification);
                if (notification.ContentIntent != null) phone.StartActivity(notification.ContentIntent.Intent);
                return null;
            }
            var page = phone.VisiblePages.LastOrDefault();
            if (page == null) return "nothing is shown";
            if (command == "tap" && FindToolbarItem(key) is ToolbarItem toolbarItem)
            {
                ((IMenuItemController)toolbarItem).Activate();
                return null;
            }
            var target = Find(page, key);
            if (target.Element == null) return $"no '{key}' on the screen";
            switch (command)
            {
                case "tap": return Tap(target.Element, target.Row);
                case "type":
                    if (target.Element is InputView input) input.Text = value;
                    else return $"'{key}' takes no text";
                    // Typing replaces the text even when the entry is disabled or read-only, and
                    // Completed fires after every type command. On a phone, a disabled field takes
                    // no input, and Completed fires only when the return key is pressed.
                    if (target.Element is Entry typed) typed.SendCompleted();
                    return null;
                case "pick": return Pick(target.Element, value);
                case "toggle":
                    // Toggling does not check IsEnabled, so a disabled switch or check box still
                    // flips, unlike a phone, where a disabled control ignores touches. Tap on a
                    // check box behaves the same way.
                    if (target.Element is Switch toggle) toggle.IsToggled = !toggle.IsToggled;
                    else if (target.Element is CheckBox checkBox) checkBox.IsChecked = !checkBox.IsChecked;
                    else return $"'{key}' does not toggle";
                    return null;
                default: return $"unknown command '{command}'";
            }
        }

        /// <summary>A toolbar item by its name, its text or, for an unnamed icon, "icon N".</summary>
        private static ToolbarItem FindToolbarItem(string text) =>
            Phone.Current.VisiblePages.SelectMany(x => x.ToolbarItems).Where((x, i) => x.Text == text || text == $"icon {i + 1}" || ElementNames(Phone.Current.VisiblePages.Last()).TryGetValue(x, out var name) && name == text).FirstOrDefault();

        private string Back()
        {
            var phone = Phone.Current;
            var outer = phone.VisiblePages.FirstOrDefault();
            if (outer == null) return "nothing is shown";
            if (outer.SendBackButtonPressed()) return null;
            var application = Xamarin.Forms.Application.Current;
            if (application.MainPage.Navigation.ModalStack.Count > 0) application.MainPage.Navigation.PopModalAsync();
            else phone.CurrentActivity?.Finish();
            return null;
        }

        /// <summary>
        /// Finds an element by x:Name, visible text or hint; NAME#N picks the N-th match.
        /// A row of a Xamarin.Forms list comes back as its list and index.
        /// </summary>
        private static (Element Element, int Row) Find(Page page, string key)
        {
            var index = 1;
            var hash = key.LastIndexOf('#');
            if (hash > 0 && int.TryParse(key.Substring(hash + 1), out var n)) { index = n; key = key.Substring(0, hash); }
            var names = ElementNames(page);
            var elements = PageElements(page).ToList();
            // By name first, then by the hint of an input, then by visible text or list row.
            var matches = elements.Where(x => names.TryGetValue(x, out var name) && name == key).Select(x => (x, -1))
                .Concat(elements.Where(x => (x is InputView || x is Picker || x is DatePicker || x is TimePicker) && Hint(x) == key).Select(x => (x, -1)))
                .Concat(elements.SelectMany(x => TextOf(x)?.Trim() == key.Trim() ? new[] { (x, -1) } : x is Xamarin.Forms.ListView list
                    ? ListRows(list).Select((row, i) => (row, i)).Where(r => r.row.Text == key).Select(r => ((Element)list, r.i)).ToArray() : new (Element, int)[0]))
                .ToList();
            return matches.Count >= index ? matches[index - 1] : (null, -1);
        }

        private static string TextOf(Element element) => element switch
        {
            // An icon alone is known by its glyph's code, "icon f303".
            Button button => string.IsNullOrEmpty(WithoutIcons(button.Text)) && !string.IsNullOrEmpty(button.Text) ? $"icon {(int)button.Text[0]:x}" : button.Text,
            Label label => label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(x => x.Text)) : label.Text,
            RadioButton radio => radio.Content?.ToString(),
            _ => null,
        };

        private static string Tap(Element element, int row)
        {
            switch (element)
            {
                case Xamarin.Forms.ListView list when row >= 0:
                    var rows = ListRows(list);
                    list.SelectedItem = rows[row].Item;
                    list.NotifyRowTapped(row, rows[row].Cell);
                    return null;
                case Button button:
                    if (!button.IsEnabled) return "the button is disabled";
                    ((IButtonController)button).SendClicked();
                    return null;
                case ImageButton imageButton:
                    ((IButtonController)imageButton).SendClicked();
                    return null;
                case CheckBox checkBox:
                    checkBox.IsChecked = !checkBox.IsChecked;
                    return null;
                case RadioButton radio:
                    radio.IsChecked = true;
                    return null;
            }
            if (element is Label label && label.FormattedText != null)
            {
                var span = label.FormattedText.Spans.FirstOrDefault(x => x.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
                if (span != null)
                {
                    SendTapped(span.GestureRecognizers.OfType<TapGestureRecognizer>().First(), label);
                    return null;
                }
            }
            for (var current = element; current != null && !(current is Page); current = current.Parent)
            {
                var recognizer = (current as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (recognizer != null)
                {
                    SendTapped(recognizer, (View)current);
                    return null;
                }
            }
            return "nothing happens on a tap there";
        }

        private static void SendTapped(TapGestureRecognizer recognizer, View view) =>
            typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(recognizer, new object[] { view });

        private static string Pick(Element element, string value)
        {
            switch (element)
            {
                case Picker picker:
                    var items = picker.ItemsSource != null ? picker.ItemsSource.Cast<object>().Select(x => picker.ItemDisplayBinding == null ? x?.ToString() : DisplayText(picker, x)).ToList() : picker.Items.ToList();
                    var index = items.FindIndex(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0) return $"'{value}' is not in the list";
                    picker.SelectedIndex = index;
                    return null;
                case DatePicker datePicker:
                    if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return $"'{value}' is not a date";
                    datePicker.Date = date;
                    return null;
                case TimePicker timePicker:
                    if (!TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var time)) return $"'{value}' is not a time";
                    timePicker.Time = time;
                    return null;
                default:
                    return "that is not a picker";
            }
        }

        private static (string, string) Split(string line)
        {
            line = line.Trim();
            var space = line.IndexOf(' ');
            return space < 0 ? (line, "") : (line.Substring(0, space), line.Substring(space + 1).Trim());
        }

        /// <summary>Splits on spaces; "double quotes" keep spaces inside one token.</summary>
        internal static List<string> Tokens(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            var any = false;
            foreach (var c in text)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted)
                {
                    if (any) tokens.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else { current.Append(c); any = true; }
            }
            if (any) tokens.Add(current.ToString());
            return tokens;
        }
    }
}
