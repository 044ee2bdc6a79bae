/*
 * Shows a paged list of history entries of one kind, picked by the menu item that opens the page,
 * and lets the user delete an entry or start a new appointment from one. LoadCurrentHistory clears
 * the shared History collection, resets canLoadMore and runs LoadMoreItemsCommand with the list
 * view. LoadMoreItemsAsync asks HistoryService for the page after the items already shown, and
 * UpdateSearchResults appends them and switches between the list and the empty-state layout.
 * Paging stops once a request returns nothing, because canLoadMore is the command's CanExecute.
 */
using Pelnelio.Data.Doctor;
using Pelnelio.Models;
using Pelnelio.Services.History;
using Pelnelio.Services.Users;
using Pelnelio.ViewModels;
using Pelnelio.Views.Appointment;
using Pelnelio.Views.Helpers;
using Syncfusion.ListView.XForms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.History
{
    /// <summary>
    /// The history page for appointments
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HistoryPage : ContentPage
    {
        /// <summary>
        /// The page size of the search results when loading results.
        /// </summary>
        private const int SearchResultsPageSize = 10;

        /// <summary>
        /// Set once in the constructor from the menu item's Id. It chooses both the service query
        /// and the item type from _historyItemTypes.
        /// </summary>
        private readonly HistoryType _historyType;

        /// <summary>
        /// Gets the <see cref="Command"/> that is executed when loading more items.
        /// </summary>
        public Command<object> LoadMoreItemsCommand { get; set; }
        /// <summary>
        /// Gets the history items.
        /// </summary>
        public ObservableCollection<IHistoryItem> History { get; set; } = new ObservableCollection<IHistoryItem>();


        /// <summary>
        /// Gives the concrete item type that GetHistoryAsync receives for each history type. For
        /// Payments the choice depends on whether the authenticated user is a doctor, checked when
        /// the page is created. A history type missing here throws KeyNotFoundException on the
        /// lookup in LoadMoreItemsAsync.
        /// </summary>
        private readonly Dictionary<HistoryType, Type> _historyItemTypes = new Dictionary<HistoryType, Type>()
        {
            {HistoryType.Appointment, typeof(AppointmentHistoryViewModel) },
            {HistoryType.Videochat, typeof(VideochatHistoryItem) },
            {HistoryType.DoctorServices, typeof(DoctorServicesHistoryItem) },
            {HistoryType.Payments, App.AuthenticatedUser.User.IsDoctor() ? typeof(DoctorPaymentHistoryItem) : typeof(DoctorServicesHistoryItem) },
        };

        /// <summary>
        /// Feeds CanLoadMoreItems. It turns false after a page comes back empty and goes back to
        /// true on every reload.
        /// </summary>
        private bool canLoadMore = true;


        public HistoryPage(Models.HistoryMenuItem historyMenuItem)
        {
            // The page is its own binding source, so the markup can reach History and
            // LoadMoreItemsCommand.
            BindingContext = this;
            Title = historyMenuItem.Title;

            _historyType = historyMenuItem.Id.ToHistoryType();
            // Must exist before LoadCurrentHistory runs, because that method executes it.
            LoadMoreItemsCommand = new Command<object>(async x => await LoadMoreItemsAsync(x), x => CanLoadMoreItems(x));

            InitializeComponent();

            IsBusy = true;

            HistoryListView.ItemSize = 105;
            // The load is started but not awaited, so IsBusy is reset on the next line possibly
            // before the first page arrives.
            LoadCurrentHistory(false);
            IsBusy = false;
        }

        private void LoadCurrentHistory(bool b)
        {
            // Emptying History makes the next request start at offset 0.
            History.Clear();
            canLoadMore = true;
            HistoryListView.ItemsSource = History;
            LoadMoreItemsCommand.Execute(HistoryListView);
        }

        private bool CanLoadMoreItems(object obj)
        {
            return canLoadMore;
        }

        /// <summary>
        /// Loads more appointments when the end of the <see cref="ListView"/> has been reached.
        /// </summary>
        /// <param name="obj">The list view.</param>
        /// <returns>A task.</returns>
        private async System.Threading.Tasks.Task LoadMoreItemsAsync(object obj)
        {
            var listView = obj as SfListView;

            listView.IsBusy = true;

            // Query more items.	
            var lastItems = ((System.Collections.IEnumerable)listView.ItemsSource).Cast<IHistoryItem>().ToList();
            // The offset is the number of items the list view already holds. For example, after
            // two full pages the request skips 20 and asks for 10 more.
            MethodResult<IEnumerable<IHistoryItem>> result = await HistoryService.Instance.GetHistoryAsync(_historyType, _historyItemTypes[_historyType], lastItems.Count, SearchResultsPageSize);

            // On failure the service message is shown, or a generic one if it is empty. The
            // History menu item is then reset and the user is sent to the default page.
            if (result.Exception != null)
            {
                string message = string.IsNullOrEmpty(result.Exception.Message)
                    ? ResValues.Error_CannotLoadMessages : result.Exception.Message;

                await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
                App.AuthenticatedUser.GetUserHandler().ResetMenuItem(HomeMenuItemType.History);
                await App.AuthenticatedUser.GetUserHandler().GoToDefaultPageAsync(Navigation, false);

                listView.IsBusy = false;
                IsBusy = false;

                return;
            }

            // Only an empty page stops paging, so a short page such as 3 items still allows one
            // more request.
            canLoadMore = result.Result.Any();
            UpdateSearchResults(result.Result);

            listView.IsBusy = false;
        }

        private void UpdateSearchResults(IEnumerable<IHistoryItem> resultItems)
        {
            // The refresh range begins at the old last item. With 10 items and 10 new ones,
            // indexes 9 to 19 are refreshed; from empty it covers 0 to 9.
            int startIndex = History.Any()
                ? History.Count - 1
                : 0;

            foreach (IHistoryItem appointment in resultItems)
            {
                History.Add(appointment);
            }

            HistoryListView.RefreshListViewItem(startIndex, History.Count - 1, true);

            // The inner assignment shows NoHistoryLayout only when History is empty, and the list
            // view takes the opposite visibility.
            HistoryListView.IsVisible = !(NoHistoryLayout.IsVisible = !History.Any());
            IsBusy = false;
        }

        private async void DeleteMessageButton_Clicked(object sender, EventArgs e)
        {
            bool deleteAnswer = await DisplayAlert(
                ResValues.DeleteHistoryEntryTitle
                , ResValues.DeleteHistoryEntryConfirmationMessage
                , ResValues.ConfirmYes
                , ResValues.ConfirmNo);

            if (deleteAnswer)
            {
                IsBusy = true;
                // The entry comes from the data item of the ListViewItem that contains the pressed
                // button.
                IHistoryItem appointment = ((Element)sender).GetParent<ListViewItem>().GetDataItem<IHistoryItem>();
                MethodResult<bool> deleteResult = await HistoryService.Instance.RemoveHistoryAsync(appointment);
                // The delete counts as failed if the result is false or an exception was reported.
                if (!deleteResult.Result || deleteResult.Exception != null)
                {
                    await DisplayAlert(ResValues.ErrorLabel
                        , ResValues.DeleteHistory_Error, ResValues.ConfirmOK);
                }
                else
                {
                    // After a delete the whole list is reloaded from the first page instead of
                    // removing the one item.
                    LoadCurrentHistory(false);
                }

                IsBusy = false;
            }
        }

        private async void NewAppointmentButton_Clicked(object sender, EventArgs e)
        {
            // A new appointment needs a verified email.
            if (!App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
            {
                await DisplayAlert(
                        ResValues.Account_EmailNotConfirmed
                        , ResValues.Account_EmailNotConfirmedError
                        , ResValues.ConfirmOK);

                return;
            }

            IHistoryItem historyItem = ((Element)sender).GetParent<ListViewItem>().GetDataItem<IHistoryItem>();
            if (!historyItem.AllowNewAppointment)
            {
                await DisplayAlert(ResValues.ErrorCannotCreateAppointmentLabel
                    , ResValues.CannotCreateNewAppointment_DoctorAccountDisabled, ResValues.ConfirmOK);

                return;
            }

            // DoctorId is nullable, and .Value throws if it holds no value.
            MethodResult<DoctorEntity> doctor = await UserService.Instance.GetDoctorAsync(historyItem.DoctorId.Value);
            if (doctor.Exception == null && doctor.Result != null)
            {
                AppointmentType? appointmentType = await App.AskForAppointmentTypeAsync(doctor.Result);

                // When no appointment type comes back, nothing is pushed.
                if (appointmentType != null)
                    await Navigation.PushAsync(new Views.Appointment.NewAppointment(new DoctorDetailModel(doctor.Result, new RatingModel()), appointmentType));
            }
            else
            {
                // This branch also covers a missing doctor without an exception, in which case the
                // generic message is shown.
                await DisplayAlert(
                        ResValues.ErrorLabel
                        , string.IsNullOrEmpty(doctor.Exception?.Message) ? ResValues.CannotLoadDoctors : doctor.Exception.Message
                        , ResValues.ConfirmOK);

                return;
            }
        }
    }
}
