using System;
using System.IO;
using AndroidStandIn;
using Xunit;

namespace Pelnelio.Tests
{
    /// <summary>
    /// One phone for all the job tests, started through the app's launcher as a person would;
    /// the tests take turns on it.
    /// </summary>
    public class PhoneFixture
    {
        private static readonly Lazy<Phone> SharedPhone = new Lazy<Phone>(() =>
            Phone.Boot(typeof(Pelnelio.Droid.MainActivity).Assembly, Path.Combine(Path.GetTempPath(), "pelnelio-phone-" + Guid.NewGuid().ToString("N"))));

        public Phone Phone => SharedPhone.Value;

        public void WaitForScreen(string text, int timeoutMilliseconds = 20000) =>
            Assert.True(Phone.WaitFor(x => x.Contains(text), timeoutMilliseconds), $"'{text}' never showed; the screen:\n{Phone.Screen.Text}");
    }

    [CollectionDefinition("phone")]
    public class PhoneCollection : ICollectionFixture<PhoneFixture>
    {
    }
}
