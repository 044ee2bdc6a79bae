/*
 * Uses reflection to check that every public static string property of ResValues gives a non-empty
 * text in English and in Spanish, then checks that switching Culture changes one known text.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using Pelnelio.Languages;
using Xunit;

namespace Pelnelio.Tests
{
    public class TextsTests
    {
        [Fact]
        public void EveryTextExistsInEnglishAndSpanish()
        {
            var properties = typeof(ResValues).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(x => x.PropertyType == typeof(string)).ToList();
            // Culture is static and shared, so it is restored in finally to keep one language from
            // leaking into other tests.
            var previous = ResValues.Culture;
            try
            {
                foreach (var culture in new[] { "en", "es" })
                {
                    ResValues.Culture = new CultureInfo(culture);
                    // Static properties are read with a null target, and names with null or empty
                    // values are listed in the failure message.
                    var empty = properties.Where(x => string.IsNullOrEmpty((string)x.GetValue(null))).Select(x => x.Name).ToList();
                    Assert.True(empty.Count == 0, culture + ": " + string.Join(", ", empty));
                }
                ResValues.Culture = new CultureInfo("es");
                Assert.Equal("Cerrar sesión", ResValues.Login_Logout);
                ResValues.Culture = new CultureInfo("en");
                Assert.Equal("Log out", ResValues.Login_Logout);
            }
            finally
            {
                ResValues.Culture = previous;
            }
        }
    }
}
