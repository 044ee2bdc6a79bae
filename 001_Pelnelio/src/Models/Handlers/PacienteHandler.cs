/*
 * Defines the patient's role: its menu with Search as default, which chats a patient may finish,
 * and the pages its menu items open. Everything else, including AccountEnabled, which stays true
 * so no patient item is ever blocked, comes from UserHandlerBase.
 */
using System.Threading.Tasks;
using Pelnelio.Data.Core;
using Pelnelio.Views;
using Pelnelio.Views.Paciente;
using Pelnelio.Languages;
using Xamarin.Forms;

namespace Pelnelio.Models.Handlers
{
    public class PacienteHandler : UserHandlerBase
    {
        public static PacienteHandler Instance { get; } = new PacienteHandler();

        public override HomeMenuItemType DefaultMenuItem => HomeMenuItemType.Search;

        protected override HomeMenuItemType[] MenuItems => new[]
        {
            HomeMenuItemType.Search, HomeMenuItemType.MyDoctors, HomeMenuItemType.Chat, HomeMenuItemType.Inbox,
            HomeMenuItemType.History, HomeMenuItemType.Blog, HomeMenuItemType.Preferences, HomeMenuItemType.Support,
            HomeMenuItemType.Survey,
        };

        /// <summary>
        /// Checks the UserType value rather than the class; a null user gives null, which is not
        /// Paciente, so the result is false.
        /// </summary>
        public override bool CanHandle(UserEntityBase user) => user?.UserType == UserType.Paciente;

        public override Task GoToEditUserInformationAsync(INavigation currentPage) => currentPage.PushAsync(new PacienteAccount());

        /// <summary>Patients finish only their external chats.</summary>
        public override bool CanFinishChat(ChatType chatType) => chatType == ChatType.ChatExterno;

        protected override Page CreatePage(HomeMenuItemType menuItemType)
        {
            switch (menuItemType)
            {
                case HomeMenuItemType.Search: return new SearchDoctors();
                // The same page class as Search, started in MyDoctors mode; the false argument is
                // passed as given.
                case HomeMenuItemType.MyDoctors: return new SearchDoctors(SearchDoctors.SearchMode.MyDoctors, false);
                case HomeMenuItemType.Survey: return CreateWebPage(ResValues.SurveyUrlPatient, ResValues.HomeMenuItemType_Survey);
                default: return base.CreatePage(menuItemType);
            }
        }
    }
}
