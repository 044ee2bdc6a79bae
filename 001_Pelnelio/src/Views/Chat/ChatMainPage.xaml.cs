/*
 * Shows the signed-in user's chat contacts: patients for a doctor, doctors for anyone else. The
 * contacts are split into a virtual-appointment tab and an external-chat tab. Choosing a tab sets
 * _chatType, restyles the tab buttons and loads that tab's list. While the page is visible, a
 * background loop reloads the list every ten seconds until it is cancelled. Loaded entities become
 * UserListItem rows, which are applied to UsersCollection on the main thread inside a list batch.
 * Tapping a row checks the appointment status and opens a modal chat, and a patient's doctor
 * search can book an appointment or start an external chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Data.Doctor;
using Pelnelio.Data.Paciente;
using Pelnelio.Models;
using Pelnelio.ViewModels;
using Pelnelio.Views.Chat;
using Pelnelio.Views.Doctor;
using Pelnelio.Views.Appointment;
using Pelnelio.Services.Users;
using Pelnelio.Services.Chat;
using Pelnelio.Languages;

namespace Pelnelio.Views.Chat
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ChatMainPage : ContentPage
  {
    /// <summary>
    /// Controls the refresh loop; each RunLoadUsersAsync call replaces it, and OnDisappearing
    /// cancels and disposes it.
    /// </summary>
    private CancellationTokenSource _loadUsersCancellation;
    /// <summary>
    /// The cast holds only for a doctor; it is read only on the doctor branch of LoadUsersAsync.
    /// </summary>
    public DoctorEntity Doctor => (DoctorEntity)App.AuthenticatedUser.User;
    public bool IsCurrentUserDoctor => App.AuthenticatedUser.User.IsDoctor();
    public bool IsShowDoctorVisible => !IsCurrentUserDoctor;
    /// <summary>
    /// Condition of the refresh loop; the code shown only ever sets it to false, once the
    /// authenticated user is gone.
    /// </summary>
    private bool _loadUsersAsync = true;

    /// <summary>
    /// Marks each tab's first load; a doctor with that tab's service turned off is prompted only
    /// then, since every doctor pass clears the flag.
    /// </summary>
    private readonly Dictionary<ChatType, bool> _fisrtLoad = new()
    {
      { ChatType.ChatExterno, true },
      { ChatType.CitaVirtual, true }
    };
    /// <summary>
    /// Tab currently shown; it starts on virtual appointments and is read by loads, row building
    /// and chat start.
    /// </summary>
    private ChatType _chatType = ChatType.CitaVirtual;
    public UserListObservableCollection UsersCollection { get; set; } = new UserListObservableCollection();

    public ChatMainPage()
    {
      // The page binds to itself, so XAML bindings such as UsersCollection and IsShowDoctorVisible
      // read these properties.
      BindingContext = this;
      InitializeComponent();

      NoResultsLabel.Text = App.AuthenticatedUser.User.IsDoctor() ? ResValues.YouDontHaveAnyPatient : ResValues.YouDontHaveAnyDoctor;
      ExternalChatButton.Text = ResValues.ExternalChatChoice; 

      // Doctors lose the toolbar items, and with them the search item; patients are sent straight
      // to doctor search when the page opens.
      if (App.AuthenticatedUser.User.IsDoctor())
      {
        ToolbarItems.Clear();
        Title = ResValues.ChatPageTitleDr;
      }
      else
      {
        Search();
      }

      // Activates and loads the virtual tab on construction; the periodic refresh is started
      // separately, by OnAppearing.
      SetVirtualChatActiveAsync();
    }

    private async Task RunLoadUsersAsync()
    {
      // Re-enables the list, which ChatUsers_ItemTapped disables while a tap is handled.
      ChatUsers.IsEnabled = true;
      // A refresh loop still running stops before its source is replaced, so only one loop runs.
      if (_loadUsersCancellation != null && !_loadUsersCancellation.IsCancellationRequested)
        _loadUsersCancellation.Cancel();
      _loadUsersCancellation = new CancellationTokenSource();
      CancellationToken ct = _loadUsersCancellation.Token;
      // Runs on the thread pool: load, wait 10 s, then check the token. The delay takes no token,
      // so a cancel takes effect only after the current wait ends.
      var task = Task.Run(async () =>
      {
        ct.ThrowIfCancellationRequested();
        while (_loadUsersAsync)
        {
          // After sign-out this stops further passes, but the current pass still runs;
          // LoadUsersAsync then returns at once because there is no user.
          if (App.AuthenticatedUser == null) _loadUsersAsync = false;
          
          await LoadUsersAsync();
          await Task.Delay(10000);
          
          ct.ThrowIfCancellationRequested();
        }
      }, _loadUsersCancellation.Token);

      // Awaiting the loop surfaces the cancellation exception thrown by the token checks; this
      // catch swallows it, along with any other exception.
      try
      {
        await task;
      }
      catch
      {
        // Cancelled
      }
    }

    private async Task LoadUsersAsync()
    {
      List<UserListItem> result = new List<UserListItem>();
      // A pass for a tab the user has left meanwhile is dropped; the new tab loads its own list.
      var chatType = _chatType;

      // With no user, the pass returns without touching the list.
      if (App.AuthenticatedUser?.User == null)
      {
        return;
      }

      if (App.AuthenticatedUser.User.IsDoctor())
      {
        Models.MethodResult<System.Collections.Generic.IList<Pelnelio.Data.Paciente.PacienteEntity>> patientsResult = new Models.MethodResult<System.Collections.Generic.IList<Pelnelio.Data.Paciente.PacienteEntity>>();

        // Example: a doctor with AceptaChatExterno false opens the external tab for the first time
        // and gets an alert. Yes opens ChatOptions, Later leaves the list as it was, and later
        // passes skip the alert and load normally.
        if (_fisrtLoad[_chatType] && _chatType == ChatType.ChatExterno && !Doctor.AceptaChatExterno)
        {
          _fisrtLoad[_chatType] = false;
          await Device.InvokeOnMainThreadAsync(async () =>
          {
            if (await DisplayAlert(ResValues.InformationLabel, ResValues.ExternalChatIsDisabledMessage, ResValues.ConfirmYes, ResValues.ConfirmLater))
              await GoToChatOptionsAsync();
          });

          return;
        }

        if (_fisrtLoad[_chatType] && _chatType == ChatType.CitaVirtual && !Doctor.AceptaCitaVirtual)
        {
          _fisrtLoad[_chatType] = false;
          await Device.InvokeOnMainThreadAsync(async () =>
          {
            if (await DisplayAlert(ResValues.InformationLabel, ResValues.VirtualAppointmentIsDisabledMessage, ResValues.ConfirmYes, ResValues.ConfirmLater))
              await GoToChatOptionsAsync();
          });

          return;
        }

        // Clearing the flag on the normal path too means the prompt can never appear after the
        // first load.
        _fisrtLoad[_chatType] = false;
        patientsResult = await ChatService.Instance.GetPatientsForDoctorAsync(chatType);
        // The service call is awaited, so a tab switch during it makes this result stale, and it
        // is dropped.
        if (chatType != _chatType) return;

        // On failure the user sees an alert and is sent to the default page; IsBusy is reset in
        // case the alert path left it set.
        if (patientsResult.Exception != null)
        {
          await HandleExceptionAsync(patientsResult.Exception);
          Device.BeginInvokeOnMainThread(() => IsBusy = false);
          return;
        }

        // The fill step is passed as a delegate, so rows are built on the main thread inside the
        // list batch.
        UpdateUserList(result, () => FillUserListItems(result, patientsResult));
      }
      else
      {
        Models.MethodResult<System.Collections.Generic.IList<DoctorResultItem>> doctorsResult =
          await ChatService.Instance.GetDoctorsForPatientAsync(chatType);
        if (chatType != _chatType) return;

        if (doctorsResult.Exception != null)
        {
          await HandleExceptionAsync(doctorsResult.Exception);
          Device.BeginInvokeOnMainThread(() => IsBusy = false);
          return;
        }

        UpdateUserList(result, () => FillUserListItems(result, doctorsResult));
      }
    }

    private async Task GoToChatOptionsAsync()
    {
      IsBusy = false;
      await Navigation.PushAsync(new ChatOptions());
    }

    /// <summary>
    /// On the main thread and between BatchBegin and BatchCommit, it fills result, pushes it into
    /// the collection and toggles visibility, so the list redraws once.
    /// </summary>
    private void UpdateUserList(List<UserListItem> result, Action fillUserListItems)
    {
      Device.BeginInvokeOnMainThread(() =>
      {
        ChatUsers.BatchBegin();
        fillUserListItems();
        UsersCollection.UpdateItemsList(result);
        // The empty-state layout shows exactly when the collection is empty, and the list shows
        // otherwise. Example: zero patients gives label visible, list hidden.
        ChatUsers.IsVisible = !(NoResultsLayout.IsVisible = !UsersCollection.Any());
        ChatUsers.BatchCommit();
        IsBusy = false;
      });
    }

    private void FillUserListItems(List<UserListItem> result, Models.MethodResult<System.Collections.Generic.IList<Pelnelio.Data.Paciente.PacienteEntity>> patientsResult)
    {
      // A missing result adds no rows, so the collection is updated with an empty list and the
      // empty state appears.
      if (patientsResult?.Result == null) return;
        

      foreach (PacienteEntity user in patientsResult.Result)
      {
        ImageSource photoImage = UserService.Instance.GetCachedPhoto(user, true);

        UserListItem item = new UserListItem()
        {
          IsVisible = true,
          UserId = user.Id,
          User = user,
          ConnectionStatus = user.Conexionstatus.GetValueOrDefault(),
          ChatCount = user.ChatCount,
          UserFullName = user.FullName,
          ShortDescription = string.Format(ResValues.PacienteDescriptionFormat, user.Genero, UserService.Instance.GetAge(user)),
          PhotoImage = photoImage
        };

        // On the virtual tab the appointment status is prefixed, e.g. "Activo - " followed by the
        // gender and age text.
        if (_chatType == ChatType.CitaVirtual)
          item.ShortDescription = user.StatusCita + " - " + item.ShortDescription;

        result.Add(item);
      }
    }

    private void FillUserListItems(List<UserListItem>  result, Models.MethodResult<System.Collections.Generic.IList<DoctorResultItem>> doctorsResult)
    {
      // A null list adds no rows.
      if (doctorsResult.Result == null) return;

      foreach (DoctorResultItem item in doctorsResult.Result)
      {
        UserListItem itemRow = GetUserListItem(item);

        result.Add(itemRow);
      }
    }

    /// <summary>
    /// Public and shared with the search handler. The description depends on the tab: "status -
    /// specialties" on the virtual tab, specialties alone on the external tab.
    /// </summary>
    public UserListItem GetUserListItem(DoctorResultItem usr)
    {
      ImageSource photoImage = UserService.Instance.GetCachedPhoto(usr.Doctor, true);

      UserListItem itemRow = new UserListItem()
      {
        IsVisible = true,
        UserId = usr.Doctor.Id,
        User = usr.Doctor,
        DoctorResultItem = usr,
        ConnectionStatus = usr.Doctor.Conexionstatus.GetValueOrDefault(),
        ChatCount = usr.Doctor.ChatCount,
        UserFullName = usr.Doctor.FullName,
        ShortDescription = _chatType == ChatType.CitaVirtual ? $"{usr.Doctor.StatusCita} - {usr.Specialties}":usr.Specialties,
        PhotoImage = photoImage
      };

      return itemRow;
    }

    private async Task HandleExceptionAsync(Exception exception)
    {
      // Uses the exception's message, falling back to role-specific text only when that message is
      // empty.
      string message = string.IsNullOrEmpty(exception.Message)
        ? App.AuthenticatedUser.User.IsDoctor()
          ? ResValues.Error_CannotLoadPatients
          : ResValues.CannotLoadDoctors
        : exception.Message;

      await Device.InvokeOnMainThreadAsync(async () =>
      {
        await DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
        // After the alert the user leaves this page for their role's default page.
        await App.AuthenticatedUser.GetUserHandler().GoToDefaultPageAsync(Navigation, false);
        IsBusy = false;
      });
    }

    private async void ChatUsers_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
    {
      // Disabled until the chat start finishes, so a second tap can't start a second chat.
      ChatUsers.IsEnabled = false;
      object tappedObject = e.ItemData;

      if (tappedObject is UserListItem selectedUser)
      {
        await TryToStartNewChatAsync(selectedUser);
      }

      ChatUsers.IsEnabled = true;
    }

    private async Task TryToStartNewChatAsync(UserListItem selectedUser, bool fromSearch = false)
    {
      // A status that is null or "Activo" passes; any other status blocks the chat with an alert
      // titled for the current tab.
      if (_chatType==ChatType.CitaVirtual && selectedUser.User.StatusCita!=null && selectedUser.User.StatusCita!= "Activo")
      {
        await DisplayAlert(ResValues.ErrorCannotStartVirtualChatLabel, ResValues.ErrorCannotStartWaitingChatMessage, ResValues.ConfirmOK);
        return;
      }

      if (_chatType == ChatType.ChatExterno && selectedUser.User.StatusCita!=null && selectedUser.User.StatusCita!= "Activo")
      {
        await DisplayAlert(ResValues.ErrorCannotStartExternalChatLabel, ResValues.ErrorCannotStartWaitingChatMessage, ResValues.ConfirmOK);
        return;
      }

      // The non-short-circuit & evaluates both sides. Only a patient on the external tab who comes
      // from search books an external-chat appointment; everyone else goes to the chat page.
      if ((_chatType == ChatType.ChatExterno && !App.AuthenticatedUser.User.IsDoctor()) & fromSearch)
      {
        DependencyService.Get<IToast>().Show(ResValues.NewExternalChat);
        await Navigation.PushAsync(new NewAppointment(new DoctorDetailModel((DoctorEntity)selectedUser.User,new RatingModel()), AppointmentType.ExternalChat));
      }
      else
      {
        await GoToChatPageAsync(selectedUser);
      }
    }

    private async Task GoToChatPageAsync(UserListItem selectedUser)
    {
      await Device.InvokeOnMainThreadAsync(async () =>
      {
        // Restarts the refresh loop without awaiting it; this cancels the previous loop, and the
        // list keeps refreshing behind the modal chat.
        RunLoadUsersAsync();
        ChatPage chatPage = new ChatPage(selectedUser, _chatType);
        // Sets a white background on both the page and its content.
        chatPage.Content.BackgroundColor = chatPage.BackgroundColor = Color.White;

        await Navigation.PushModalAsync(new NavigationPage(chatPage));
      });
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();
      RunLoadUsersAsync();
    }

    /// <summary>
    /// Cancels the loop and disposes its source; the next OnAppearing creates a fresh source
    /// through RunLoadUsersAsync.
    /// </summary>
    protected override void OnDisappearing()
    {
      base.OnDisappearing();

      try
      {
        if (_loadUsersCancellation != null && !_loadUsersCancellation.IsCancellationRequested)
          _loadUsersCancellation?.Cancel();
      }
      catch (OperationCanceledException)
      {
      }
      finally
      {
        _loadUsersCancellation?.Dispose();
      }
    }

    private async void ExternalChatButton_Clicked(object sender, EventArgs e)
    {
      await SetExternalChatActiveAsync();
    }

    private async Task SetExternalChatActiveAsync()
    {
      await SetActiveButtonAsync(ExternalChatButton, ChatType.ChatExterno, B_ExternalChatButton);
    }

    private async void VirtualChatButton_Clicked(object sender, EventArgs e)
    {
      await SetVirtualChatActiveAsync();
    }

    private async Task SetVirtualChatActiveAsync()
    {
      await SetActiveButtonAsync(VirtualChatButton, ChatType.CitaVirtual, B_VirtualChatButton);
    }

    /// <summary>
    /// Both buttons are reset to the unselected style before the chosen one is highlighted.
    /// _chatType is set before the load, so this load and later loop passes use the new tab.
    /// </summary>
    private async Task SetActiveButtonAsync(Button activeButton, ChatType chatType, BoxView activeBoxView)
    {
      Device.BeginInvokeOnMainThread(() => IsBusy = true);

      //unselect
      VirtualChatButton.TextColor = ExternalChatButton.TextColor = Color.FromHex("#B2BABB");
      VirtualChatButton.BackgroundColor = ExternalChatButton.BackgroundColor = Color.White;
      VirtualChatButton.BorderColor = ExternalChatButton.BorderColor = Color.White;
      VirtualChatButton.BorderWidth = ExternalChatButton.BorderWidth = 1;
      VirtualChatButton.CornerRadius = ExternalChatButton.CornerRadius = 0;
      B_VirtualChatButton.Color = B_ExternalChatButton.Color = Color.White;
      //selec
      activeButton.BackgroundColor = Color.White;
      activeButton.TextColor = Color.FromHex("#30abd0");
      activeBoxView.Color = Color.FromHex("#30abd0");
      _chatType = chatType;
      //load async
      await LoadUsersAsync();
      Device.BeginInvokeOnMainThread(() => IsBusy = false);
    }

    public async Task Search()
    {
      IsBusy = true;

      // The last argument tells the search page whether the virtual tab is active.
      SearchDoctors searchDoctorPage = new SearchDoctors(SearchDoctors.SearchMode.Chat, false, _chatType == ChatType.CitaVirtual);
      searchDoctorPage.ShowInformationButton = true;
      // Selection in the search page is routed to SearchDoctorPage_DoctorSelected, which picks the
      // follow-up navigation.
      searchDoctorPage.DoctorSelected += SearchDoctorPage_DoctorSelected;
      searchDoctorPage.Content.BackgroundColor = 
      searchDoctorPage.BackgroundColor = Color.White;

      await Navigation.PushAsync(searchDoctorPage);
      IsBusy = false;
    }

    private async void SearchToolbarItem_Clicked(object sender, EventArgs e)
    {
      await Search();
    }

    private async void SearchDoctorPage_DoctorSelected(object sender, SearchDoctors.DoctorSelectedEventArgs e)
    {
      // PreventDefault is set before the first await, while the search page is still handling the
      // event.
      e.PreventDefault = true;
      IsBusy = true;

      UserListItem doctorListItem = GetUserListItem(e.SelectedDoctor.DoctorResultItem);
      
      // Only a user with a verified email can book or chat; anyone else gets an alert.
      if (App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
      {
        // Virtual and external-chat types open a NewAppointment of the same type. Any other type
        // pops the search page, switches to the external tab and calls TryToStartNewChatAsync with
        // fromSearch true, which for a patient books an external-chat appointment.
        if (e.AppointmentType == SearchDoctors.SearchAppointmentType.Virtual || e.AppointmentType == SearchDoctors.SearchAppointmentType.ExternalChat)
        {
          if(e.AppointmentType == SearchDoctors.SearchAppointmentType.Virtual)
            await Navigation.PushAsync(new NewAppointment(new DoctorDetailModel(doctorListItem.DoctorResultItem.Doctor, null), AppointmentType.Virtual));
          else
            await Navigation.PushAsync(new NewAppointment(new DoctorDetailModel(doctorListItem.DoctorResultItem.Doctor, null), AppointmentType.ExternalChat));
        }
        else
        {
          await Navigation.PopAsync();
          await SetExternalChatActiveAsync();
          await TryToStartNewChatAsync(doctorListItem,true);
        }
      }
      else
      {
        await DisplayAlert(
          ResValues.Account_EmailNotConfirmed,
          ResValues.Account_EmailNotConfirmedError,
          ResValues.ConfirmOK);
      }

      // Reset after every path, including the unverified-email alert.
      IsBusy = false;
    }
  }
}
