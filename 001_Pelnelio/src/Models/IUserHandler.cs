/*
 * Contract for per-user-type behaviour, chosen through CanHandle for a given user entity. It
 * provides menu filtering and the default menu item, account and email checks, navigation to the
 * settings and payment pages, and logout.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelnelio.Data;
using Pelnelio.Data.Core;
using Pelnelio.Services;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.Models
{
    public interface IUserHandler
    {
        /// <summary>
        /// Menu items that stay usable when the account is disabled.
        /// </summary>
        HomeMenuItemType[] DisabledAccountAccessibleMenuItems { get; }
        HomeMenuItemType DefaultMenuItem { get; }

        bool IsItemDisabledForAccountStatus(HomeMenuItemType menuItemType);

        bool CanHandle(UserEntityBase user);

        /// <summary>
        /// Receives the menu entries and returns the sequence to be shown.
        /// </summary>
        IEnumerable<HomeMenuItem> MenuItemsLoading(IEnumerable<HomeMenuItem> enumValues);

        Task GoToEditUserInformationAsync(INavigation currentPage);

        Task GoToChangePasswordAsync(INavigation currentPage);

        /// <summary>
        /// forcedEmailType, when given, fixes which email kind the page edits.
        /// </summary>
        Task GoToChangeEmailAsync(INavigation navigation, EmailType? forcedEmailType = null);

        bool AccountEnabled();

        Task GoToChatOptionsAsync(INavigation navigation);

        /// <summary>
        /// forceReload asks for the default page to be rebuilt rather than reused.
        /// </summary>
        Task GoToDefaultPageAsync(INavigation navigation, bool forceReload = false);

        /// <summary>
        /// Returns the page for a menu item id.
        /// </summary>
        Page LoadItemMenu(int itemId);

        Page ResetMenuItem(HomeMenuItemType menuItemType);

        bool IsEmailVerified();
        
        bool MustValidatePayPalEmail();

        bool RequiresLicenseVerification();

        Task LogoutAsync();

        bool CanFinishChat(ChatType chatType);

        Task GoToManageDocumentsAsync(INavigation navigation);

        Task GoToPaymentInformationAsync(INavigation navigation);

        Task GoToDonateInformationAsync(INavigation navigation);

        Task GoToChangeLanguageAsync(INavigation navigation);

        Task GoToServicePaymentAsync(Page currentPage);
        Task GoToDonateAsync(Page currentPage);

        /// <summary>
        /// Clears pages held in the handler's cache.
        /// </summary>
        void ClearPagesCache();
    }
}
