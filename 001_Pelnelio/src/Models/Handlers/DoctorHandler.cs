/*
 * Defines the doctor's role: its menu, its default Chat page, the pages an account that is off may
 * still open, and navigation to account, documents and payment pages. Doctor-only checks read
 * flags from the signed-in DoctorEntity. Payment information is first fetched, then shown through
 * a web page whose closing the user must confirm, which UserHandlerBase provides.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Pelnelio.Data.Core;
using Pelnelio.Data.Doctor;
using Pelnelio.Services.Users;
using Pelnelio.Views;
using Pelnelio.Views.Doctor;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.Models.Handlers
{
    public class DoctorHandler : UserHandlerBase
    {
        public static DoctorHandler Instance { get; } = new DoctorHandler();

        /// <summary>
        /// The cast holds only while the signed-in user is a DoctorEntity, which CanHandle checks
        /// by type.
        /// </summary>
        private static DoctorEntity Doctor => (DoctorEntity)User;

        /// <summary>
        /// Chat is listed in MenuItems, which it must be, since LoadItemMenu returns null for items
        /// outside that list.
        /// </summary>
        public override HomeMenuItemType DefaultMenuItem => HomeMenuItemType.Chat;

        /// <summary>
        /// A new array is built on each read, so the order here is the doctor's menu order.
        /// </summary>
        protected override HomeMenuItemType[] MenuItems => new[]
        {
            HomeMenuItemType.Search, HomeMenuItemType.MyAgenda, HomeMenuItemType.DoctorDetails, HomeMenuItemType.Chat,
            HomeMenuItemType.Inbox, HomeMenuItemType.History, HomeMenuItemType.Blog, HomeMenuItemType.Preferences,
            HomeMenuItemType.Support, HomeMenuItemType.Survey,
        };

        /// <summary>While the account is off, a doctor keeps the account pages only.</summary>
        public override HomeMenuItemType[] DisabledAccountAccessibleMenuItems => new[]
        {
            HomeMenuItemType.DoctorDetails, HomeMenuItemType.Preferences, HomeMenuItemType.Support,
        };

        public override bool CanHandle(UserEntityBase user) => user is DoctorEntity;

        /// <summary>
        /// When this is false, IsItemDisabledForAccountStatus blocks every item outside the three
        /// listed above.
        /// </summary>
        public override bool AccountEnabled() => Doctor.CuentaActivada;

        public override Task GoToEditUserInformationAsync(INavigation currentPage) => currentPage.PushAsync(new DoctorAccount());

        public override Task GoToChatOptionsAsync(INavigation navigation) => navigation.PushAsync(new ChatOptions());

        public override bool MustValidatePayPalEmail() => !Doctor.EmailPayPalVerificado.ToBool();

        public override bool RequiresLicenseVerification() => !Doctor.IsCedulaVerificada;

        /// <summary>Doctors finish both kinds of chat.</summary>
        public override bool CanFinishChat(ChatType chatType) => true;

        public override Task GoToManageDocumentsAsync(INavigation navigation) => navigation.PushAsync(new Views.Documents.DoctorDocuments());

        public override async Task GoToPaymentInformationAsync(INavigation navigation)
        {
            var information = await UserService.Instance.GetDoctorPaymentInformationAsync();
            // Falls back to the app's current page when the navigation stack is empty.
            var currentPage = navigation.NavigationStack.LastOrDefault() ?? App.GetCurrentPage();
            // Only whether the fetch failed is used; on success the fetched data is not passed on,
            // since the web page loads its own URL.
            if (information.Exception != null)
                await currentPage.DisplayAlert(ResValues.ErrorLabel, ResValues.Error_LoadingPaymentInformation, ResValues.ConfirmOK);
            // As the payment-state refresh does: no second payment page over one that is showing.
            else if (App.GetCurrentPageType() != typeof(DefaultWebViewPage))
                await GoToServicePaymentAsync(currentPage);
        }

        public override Task GoToServicePaymentAsync(Page currentPage) =>
            PushWebPageWithCloseWarningAsync(currentPage, UserService.Instance.GetDoctorPaymentUrl(), ResValues.DoctorPaymentPageTitle, ResValues.ConfirmClosePaymentPageTitle, ResValues.ConfirmCloseDoctorPaymentPage);

        protected override Page CreatePage(HomeMenuItemType menuItemType)
        {
            switch (menuItemType)
            {
                case HomeMenuItemType.Search: return new SearchPatients();
                case HomeMenuItemType.MyAgenda: return new Views.Components.AbsentDayAppointment();
                // DoctorDetail receives null as its first argument and a model built from the
                // signed-in doctor.
                case HomeMenuItemType.DoctorDetails: return new DoctorDetail(null, new ViewModels.DoctorDetailModel(Doctor));
                case HomeMenuItemType.Survey: return CreateWebPage(ResValues.SurveyUrlDoctor, ResValues.HomeMenuItemType_Survey);
                // Chat, Inbox, History, Blog and Preferences come from the base; Support and any
                // other item not matched there get a NewMessagePage.
                default: return base.CreatePage(menuItemType);
            }
        }
    }
}
