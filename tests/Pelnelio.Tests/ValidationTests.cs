/*
 * Builds a small form on the phone's UI thread, then checks that ValidationHelper.ValidateAll
 * finds the entries that have validation behaviors, skips the one inside a hidden layout, and that
 * a compare behavior accepts matching text.
 */
using System.Linq;
using Pelnelio.Views.Behaviors;
using Xamarin.Forms;
using Xunit;

namespace Pelnelio.Tests
{
    [Collection("phone")]
    public class ValidationTests
    {
        private readonly PhoneFixture _fixture;

        public ValidationTests(PhoneFixture fixture) => _fixture = fixture;

        [Fact]
        public void RequiredAndCompareFieldsAreFoundAndHiddenOnesSkipped()
        {
            _fixture.WaitForScreen("==");
            // Controls are created and changed on the UI thread, and only the returned tuple is
            // asserted afterwards.
            var results = _fixture.Phone.UiThread.Invoke(() =>
            {
                var name = new Entry { Behaviors = { new IsRequiredValidationBehavior() } };
                var password = new Entry { Text = "Abc#1234" };
                // Binding Text to the password entry through BindingContext makes "Abc#1234" the
                // value that repeat must match.
                var compare = new CompareValidationBehavior { BindingContext = password };
                compare.SetBinding(CompareValidationBehavior.TextProperty, "Text");
                var repeat = new Entry { Text = "Abc#9999", Behaviors = { compare } };
                var hidden = new StackLayout { IsVisible = false, Children = { new Entry { Behaviors = { new IsRequiredValidationBehavior() } } } };
                var form = new StackLayout { Children = { name, password, repeat, hidden } };
                var all = ValidationHelper.ValidateAll(form).Select(x => x.Element).ToList();
                // Repeat is changed to match only after ValidateAll has run, so IsValid is
                // expected to be true.
                repeat.Text = "Abc#1234";
                // Expected count is 2: password has no behavior and the hidden entry is skipped.
                return (all, all.Count == 2 && all.Contains(name) && all.Contains(repeat), ValidationHelper.IsValid(repeat));
            });
            Assert.True(results.Item2);
            Assert.True(results.Item3);
        }
    }
}
