/*
 * Holds what both roles share. Each handler builds a menu item's page once, wraps it in a
 * NavigationPage and caches it per item until it is reset or LogoutAsync clears the cache.
 * Subclasses supply MenuItems, DefaultMenuItem and CreatePage; LoadItemMenu consults MenuItems
 * before building, and CreatePage falls back here for shared pages. The rest pushes account,
 * language and donation pages onto the caller's navigation. Because each role's handler is a
 * static singleton, the cache outlives a session unless LogoutAsync runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Pelnelio.Data.Core;
using Pelnelio.Services.Users;
using Pelnelio.Views;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.Models.Handlers
{
    /// <summary>
    /// What patients and doctors share: the menu pages they keep, navigation to the account
    /// pages, and the e-mail checks.
    /// </summary>
    public abstract class UserHandlerBase : IUserHandler
    {
        /// <summary>
        /// Keyed by menu item; holds the NavigationPage wrapper, so a page keeps its pushed pages
        /// when the menu returns to it.
        /// </summary>
        private readonly Dictionary<HomeMenuItemType, Page> _pagesCache = new Dictionary<HomeMenuItemType, Page>();

        /// <summary>
        /// Reads the user signed in now, not one captured earlier.
        /// </summary>
        protected static UserEntityBase User => App.AuthenticatedUser.User;

        /// <summary>
        /// Default: every enum value, so an account that is off blocks nothing unless a subclass
        /// narrows this list.
        /// </summary>
        public virtual HomeMenuItemType[] DisabledAccountAccessibleMenuItems => Enum.GetValues(typeof(HomeMenuItemType)).Cast<HomeMenuItemType>().ToArray();

        public abstract HomeMenuItemType DefaultMenuItem { get; }

        /// <summary>The menu items this role has, in menu order.</summary>
        protected abstract HomeMenuItemType[] MenuItems { get; }

        /// <summary>
        /// Example: a doctor whose account is off asking for Chat gets true, because Chat is not
        /// among its accessible items; Preferences gives false.
        /// </summary>
        public bool IsItemDisabledForAccountStatus(HomeMenuItemType menuItemType) =>
            !AccountEnabled() && !DisabledAccountAccessibleMenuItems.Contains(menuItemType);

        public abstract bool CanHandle(UserEntityBase user);

        /// <summary>
        /// Keeps the order of enumValues; MenuItems only decides which items stay.
        /// </summary>
        public IEnumerable<HomeMenuItem> MenuItemsLoading(IEnumerable<HomeMenuItem> enumValues) =>
            enumValues.Where(x => MenuItems.Contains(x.Id)).ToList();

        public abstract Task GoToEditUserInformationAsync(INavigation currentPage);

        public Task GoToChangePasswordAsync(INavigation currentPage) => currentPage.PushAsync(new ChangeUserPassword());

        public Task GoToChangeEmailAsync(INavigation navigation, EmailType? forcedEmailType = null) => navigation.PushAsync(new ChangeUserEmail(forcedEmailType));

        public virtual bool AccountEnabled() => true;

        public virtual Task GoToChatOptionsAsync(INavigation navigation) => Task.CompletedTask;

        public async Task GoToDefaultPageAsync(INavigation navigation, bool forceReload = false)
        {
            // Dropping the cached page makes NavigateFromMenuAsync get a freshly built one.
            if (forceReload) ResetMenuItem(DefaultMenuItem);
            await App.RootPage.NavigateFromMenuAsync((int)DefaultMenuItem);
        }

        /// <summary>
        /// The menu item's page inside its own NavigationPage, kept until reset; null for an item
        /// this role does not have.
        /// </summary>
        public Page LoadItemMenu(int itemId)
        {
            // Any int is accepted; a value outside MenuItems, including one that is no enum
            // member, gives null.
            var menuItemType = (HomeMenuItemType)itemId;
            if (!MenuItems.Contains(menuItemType)) return null;
            if (!_pagesCache.TryGetValue(menuItemType, out var page))
            {
                page = new NavigationPage(CreatePage(menuItemType));
                _pagesCache[menuItemType] = page;
            }
            return page;
        }

        public Page ResetMenuItem(HomeMenuItemType menuItemType)
        {
            // Removing an absent key does nothing; for an item this role lacks, the result is
            // null.
            _pagesCache.Remove(menuItemType);
            return LoadItemMenu((int)menuItemType);
        }

        /// <summary>The page that a menu item opens: here those both roles share.</summary>
        protected virtual Page CreatePage(HomeMenuItemType menuItemType)
        {
            switch (menuItemType)
            {
                case HomeMenuItemType.Chat: return new Views.Chat.ChatMainPage();
                case HomeMenuItemType.Inbox: return new Views.Messages.MessagesPage();
                case HomeMenuItemType.History: return new Views.History.HistoryMenuPage();
                // Opened with the third argument false, unlike the payment and donation pages.
                case HomeMenuItemType.Blog: return CreateWebPage("https://health.portal.example/", ResValues.HomeMenuItemType_Blog);
                case HomeMenuItemType.Preferences: return new UserPreferences();
                // Reached by Support, Search and any other item that neither a subclass nor the
                // cases above match.
                default: return new Views.Core.NewMessagePage();
            }
        }

        protected static Page CreateWebPage(string url, string title) => new DefaultWebViewPage(url, title, false);

        /// <summary>
        /// Reads the flag through ToBool on every call, so it reflects the current user.
        /// </summary>
        public bool IsEmailVerified() => User.EmailVerificado.ToBool();

        public virtual bool MustValidatePayPalEmail() => false;

        public virtual bool RequiresLicenseVerification() => false;

        public Task LogoutAsync()
        {
            // Clearing here keeps the next user who signs in from getting pages built for the
            // previous one.
            ClearPagesCache();
            return Task.CompletedTask;
        }

        public abstract bool CanFinishChat(ChatType chatType);

        public virtual Task GoToManageDocumentsAsync(INavigation navigation) => Task.CompletedTask;

        public virtual Task GoToPaymentInformationAsync(INavigation navigation) => Task.CompletedTask;

        public Task GoToDonateInformationAsync(INavigation navigation) => navigation.PushAsync(new DonateInformationPage());

        public Task GoToChangeLanguageAsync(INavigation navigation) => navigation.PushAsync(new ChangeLanguage());

        public virtual Task GoToServicePaymentAsync(Page currentPage) => Task.CompletedTask;

        public Task GoToDonateAsync(Page currentPage) =>
            PushWebPageWithCloseWarningAsync(currentPage, UserService.Instance.GetDonateUrl(), ResValues.DonatePageTitle, ResValues.ConfirmCloseDonationPageTitle, ResValues.ConfirmCloseDonationPage);

        /// <summary>
        /// Shows a web page whose closing the user confirms first.
        /// </summary>
        protected static Task PushWebPageWithCloseWarningAsync(Page currentPage, string url, string title, string warningTitle, string warningMessage)
        {
            var webPage = new DefaultWebViewPage(url, title);
            var closeConfirmed = false;
            // Runs on every attempt to close; closeConfirmed is captured per page, so each pushed
            // page keeps its own flag.
            webPage.Closing += async (sender, e) =>
            {
                // The PopAsync below raises Closing again; the flag lets that second pass through
                // instead of asking a second time.
                if (closeConfirmed) return;
                // Set before the first await, so the cancellation is in place when the event
                // returns, while the question is still open.
                e.Cancel = true;
                if (await webPage.DisplayAlert(warningTitle, warningMessage, ResValues.ConfirmYes, ResValues.ConfirmNo))
                {
                    closeConfirmed = true;
                    await webPage.Navigation.PopAsync();
                }
            };
            return currentPage.Navigation.PushAsync(webPage);
        }

        public void ClearPagesCache() => _pagesCache.Clear();
    }
}
