/*
 * Shows a chat with one other user as a list that pages in earlier messages, polls for new ones
 * and shows when the other user is typing. The constructor loads the first page through
 * LoadMoreItemsCommand, then starts two loops that are not awaited: one polls the typing flag, the
 * other fetches new messages every 800 ms. Every batch, whether paged, polled or sent, goes
 * through UpdateSearchResults or SendMessageAsync, which both skip message Ids already in
 * Messages. While a send is in flight, isSendingMessage pauses the message poll. OnDisappearing
 * clears both loop flags once the chat's modal page has closed.
 */
using Pelnelio.Content;
using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.ViewModels;
using Pelnelio.Views.Appointment;
using Pelnelio.Views.Behaviors;
using Pelnelio.Views.Videocall;
using Plugin.SimpleAudioPlayer;
using Pelnelio.Languages;
using Syncfusion.ListView.XForms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views.Chat
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatPage : ContentPage
	{
		/// <summary>
		/// Used as the fetch size both for paging on load and for each poll.
		/// </summary>
		private const int SearchResultsPageSize = 50;
		/// <summary>
		/// Set for the length of SendMessageAsync so that LoadNewMessagesAsync skips its fetch and
		/// does not add the same message at the same moment.
		/// </summary>
		private bool isSendingMessage = false;
		private readonly ChatType _chatType;
		private readonly ISimpleAudioPlayer _simpleAudioPlayer;
		private readonly UserListItem _user;

		public ObservableCollection<ChatMessageViewModel> Messages { get; set; } = new ObservableCollection<ChatMessageViewModel>();
		/// <summary>
		/// Becomes false after a page comes back empty, which turns off LoadMoreItemsCommand
		/// through its CanExecute.
		/// </summary>
		private bool canLoadMore = true;
		public Command<object> LoadMoreItemsCommand { get; set; }
		public Command SendMessageCommand;

		/// <summary>
		/// Loop conditions for the two polls; cleared by OnDisappearing, or by the loop itself when
		/// no user is authenticated.
		/// </summary>
		private bool _loadOtherUserIsWritingAsync = true;
		private bool _loadNewMessagesAsync = true;
		private bool askingForIsOtherUserWritingAsync = false;
		/// <summary>
		/// The running SetIsWrittingAsync task; a new one starts only after this one completes.
		/// </summary>
		private Task lastWritting;

		public ChatPage(UserListItem user, ChatType chatType)
		{
			// XAML bindings to Messages and LoadMoreItemsCommand resolve against the page itself.
			BindingContext = this;
			// The command must exist before the list binds to it and before LoadCurrentMessages
			// executes it. Its CanExecute reads canLoadMore, so an empty page stops further paging.
			LoadMoreItemsCommand = new Command<object>(x => LoadMoreItems(x), x => CanLoadMoreItems());
			InitializeComponent();
			SendMessageCommand = new Command(async () => await SendMessageAsync());

			_user = user;
			_chatType = chatType;
			Title = _user.UserFullName;
			IsBusy = true;
			// The finish-chat button is shown only when the user handler allows it for this chat
			// type.
			FinishChatButton.IsVisible = App.AuthenticatedUser.GetUserHandler().CanFinishChat(_chatType);

			// Hide video call button if user is a doctor and the item is a chat with a pacient
			if (App.AuthenticatedUser.User.IsDoctor() && _chatType == ChatType.ChatExterno)
			{
				ToolbarItems.Remove(VideoCallToolbar);
			}
			// Hide New button if user is a doctor
			if (App.AuthenticatedUser.User.IsDoctor())
			{
				ToolbarItems.Remove(NewAppointmentToolbar);
			}
			// One player with the chat sound from an embedded resource is reused for incoming and
			// sent messages.
			_simpleAudioPlayer = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
			var audioFile = this.GetType().Assembly.GetManifestResourceStream(ContentReader.GetFilePath("SonidoDeChat1.mp3"));
			bool loadResult = _simpleAudioPlayer.Load(audioFile);


			// Fetches the first page at offset 0, because Messages was just cleared.
			LoadCurrentMessages();

			// Neither loop is awaited, so the constructor returns while both keep polling until
			// their flags are cleared.
			IsOtherUserWritingAsync();

			LoadNewMessagesAsync(false);

			// Cleared at once, because loading finishes later and UpdateSearchResults also clears
			// it.
			IsBusy = false;
		}

		/// <summary>
		/// Parses the argument as a user id and returns true unless it is this chat's partner; for
		/// example, "42" while chatting with user 42 gives false. A null string converts to 0, and
		/// a non-numeric one throws.
		/// </summary>
		public bool CustomPushCondition(string arguments)
		{
			var option = Convert.ToInt32(arguments);
			return option != _user?.UserId;
		}

		/// <summary>
		/// Resets paging: empties the list, re-enables loading and binds the list to Messages
		/// before the first fetch.
		/// </summary>
		private void LoadCurrentMessages()
		{
			Messages.Clear();
			canLoadMore = true;
			ChatMessages.ItemsSource = Messages;
			LoadMoreItemsCommand.Execute(ChatMessages);
		}
		private bool CanLoadMoreItems()
		{
			return canLoadMore;
		}
		/// <summary>
		/// The offset is the number of items already in the list, so with 50 loaded the next
		/// request is 50 items skipping 50. On a service error it shows the error and closes the
		/// modal chat.
		/// </summary>
		private async void LoadMoreItems(object obj)
		{
			var listView = obj as SfListView;
			listView.IsBusy = true;

			var lastItems = ((IEnumerable<ChatMessageViewModel>)listView.ItemsSource).ToList();

			var result = await Services.Chat.ChatService.Instance.GetMessagesAsync(SearchResultsPageSize, lastItems.Count, _user.UserId);
			if (result.Exception != null)
			{
				string message = string.IsNullOrEmpty(result.Exception.Message) ?
					ResValues.Error_CannotLoadMessages : result.Exception.Message;

				await this.DisplayAlert(ResValues.ErrorLabel, message, ResValues.ConfirmOK);
				await Navigation.PopModalAsync();
				listView.IsBusy = false;
				IsBusy = false;
				return;
			}
			// An empty page ends paging for good until LoadCurrentMessages runs again.
			canLoadMore = result.Result.Any();

			UpdateSearchResults(result.Result, false);

			//Set the load more data as completed after getting your data.
			listView.IsBusy = false;
		}

		/// <summary>
		/// Keeps only items whose Id is not yet in Messages, sorts that batch by SendDate and
		/// appends it after the existing rows. BeginInit and EndInit wrap the adds so the list
		/// refreshes once. With no new items nothing is scrolled, played or marked as viewed.
		/// </summary>
		private void UpdateSearchResults(IEnumerable<ChatMessageModel> resultItems, bool playSound)
		{
			List<ChatMessageViewModel> newMessages = new List<ChatMessageViewModel>();
			foreach (var item in resultItems)
			{
				if (!Messages.Any(x => x.Message.Id == item.Id))
				{
					newMessages.Add(
						new ChatMessageViewModel
						{
							Message = item,
							OtherUser = _user.User,
						});
				}
			}
			if (newMessages.Any())
			{
				ChatMessages.DataSource.BeginInit();
				foreach (var item in newMessages.OrderBy(x => x.Message.SendDate))
				{
					Messages.Add(item);
				}
				ChatMessages.DataSource.EndInit();
				ScrollToEnd();
				if (playSound)
				{
					_simpleAudioPlayer.Play();
				}
				// Marks the partner's messages as viewed; the call is not awaited.
				UpdateReadedAsync();
			}
			IsBusy = false;
		}

		private async Task UpdateReadedAsync()
		{
			await Services.Chat.ChatService.Instance.SetViewedMessagesAsync(_user.UserId);
		}
		/// <summary>
		/// Polls whether the partner is typing and shows IsWritingBorder to match. It waits 1000 ms
		/// while the partner is typing and 200 ms otherwise.
		/// </summary>
		private async void IsOtherUserWritingAsync()
		{
			while (_loadOtherUserIsWritingAsync)
			{
				// The current pass still makes its request; the loop ends at the next check.
				if (App.AuthenticatedUser == null) _loadOtherUserIsWritingAsync = false;

				if (askingForIsOtherUserWritingAsync) continue;

				askingForIsOtherUserWritingAsync = true;

				var isWritingResult = await Pelnelio.Services.Chat.ChatService.Instance.IsUserWritingAsync(_user.UserId);
				IsWritingBorder.IsVisible = isWritingResult.Result;

				askingForIsOtherUserWritingAsync = false;

				int delay = isWritingResult.Result ? 1000 : 200; // This no need to go faster... if one is writting it will not stop
				await Task.Delay(delay);
			}
		}
		/// <summary>
		/// Every 800 ms, unless a send is in progress, asks for messages at the current count as
		/// offset together with the date of the partner's latest message. With onlyOnce it stops
		/// after one fetch and leaves the loop flag set.
		/// </summary>
		private async Task LoadNewMessagesAsync(bool onlyOnce)
		{
			while (_loadNewMessagesAsync)
			{
				try
				{
					if (App.AuthenticatedUser == null) _loadNewMessagesAsync = false;

					if (!isSendingMessage)
					{
						var lastItems = this.Messages;

						// Get last message date from other user... If there is no messages from other user, there is no last date
						var lastOtherMessages = lastItems.Where(x => x.Message.SenderType == _user.User.UserType && (x.Message.Fk_Id_Doctor == _user.UserId || x.Message.Fk_Id_Paciente == _user.UserId));
						DateTime? lastOtherMessageDate = (!lastOtherMessages.Any()) ? null : (DateTime?)lastOtherMessages.Max(x => x.Message.SendDate);

						var newMessagesResult = await Services.Chat.ChatService.Instance.GetMessagesAsync(SearchResultsPageSize, lastItems.Count, _user.UserId, lastOtherMessageDate);

						if (newMessagesResult.Result != null)
						{
							UpdateSearchResults(newMessagesResult.Result, true);
						}
						if (onlyOnce)
						{
							_loadNewMessagesAsync = true;
							break;
						}
					}
					await Task.Delay(800);
				}
				catch (Exception ex)
				{
					// The error is tracked and the loop goes on, so one failed poll does not end
					// polling.
					Services.Analytics.Crashes.TrackError(ex, new Dictionary<string, string>
				{
					{ nameof(App.AuthenticatedUser), App.AuthenticatedUser?.Identity },
					{ "Action", nameof(LoadNewMessagesAsync) }
				});
				}
			}
		}

		private async void SendMessageButton_Clicked(object sender, EventArgs e)
		{
			await SendMessageAsync();
		}

		/// <summary>
		/// Blank text is ignored. The sender's role decides which of the two ids is the doctor and
		/// which is the patient. A non-zero result is the new message Id, which is stored on the
		/// local copy before it is added; zero shows a toast and keeps the typed text.
		/// </summary>
		private async Task SendMessageAsync()
		{
			if (String.IsNullOrWhiteSpace(NewMessageEntry.Text)) return;
			SendMessageButton.IsEnabled = false;

			ChatMessageModel newMessage = new ChatMessageModel
			{
				Fk_Id_Doctor = App.AuthenticatedUser.User.IsDoctor() ? App.AuthenticatedUser.UserId : _user.UserId,
				Fk_Id_Paciente = App.AuthenticatedUser.User.IsDoctor() ? _user.UserId : App.AuthenticatedUser.UserId,
				Message = this.NewMessageEntry.Text.ReplacePhoneNumbers(" "),
				SenderType = App.AuthenticatedUser.UserType,
				SendDate = DateTime.Now,
				RecipientStatus = MessageStatus.Nuevo,
				ChatType = _chatType
			};
			isSendingMessage = true;
			var result = await Services.Chat.ChatService.Instance.SendMessageAsync(newMessage);
			if (result.Result != 0)
			{
				Device.BeginInvokeOnMainThread(() => NewMessageEntry.Text = String.Empty);
				newMessage.Id = result.Result;
				// A poll that was already running may have brought the sent message first.
				if (!Messages.Any(x => x.Message.Id == newMessage.Id))
					Messages.Add(new ChatMessageViewModel
					{
						Message = newMessage,
						OtherUser = _user.User,
					});
				ScrollToEnd();
				_simpleAudioPlayer.Play();
			}
			else
			{
				DependencyService.Get<IToast>().Show(ResValues.Error_CannotSendMessage);
			}
			isSendingMessage = false;
			Device.BeginInvokeOnMainThread(() => SendMessageButton.IsEnabled = true);
		}

		/// <summary>
		/// While the user keeps typing, at most one writing signal runs at a time, so the service
		/// gets about one true/false pair every 3 seconds.
		/// </summary>
		private void NewMessageEntry_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (App.AuthenticatedUser != null)
			{
				if (lastWritting == null || lastWritting.IsCompleted)// start a new trhead only if last one has been closed
				{
					lastWritting = SetIsWrittingAsync();
				}
			}
		}

		/// <summary>
		/// Sets the typing flag for the partner, holds it for 3 seconds, then clears it.
		/// </summary>
		private async Task SetIsWrittingAsync()
		{
			await Pelnelio.Services.Chat.ChatService.Instance.SetUserWritingAsync(true, _user.UserId);
			await Task.Delay(3000);
			await Pelnelio.Services.Chat.ChatService.Instance.SetUserWritingAsync(false, _user.UserId);
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// On Android the window resizes for the keyboard while the chat is shown, and
			// OnDisappearing restores pan mode.
			Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Once the chat's modal page is closed, the writing and message polls end with it.
			if (!Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Contains(Parent))
				_loadOtherUserIsWritingAsync = _loadNewMessagesAsync = false;
			Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Pan);
		}

		private void ChatMessages_Loaded(object sender, ListViewLoadedEventArgs e)
		{
			ScrollToEnd();
		}

		/// <summary>
		/// Both branches scroll to a fixed offset of 2500 without animation, not to a row index.
		/// The scroll is queued on the main thread because it is also called from async
		/// continuations.
		/// </summary>
		private void ScrollToEnd()
		{
			// There is a bug with last message not displaying... some cells can be overlapped... There is not solution by Syncfusion plz see this bug https://help.syncfusion.com/cr/xamarinforms/SF-38388
			if (Device.RuntimePlatform == "macOS")
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					// For non android devices is enought with ScrollTo function and there is no overlapping problems
					ChatMessages.ScrollTo(2500, false); // Scroll to last item... Normally this would be ChatMessages.LayoutManager.ScrollToRowIndex(ChatMessages.DataSource.Items.Count - 1); but thats funciton is broken
				});
			}
			else
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					ChatMessages.ScrollTo(2500, false); // Scroll to last item... Normally this would be ChatMessages.LayoutManager.ScrollToRowIndex(ChatMessages.DataSource.Items.Count - 1); but thats funciton is broken
				});
			}
		}

		private async void CancelToolbarItem_Clicked(object sender, EventArgs e)
		{
			// Disabled while the modal closes so a second tap cannot pop twice.
			CancelToolbarItem.IsEnabled = false;
			await Navigation.PopModalAsync();
			CancelToolbarItem.IsEnabled = true;
		}
		/// <summary>
		/// Checks device support first; external chats get an information alert; any other chat
		/// type opens the video call as a modal page.
		/// </summary>
		private async void VideocallToolbarItem_Clicked(object sender, EventArgs e)
		{
			VideoCallToolbar.IsEnabled = false;
			if (!DependencyService.Get<IVideochatService>().IsCompatible())
			{
				await this.DisplayAlert(ResValues.IncompatibleTitle, ResValues.IncompatibleVideochatMessage, ResValues.ConfirmOK);
			}
			else if (_chatType == ChatType.ChatExterno)
			{
				await this.DisplayAlert(ResValues.InformationLabel, ResValues.VideocallNotAvailableForThisChatType, ResValues.ConfirmOK);
			}
			else
			{
				await this.Navigation.PushModalAsync(new Videochat(_user.UserId));
			}
			VideoCallToolbar.IsEnabled = true;
		}

		

		private async void NewAppointment_Clicked(object sender, EventArgs e)
		{
			await NewAppointmentAsync();
		}
		/// <summary>
		/// Requires a verified email. The toolbar item exists only for non-doctors, and the
		/// partner's DoctorResultItem supplies the doctor. Virtual chats need AceptaCitaVirtual and
		/// external chats need AceptaChatExterno; any other chat type does nothing.
		/// </summary>
		private async Task NewAppointmentAsync()
		{
			if (App.AuthenticatedUser.GetUserHandler().IsEmailVerified())
			{
				var doctor = _user.DoctorResultItem.Doctor;
				if (_chatType == ChatType.CitaVirtual)
				{
					if (!doctor.AceptaCitaVirtual)
						await this.DisplayAlert(ResValues.InformationLabel, ResValues.DoctorDoesNotAcceptVirtualChat, ResValues.ConfirmOK);
					else
					{
						DependencyService.Get<IToast>().Show(ResValues.NewVirtualAppointment);
						await Navigation.PushAsync(new NewAppointment(new DoctorDetailModel(doctor, new Models.RatingModel()), AppointmentType.Virtual));
					}
				}
				else if (_chatType == ChatType.ChatExterno)
				{
					if (!doctor.AceptaChatExterno)
					{
						await this.DisplayAlert(ResValues.InformationLabel, ResValues.DoctorDoesNotAcceptExternalChat, ResValues.ConfirmOK);
					}
					else
					{
						DependencyService.Get<IToast>().Show(ResValues.NewExternalChat);
						await Navigation.PushAsync(new NewAppointment(new DoctorDetailModel(doctor, new Models.RatingModel()), AppointmentType.ExternalChat));
					}
				}
			}
			else
			{
				await this.DisplayAlert(ResValues.Account_EmailNotConfirmed, ResValues.Account_EmailNotConfirmedError, ResValues.ConfirmOK);
			}

		}

		private async void FinishChatButton_Clicked(object sender, EventArgs e)
		{
			bool confirmResult = await DisplayAlert(ResValues.FinishChatConfirmation_Title, ResValues.FinishChatConfirmation_Message, ResValues.ConfirmYes, ResValues.ConfirmNo);
			if (confirmResult)
			{
				// The current user's role decides which id is the patient and which is the doctor,
				// the same way as in SendMessageAsync.
				int pacienteId = App.AuthenticatedUser.User.IsDoctor() ?
					this._user.UserId : App.AuthenticatedUser.UserId;
				int doctorId = App.AuthenticatedUser.User.IsDoctor() ?
					App.AuthenticatedUser.UserId : this._user.UserId;

				var result = await Services.Chat.ChatService.Instance.SetChatFinishedAsync(pacienteId, doctorId, this._chatType);
				if (result.Exception != null)
				{
					await this.DisplayAlert(ResValues.ErrorLabel, ResValues.FinishChatError_Message, ResValues.ConfirmOK);
				}
				else
				{
					DependencyService.Get<IToast>().Show(ResValues.FinishChatSuccess_Message);
					// Ending the chat also closes this modal page.
					await Navigation.PopModalAsync();
				}
			}
		}

		// Hide button as header
		private void FinishChatButton_BindingContextChanged(object sender, EventArgs e)
		{
			// Acts only when the button's parent is a HeaderItem: its background is made
			// transparent and it stops taking input.
			var parent = ((Xamarin.Forms.Button)sender).Parent;
			if (parent is HeaderItem)
			{
				var header = parent as HeaderItem;
				header.BackgroundColor = Color.Transparent;
				header.InputTransparent = true;
				header.ForceLayout();
			}
		}
	}
}
