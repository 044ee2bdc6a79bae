/*
 * Drives the shared phone fixture from launch to the login page, then types an email and taps a
 * toggle, checking the screen text after each step.
 */
using Xunit;

namespace Pelnelio.Tests
{
    /// <summary>
    /// Joins the "phone" collection, so xUnit won't run these tests in parallel with other phone
    /// tests.
    /// </summary>
    [Collection("phone")]
    public class StartTests
    {
        private readonly PhoneFixture _fixture;

        public StartTests(PhoneFixture fixture) => _fixture = fixture;

        [Fact]
        public void SplashThenLoginPage()
        {
            _fixture.WaitForScreen("== LoginPage");
            Assert.Null(_fixture.Phone.Run("type EmailEntry ana@example.com"));
            Assert.Contains("entry EmailEntry (Email) : ana@example.com", _fixture.Phone.Screen.Text);
            // Tapping this changes the login button's text.
            Assert.Null(_fixture.Phone.Run("tap I'm a doctor"));
            Assert.Contains("[LoginButton Login as a doctor]", _fixture.Phone.Screen.Text);
        }
    }
}
