using Xamarin.Forms;

namespace Pelnelio.Views.Behaviors
{
    public interface IValidationBehavior
    {
        /// <summary>
        /// Latest result of this behavior's validation.
        /// </summary>
        ValidationResult ValidationResult { get; }

        /// <summary>
        /// Checks the element now; null when it is valid.
        /// </summary>
        ValidationResult Validate();
    }
}
