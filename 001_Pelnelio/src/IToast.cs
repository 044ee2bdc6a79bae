/*
 * Shows a short message; used by ErrorMessageHelper through DependencyService.
 */
namespace Pelnelio
{
    public interface IToast
    {
        void Show(string message);
    }
}
