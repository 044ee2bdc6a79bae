/*
 * Checks the app version against AppVersions, requests an app review, closes the app and reports
 * the version number.
 */
using Pelnelio.Models;

namespace Pelnelio.Services
{
    public interface IAppCoreService
    {
        UpToDateLevel CheckUpToDate(AppVersions appVersions);

        void RequestAppReview();

        void CloseApp();
        long GetVersionNumber();
    }
}
