using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.Views.Behaviors
{
    /// <summary>
    /// A field that failed its check, with the text that says why.
    /// </summary>
    public class ValidationResult
    {
        public ValidationResult(VisualElement element, string message)
        {
            Element = element;
            Message = message;
        }

        public VisualElement Element { get; }
        public string Message { get; }
    }

    public static class ValidationHelper
    {
        /// <summary>
        /// Checks every visible field under root; any result means the form is invalid.
        /// </summary>
        public static IEnumerable<ValidationResult> ValidateAll(Element root)
        {
            var results = new List<ValidationResult>();
            Collect(root, results);
            return results;
        }

        public static bool IsValid(VisualElement element) => Validate(element).Count == 0;

        private static void Collect(Element element, List<ValidationResult> results)
        {
            if (element is VisualElement visualElement)
            {
                if (!visualElement.IsVisible) return;
                results.AddRange(Validate(visualElement));
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                Collect(child, results);
        }

        private static List<ValidationResult> Validate(VisualElement element) =>
            element.Behaviors.OfType<IValidationBehavior>().Select(x => x.Validate()).Where(x => x != null).ToList();
    }

    /// <summary>
    /// Checks its view on demand and marks it while it is invalid.
    /// </summary>
    public abstract class ValidationBehavior<TView> : Behavior<TView>, IValidationBehavior where TView : VisualElement
    {
        private static readonly Color InvalidColor = Color.FromHex("#FFE3E3");
        private Color _validColor;

        protected TView View { get; private set; }

        public ValidationResult ValidationResult { get; private set; }

        protected override void OnAttachedTo(TView view)
        {
            base.OnAttachedTo(view);
            View = view;
            _validColor = view.BackgroundColor;
        }

        protected override void OnDetachingFrom(TView view)
        {
            View = null;
            base.OnDetachingFrom(view);
        }

        /// <summary>
        /// The text to show when the view is invalid, else null.
        /// </summary>
        protected abstract string GetErrorMessage(TView view);

        public ValidationResult Validate()
        {
            if (View == null) return null;
            var message = GetErrorMessage(View);
            ValidationResult = message == null ? null : new ValidationResult(View, message);
            View.BackgroundColor = ValidationResult == null ? _validColor : InvalidColor;
            return ValidationResult;
        }
    }

    public class IsRequiredValidationBehavior : ValidationBehavior<Entry>
    {
        protected override string GetErrorMessage(Entry view) => string.IsNullOrWhiteSpace(view.Text) ? ResValues.Behaviors_IsRequired : null;
    }

    public class IsRequiredEditorValidationBehavior : ValidationBehavior<Editor>
    {
        protected override string GetErrorMessage(Editor view) => string.IsNullOrWhiteSpace(view.Text) ? ResValues.Behaviors_IsRequired : null;
    }

    /// <summary>
    /// A blank entry of the list counts as no choice.
    /// </summary>
    public class IsRequiredPickerValidationBehavior : ValidationBehavior<Picker>
    {
        protected override string GetErrorMessage(Picker view) => string.IsNullOrWhiteSpace(view.SelectedItem?.ToString()) ? ResValues.Behaviors_IsRequired : null;
    }

    public class IsRequiredDatePickerValidationBehavior : ValidationBehavior<DatePicker>
    {
        protected override string GetErrorMessage(DatePicker view) => view.Date <= view.MinimumDate ? ResValues.Behaviors_IsRequired : null;
    }

    /// <summary>
    /// An empty entry passes; IsRequiredValidationBehavior checks that.
    /// </summary>
    public class EmailValidationBehavior : ValidationBehavior<Entry>
    {
        private static readonly Regex EmailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        protected override string GetErrorMessage(Entry view) =>
            string.IsNullOrEmpty(view.Text) || EmailRegex.IsMatch(view.Text.Trim()) ? null : ResValues.Behaviors_WrongEmailFormat;
    }

    /// <summary>
    /// Valid when the entry holds the same text as Text, such as a repeated password.
    /// </summary>
    public class CompareValidationBehavior : ValidationBehavior<Entry>
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(CompareValidationBehavior));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        protected override string GetErrorMessage(Entry view) => (view.Text ?? string.Empty) == (Text ?? string.Empty) ? null : ResValues.Behaviors_PasswordsMustBeEquals;
    }

    /// <summary>
    /// Keeps e-mail characters out of an entry or an editor: a change that types one is undone.
    /// </summary>
    public class DisableEmailCharactersBehavior : Behavior<InputView>
    {
        protected override void OnAttachedTo(InputView view)
        {
            base.OnAttachedTo(view);
            view.TextChanged += View_TextChanged;
        }

        protected override void OnDetachingFrom(InputView view)
        {
            view.TextChanged -= View_TextChanged;
            base.OnDetachingFrom(view);
        }

        private static void View_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue?.Contains("@") == true)
                ((InputView)sender).Text = e.OldTextValue;
        }
    }

    public class DisableEmailCharactersEditorBehavior : DisableEmailCharactersBehavior
    {
    }

    public static class PhoneValidationHelper
    {
        private static readonly Regex PhoneRegex = new Regex(@"\+?\d[\d\s\-\.\(\)]{5,}\d");

        /// <summary>
        /// Replaces each phone number in the text, such as "55 1234 5678" or "+52-555-123-4567".
        /// </summary>
        public static string ReplacePhoneNumbers(this string text, string replacement) =>
            text == null ? null : PhoneRegex.Replace(text, replacement);
    }
}
