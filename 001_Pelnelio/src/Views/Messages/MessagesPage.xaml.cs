/*
 * Lists the signed-in user's received or sent messages and lets the user open, answer, delete or
 * start messages, book an appointment or view a doctor. Loading always begins in
 * LoadCurrentMessages, which empties the shared Messages collection and executes
 * LoadMoreItemsCommand. LoadMoreItems then asks MessageService for the next page, using the number
 * of items already shown as the offset, and UpdateSearchResults appends that page and switches
 * between the list and the empty view. The tab buttons set _messageType before reloading, and
 * canLoadMore turns false once a fetch comes back empty. Every message editor opened here raises
 * MessageSend, which reloads the current tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Pelnelio.Data.Doctor;
using Pelnelio.Models;
using Pelnelio.Services.Messages;
using Pelnelio.Services.Users;
using Pelnelio.ViewModels;
using Pelnelio.Views.Appointment;
using Pelnelio.Views.Components;
using Pelnelio.Views.Doctor;
using Pelnelio.Views.Helpers;
using Syncfusion.ListView.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.Messages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessagesPage : ContentPage
    {
        /// <summary>
        /// Selects which list is fetched and is passed to DeleteMessageAsync. The tab buttons
        /// change it, and LoadMoreItems compares it across its await to detect a tab switch.
        /// </summary>
        private MessageType _messageType;
        /// <summary>
        /// Count requested per fetch. Together with the offset from LoadMoreItems, the third fetch
        /// asks for 10 items after the 20 already shown.
        /// </summary>
        private const int SearchResultsPageSize = 10;

        /// <summary>
        /// Runs LoadMoreItems with a list view as its parameter, and its can-execute check returns
        /// canLoadMore.
        /// </summary>
        public Command<object> LoadMoreItemsCommand { get; set; }

        /// <summary>
        /// Items source of MessagesListView. It is cleared on every reload and grows one page at a
        /// time.
        /// </summary>
        public ObservableCollection<MessageModel> Messages { get; set; } = new ObservableCollection<MessageModel>();

        /// <summary>
        /// Reset to true by each reload and set to false when a fetch returns no items, which stops
        /// further paging.
        /// </summary>
        private bool canLoadMore = true;

        public MessagesPage()
        {
            _messageType = MessageType.Received;
            // Set before InitializeComponent, so the XAML bindings resolve against this page's own
            // properties such as LoadMoreItemsCommand.
            BindingContext = this;
            // The command must exist before the list binds to it and before LoadCurrentMessages,
            // which executes it directly.
            LoadMoreItemsCommand = new Command<object>(x => LoadMoreItems(x), x => CanLoadMoreItems(x));
            InitializeComponent();
            // Highlights the received tab to match the initial _messageType.
            SetActiveButton(ReceivedMessagesButton, B_ReceivedMessagesButton);
            IsBusy = true;
            ToolbarItems.Clear();
            // Doctors get a toolbar info button with the same notice, and the notice also pops up
            // by itself on the app's very first launch.
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                var infoItem = new FontIconToolbarItem { FontIcon = "\uF05A", FontColor = AppColors.PrimaryColor };
                infoItem.Clicked += (sender, e) => DisplayAlert(ResValues.InformationLabel, ResValues.Messages_DoctorInformationMessage, ResValues.ConfirmOK);
                ToolbarItems.Add(infoItem);
                if (VersionTracking.IsFirstLaunchEver)
                {
                    DisplayAlert(ResValues.InformationLabel, ResValues.Messages_DoctorInformationMessage, ResValues.ConfirmOK);
                }
            }
            LoadCurrentMessages(false);
            // LoadMoreItems is async void, so the command returns at its first await and this
            // clears the page's busy flag before data arrives. The list view's own IsBusy covers
            // the fetch.
            IsBusy = false;
        }

        private void LoadCurrentMessages(bool optionChanged)
        {
            // Clearing first makes the next fetch's offset 0, and resetting canLoadMore reopens
            // paging that an earlier empty page had stopped.
            Messages.Clear();
            canLoadMore = true;
            MessagesListView.ItemsSource = Messages;
            LoadMoreItemsCommand.Execute(MessagesListView);
        }

        private bool CanLoadMoreItems(object sender)
        {
            return canLoadMore;
        }

        private async void LoadMoreItems(object obj)
        {
            // In this page the command is executed with MessagesListView as its parameter.
            var listView = obj as SfListView;
            listView.IsBusy = true;
            // The offset is the count of items already in the source. A null source counts as
            // empty, so the fetch starts at 0.
            var lastItems = ((IEnumerable<MessageModel>)listView.ItemsSource ?? Enumerable.Empty<MessageModel>()).ToList();
            // Captured before the await so the result can be matched to the tab that asked for it.
            var messageType = _messageType;
            var result = await MessageService.Instance.GetMessagesAsync(SearchResultsPageSize, lastItems.Count, messageType, null);
            // A page of a tab the user has left is dropped; the new tab's own load fills the list.
            if (messageType != _messageType) return;
            // On a failed fetch the user sees the exception text, or a generic message if it is
            // empty, and is then sent to their default page.
            if (result.Exception != null)
            {
                string message = string.IsNullOrEmpty(result.Exception.Message) ? ResValues.Error_CannotLoadMessages : result.Exception.Message;
                await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
                await App.AuthenticatedUser.GetUserHandler().GoToDefaultPageAsync(Navigation, false);
                listView.IsBusy = false;
                IsBusy = false;
                return;
            }
            // Only an empty page ends paging. With 23 messages the fetches return 10, 10, 3 and
            // then 0, and only that last one sets canLoadMore to false.
            canLoadMore = result.Result.Any();
            UpdateSearchResults(result.Result);
            listView.IsBusy = false;
        }

        /// <summary>
        /// Appends a fetched page. The empty-state layout shows only while the collection is still
        /// empty after the append, and the list is shown otherwise.
        /// </summary>
        private void UpdateSearchResults(IEnumerable<MessageModel> resultItems)
        {
            foreach (var item in resultItems)
            {
                Messages.Add(item);
            }
            MessagesListView.ItemsSource = Messages;
            NoMessagesLayout.IsVisible = !Messages.Any();
            MessagesListView.IsVisible = !NoMessagesLayout.IsVisible;
            IsBusy = false;
        }

        /// <summary>
        /// Opens the tapped message in a modal editor wrapped in a NavigationPage, then clears the
        /// selection once the push completes.
        /// </summary>
        private async void MessagesListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (!(e.ItemData is MessageModel message)) return;
            var newMessagePage = new NewMessagePage(message, false);
            newMessagePage.Content.BackgroundColor = newMessagePage.BackgroundColor = Color.White;
            newMessagePage.MessageSend += NewMessagePage_MessageSend;
            await Navigation.PushModalAsync(new NavigationPage(newMessagePage));
            MessagesListView.SelectedItem = null;
        }

        private void NewMessagePage_MessageSend(object sender, EventArgs e)
        {
            LoadCurrentMessages(false);
        }

        /// <summary>
        /// Requires a verified email. A doctor gets an editor with only their id and the current
        /// time filled in, while a patient must first pick a doctor.
        /// </summary>
        private async void NewMessageButton_Clicked(object sender, EventArgs e)
        {
            if (!App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
            {
                await DisplayAlert(ResValues.Account_EmailNotConfirmed, ResValues.Account_EmailNotConfirmedError, ResValues.ConfirmOK);
                return;
            }
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                IsBusy = true;
                var newMessageModel = new MessageModel { Fk_Id_Doctor = App.AuthenticatedUser.User.Id, Date = DateTime.Now };
                var newMessagePage = new NewMessagePage(newMessageModel, false);
                newMessagePage.Content.BackgroundColor = newMessagePage.BackgroundColor = Color.White;
                newMessagePage.MessageSend += NewMessagePage_MessageSend;
                await Navigation.PushModalAsync(new NavigationPage(newMessagePage));
                IsBusy = false;
            }
            else
            {
                await NewPatientMessageAsync();
            }
        }

        /// <summary>
        /// A null or empty answer, or the cancel text, leaves without opening anything. The "my
        /// doctors" choice maps to MyDoctors and any other choice to Full.
        /// </summary>
        private async Task NewPatientMessageAsync()
        {
            string searchDoctorType = await DisplayActionSheet(ResValues.SearchDoctorTypeTitle, ResValues.ConfirmCancel, null, ResValues.SearchDoctorType_MyDoctors, ResValues.SearchDoctorType_SearchOther);
            if (string.IsNullOrEmpty(searchDoctorType) || searchDoctorType == ResValues.ConfirmCancel) return;
            IsBusy = true;
            var searchMode = searchDoctorType == ResValues.SearchDoctorType_MyDoctors ? SearchDoctors.SearchMode.MyDoctors : SearchDoctors.SearchMode.Full;
            var doctorDetailPage = new SearchDoctors(searchMode, true, true);
            doctorDetailPage.Content.BackgroundColor = doctorDetailPage.BackgroundColor = Color.White;
            // The chosen doctor comes back through DoctorDetailPage_DoctorSelected, which opens
            // the editor.
            doctorDetailPage.DoctorSelected += DoctorDetailPage_DoctorSelected;
            await Navigation.PushModalAsync(doctorDetailPage);
            IsBusy = false;
        }

        private async void DeleteMessageButton_Clicked(object sender, EventArgs e)
        {
            bool deleteAnswer = await DisplayAlert(ResValues.DeleteMessageTitle, ResValues.DeleteMessageConfirmationMessage, ResValues.ConfirmYes, ResValues.ConfirmNo);
            if (deleteAnswer)
            {
                IsBusy = true;
                // The message is found by walking up from the tapped button to its ListViewItem
                // and reading that row's data item.
                int messageId = ListViewHelper.GetDataItem<MessageModel>(ListViewHelper.GetParent<ListViewItem>((Element)sender)).Id;
                // The current tab type is passed along with the id, so the delete applies to the
                // list being viewed.
                var deleteResult = await MessageService.Instance.DeleteMessageAsync(messageId, _messageType);
                // A false result and an exception are treated alike as failure. Only a success
                // reloads the list.
                if (!deleteResult.Result || deleteResult.Exception != null)
                {
                    await DisplayAlert(ResValues.ErrorLabel, ResValues.DeleteMessage_Error, ResValues.ConfirmOK);
                }
                else
                {
                    LoadCurrentMessages(false);
                }
                IsBusy = false;
            }
        }

        private async void DoctorDetailPage_DoctorSelected(object sender, SearchDoctors.DoctorSelectedEventArgs e)
        {
            // Sets PreventDefault on the event args, and this handler then closes the search modal
            // itself before opening the editor.
            e.PreventDefault = true;
            IsBusy = true;
            await Navigation.PopModalAsync();
            // The new message links the current patient to the chosen doctor and uses that
            // doctor's email and name.
            var newMessageModel = new MessageModel
            {
                Fk_Id_Paciente = App.AuthenticatedUser.User.Id,
                Fk_Id_Doctor = e.SelectedDoctor.DoctorResultItem.Doctor.Id,
                Email = e.SelectedDoctor.DoctorResultItem.Email,
                Sender = App.AuthenticatedUser.User.FullName,
                Recipient = e.SelectedDoctor.UserFullName,
                Date = DateTime.Now
            };
            var newMessagePage = new NewMessagePage(newMessageModel, false);
            newMessagePage.Content.BackgroundColor = newMessagePage.BackgroundColor = Color.White;
            newMessagePage.MessageSend += NewMessagePage_MessageSend;
            await Navigation.PushModalAsync(new NavigationPage(newMessagePage));
            IsBusy = false;
        }

        private void ReceivedMessagesButton_Clicked(object sender, EventArgs e)
        {
            // Each tab handler sets the type first, because LoadCurrentMessages fetches using
            // _messageType.
            _messageType = MessageType.Received;
            SetActiveButton(ReceivedMessagesButton, B_ReceivedMessagesButton);
            LoadCurrentMessages(true);
        }

        private void SentMessagesButton_Clicked(object sender, EventArgs e)
        {
            _messageType = MessageType.Sent;
            SetActiveButton(SentMessagesButton, B_SentMessagesButton);
            LoadCurrentMessages(true);
        }

        /// <summary>
        /// Resets both tab buttons and both underline boxes to the inactive look, then colours only
        /// the given button and box, so exactly one tab appears selected.
        /// </summary>
        private void SetActiveButton(Button activeButton, BoxView activeBoxView)
        {
            SentMessagesButton.TextColor = ReceivedMessagesButton.TextColor = Color.FromHex("#B2BABB");
            SentMessagesButton.BackgroundColor = ReceivedMessagesButton.BackgroundColor = Color.White;
            SentMessagesButton.BorderColor = ReceivedMessagesButton.BorderColor = Color.White;
            SentMessagesButton.BorderWidth = ReceivedMessagesButton.BorderWidth = 0;
            SentMessagesButton.CornerRadius = ReceivedMessagesButton.CornerRadius = 0;
            B_ReceivedMessagesButton.Color = B_SentMessagesButton.Color = Color.White;
            activeButton.BackgroundColor = Color.White;
            activeButton.TextColor = Color.FromHex("#30abd0");
            activeBoxView.Color = Color.FromHex("#30abd0");
        }

        private async void AnswerMessageButton_Clicked(object sender, EventArgs e)
        {
            if (!App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
            {
                await DisplayAlert(ResValues.Account_EmailNotConfirmed, ResValues.Account_EmailNotConfirmedError, ResValues.ConfirmOK);
                return;
            }
            var originalMessageModel = ListViewHelper.GetDataItem<MessageModel>(ListViewHelper.GetParent<ListViewItem>((Element)sender));
            // Patients cannot answer a message when its CuentaActivada flag is false. Doctors are
            // never blocked by this check.
            if (!App.AuthenticatedUser.User.IsDoctor() && !originalMessageModel.CuentaActivada)
            {
                // The wording follows the doctor's gender; male is the default when the doctor
                // cannot be loaded.
                string message = (await UserService.Instance.GetDoctorAsync(originalMessageModel.Fk_Id_Doctor)).Result?.IsMale() ?? true
                    ? ResValues.CannotAsnwer_DoctorMale_NotAvailable
                    : ResValues.CannotAsnwer_DoctorFemale_NotAvailable;
                await DisplayAlert(ResValues.CannotAnswer_Title, message, ResValues.ConfirmOK);
                return;
            }
            // The reply keeps the original patient and doctor ids and recipient, but takes its
            // email and sender name from the current user.
            var newMessageModel = new MessageModel
            {
                Fk_Id_Paciente = originalMessageModel.Fk_Id_Paciente,
                Fk_Id_Doctor = originalMessageModel.Fk_Id_Doctor,
                Recipient = originalMessageModel.Recipient,
                Email = App.AuthenticatedUser.User.Email,
                Sender = App.AuthenticatedUser.User.FullName,
                Date = DateTime.Now
            };
            // Unlike every other editor opened here, this one is constructed with true as its
            // second argument.
            var newMessagePage = new NewMessagePage(newMessageModel, true);
            newMessagePage.MessageSend += NewMessagePage_MessageSend;
            newMessagePage.Content.BackgroundColor = newMessagePage.BackgroundColor = Color.White;
            await Navigation.PushModalAsync(new NavigationPage(newMessagePage));
        }

        /// <summary>
        /// Booking requires a verified email and a row whose AllowNewAppointment is true, and the
        /// doctor must load without error.
        /// </summary>
        private async void NewAppointmentButton_Clicked(object sender, EventArgs e)
        {
            if (App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
            {
                var historyItem = ListViewHelper.GetDataItem<MessageModel>(ListViewHelper.GetParent<ListViewItem>((Element)sender));
                if (!historyItem.AllowNewAppointment)
                {
                    await DisplayAlert(ResValues.ErrorCannotCreateAppointmentLabel, ResValues.CannotCreateNewAppointment_DoctorAccountDisabled, ResValues.ConfirmOK);
                    return;
                }
                var doctor = await UserService.Instance.GetDoctorAsync(historyItem.Fk_Id_Doctor);
                if (doctor.Exception == null && doctor.Result != null)
                {
                    // A null type means the user made no choice, so no appointment page is pushed.
                    AppointmentType? appointmentType = await App.AskForAppointmentTypeAsync(doctor.Result);
                    if (appointmentType.HasValue)
                        await Navigation.PushAsync(new NewAppointment(new DoctorDetailModel(doctor.Result, new RatingModel()), appointmentType.Value));
                }
                else
                {
                    // Shows the exception text if there is one, otherwise a generic message, which
                    // also covers a null doctor without an exception.
                    await DisplayAlert(ResValues.ErrorLabel, string.IsNullOrEmpty(doctor.Exception?.Message) ? ResValues.CannotLoadDoctors : doctor.Exception.Message, ResValues.ConfirmOK);
                }
            }
            else
            {
                await DisplayAlert(ResValues.Account_EmailNotConfirmed, ResValues.Account_EmailNotConfirmedError, ResValues.ConfirmOK);
            }
        }

        /// <summary>
        /// Loads the row's doctor and opens their detail page, or reports the load error.
        /// </summary>
        private async void ShowDoctorPage_Clicked(object sender, EventArgs e)
        {
            IsBusy = true;
            var historyItem = ListViewHelper.GetDataItem<MessageModel>(ListViewHelper.GetParent<ListViewItem>((Element)sender));
            var doctor = await UserService.Instance.GetDoctorAsync(historyItem.Fk_Id_Doctor);
            if (doctor.Exception == null && doctor.Result != null)
            {
                var doctorDetailPage = new DoctorDetail(null, new DoctorDetailModel(doctor.Result, new RatingModel())) { IsBusy = true };
                // Pushed onto the root page's detail navigation stack rather than this page's own
                // Navigation.
                await App.RootPage.Detail.Navigation.PushAsync(doctorDetailPage);
            }
            else
            {
                await DisplayAlert(ResValues.ErrorLabel, string.IsNullOrEmpty(doctor.Exception?.Message) ? ResValues.CannotLoadDoctors : doctor.Exception.Message, ResValues.ConfirmOK);
            }
            IsBusy = false;
        }
    }
}
