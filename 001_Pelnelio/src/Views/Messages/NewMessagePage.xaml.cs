/*
 * Builds a page that either composes a message or shows an existing one, depending on whether the
 * passed model already has text. The constructor fixes the mode, title, recipient label and
 * layout. Doctors starting a fresh message pick a patient, and the picker handler writes that
 * patient's id, name and email into the shared Message model. The button handler then either
 * validates and sends that model, or, in details mode, opens a second instance of this page in
 * answer mode and relays its send event.
 */
using System.Linq;
using Pelnelio.Languages;

namespace Pelnelio.Views.Messages {
	[global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class NewMessagePage : global::Xamarin.Forms.ContentPage {
		
		/// <summary>
		/// Set once in the constructor; controls which validation and recipient rules apply.
		/// </summary>
		private readonly bool _isAnswer;
		
		/// <summary>
		/// True when the incoming message text is null or empty, i.e. composing rather than
		/// viewing.
		/// </summary>
		private readonly bool _newMessageMode;
		
		public NewMessagePage (global::Pelnelio.Models.MessageModel message, bool isAnswer)
		{
			this.Message = message;
			// Set before InitializeComponent so XAML bindings such as Patients resolve against
			// this page.
			this.BindingContext = this;
			// Named controls are only assigned here, so every control access below must follow
			// this call.
			this.InitializeComponent ();
			this._isAnswer = isAnswer;
			this._newMessageMode = string.IsNullOrEmpty (this.Message.Message);
			base.Title = this._newMessageMode
				? isAnswer ? ResValues.Message_Answer : ResValues.Message_NewMessage
				: ResValues.Message_MessageDetails;
			this.MessageTextEditor.Text = this.Message.Message;
			this.MessageDate.Text = this.Message.DisplayDate;
			if (this.Message.Type == global::Pelnelio.Models.MessageType.Received) {
				// Example: viewing a received message (not new, not answer) matches the second
				// clause and shows Recipient; composing a non-answer on a received model shows
				// Sender.
				this.RecipientLabel.Text = this._newMessageMode & isAnswer || !this._newMessageMode && !isAnswer
					? this.Message.Recipient
					: this.Message.Sender;
			} else {
				// Both clauses require not being in new mode, so any existing message shows Sender
				// and any composed one shows Recipient.
				this.RecipientLabel.Text = !this._newMessageMode & isAnswer || !this._newMessageMode && !isAnswer
					? this.Message.Sender
					: this.Message.Recipient;
			}
			this.MessageTextEditor.IsEnabled = this._newMessageMode;
			this.SendMessageButton.Text = this._newMessageMode ? '\uf1d8' .ToString() : '\uF3E5' .ToString();
			this.PacienteLayout.IsVisible = false;
			// Casts MainPage to FlyoutPage, so this throws InvalidCastException under any other
			// root page; 100 units are kept free below the editor.
			this.MessageTextEditor.HeightRequest = this.MessageTextInputLayout.HeightRequest = (((global::Xamarin.Forms.FlyoutPage) global::Xamarin.Forms.Application.Current.MainPage).Detail.ContainerArea.Height - 100);
			if (this._newMessageMode && this.Message.Fk_Id_Paciente == default && App.AuthenticatedUser.User.IsDoctor () && !isAnswer) {
				this.PacienteLayout.IsVisible = true;
				// The editor loses exactly the picker's requested height so the two still fit the
				// same area.
				this.MessageTextEditor.HeightRequest = this.MessageTextInputLayout.HeightRequest -= this.PacienteLayout.HeightRequest;
				// Not awaited; the page shows while patients load in the background.
				this.LoadPatients ();
			}
			if (this._newMessageMode && !App.AuthenticatedUser.User.IsDoctor () && !isAnswer) {
				// The continuation runs off the UI thread, which is why the alert is marshalled
				// back to the main thread.
				global::Pelnelio.Services.Messages.MessageService.Instance.CheckMessageLimitRestrictionAsync (this.Message.Fk_Id_Doctor).ContinueWith (hasRestrictionTask => {
					if (hasRestrictionTask.Result.Result) {
						global::Xamarin.Forms.Device.BeginInvokeOnMainThread (() => this.DisplayAlert (ResValues.InformationLabel, ResValues.Message_LimitationWithoutAppointment, ResValues.ConfirmOK));
					}
				});
			}
		}
		
		public event global::System.EventHandler MessageSend;
		
		protected global::Pelnelio.Models.MessageModel Message { get; set; }
		
		public global::System.Collections.ObjectModel.ObservableCollection<global::Pelnelio.Data.Paciente.PacienteEntity> Patients { get; set; } = new global::System.Collections.ObjectModel.ObservableCollection<global::Pelnelio.Data.Paciente.PacienteEntity> ();
		
		private async void SendMessageButton_Clicked (object sender, global::System.EventArgs e)
		{
			if (!App.AuthenticatedUser.GetUserHandler ().IsEmailVerified ()) {
				await this.DisplayAlert (ResValues.Account_EmailNotConfirmed, ResValues.Account_EmailNotConfirmedError, ResValues.ConfirmOK);
				return;
			}
			if (this._newMessageMode) {
				// A doctor's non-answer message needs a chosen patient; the picker handler resets
				// Fk_Id_Paciente to 0 on a cleared selection, which this check catches.
				if (App.AuthenticatedUser.User.IsDoctor () && !this._isAnswer && (this.PacienteLayout.IsVisible && this.PacientePicker.SelectedItem == null || string.IsNullOrEmpty (this.Message.Recipient) || string.IsNullOrEmpty (this.Message.Email) || this.Message.Fk_Id_Paciente == default)) {
					await this.DisplayAlert (ResValues.SendMessage, ResValues.MessageSelectAPatientRecipient, ResValues.ConfirmOK);
					return;
				}
				if (string.IsNullOrEmpty (this.MessageTextEditor.Text)) {
					await this.DisplayAlert (ResValues.SendMessage, ResValues.MessageTextPlaceholder, ResValues.ConfirmOK);
					return;
				}
				// Same reference, not a copy: the page's own Message is changed by the next line.
				var newMessage = this.Message;
				newMessage.Message = global::Pelnelio.Views.Behaviors.PhoneValidationHelper.ReplacePhoneNumbers (this.MessageTextEditor.Text, " ");
				var sendResult = await global::Pelnelio.Services.Messages.MessageService.Instance.SendMessageAsync (newMessage, this._isAnswer);
				if (!sendResult.Result) {
					// Prefers the service's exception text and falls back to a generic message
					// when it is missing or empty.
					var errorMessage = !string.IsNullOrEmpty (sendResult.Exception?.Message)
						? sendResult.Exception.Message
						: ResValues.Error_CannotSendMessage;
					await this.DisplayAlert (ResValues.ErrorLabel, errorMessage, ResValues.ConfirmOK);
				} else {
					// Subscribers are notified before the keyboard hides and the modal closes.
					this.MessageSend?.Invoke (this, global::System.EventArgs.Empty);
					global::Xamarin.Forms.DependencyService.Get<IKeyboardHelper> ().HideKeyboard ();
					await this.Navigation.PopModalAsync ();
					global::Xamarin.Forms.DependencyService.Get<IToast> ().Show (ResValues.NewMessageSend_Success);
				}
				return;
			}
			// Details mode: for a received message Sender and Recipient are carried over as they
			// are, for any other type they are swapped.
			var newMessageModel = new global::Pelnelio.Models.MessageModel {
				Fk_Id_Paciente = this.Message.Fk_Id_Paciente,
				Fk_Id_Doctor = this.Message.Fk_Id_Doctor,
				Email = App.AuthenticatedUser.User.Email,
				Sender = this.Message.Type == global::Pelnelio.Models.MessageType.Received ? this.Message.Sender : this.Message.Recipient,
				Recipient = this.Message.Type == global::Pelnelio.Models.MessageType.Received ? this.Message.Recipient : this.Message.Sender,
				Date = System.DateTime.Now 
			};
			// A non-empty model text would put the child in details mode again; this model has
			// none, so it opens for composing.
			var newMessagePage = new NewMessagePage (newMessageModel, true);
			newMessagePage.MessageSend += this.NewMessagePage_MessageSend;
			newMessagePage.Content.BackgroundColor = newMessagePage.BackgroundColor = global::Xamarin.Forms.Color.White;
			await this.Navigation.PushModalAsync (new global::Xamarin.Forms.NavigationPage (newMessagePage));
		}
		
		/// <summary>
		/// Relays the reply page's send to this page's subscribers, keeping the reply page as
		/// sender, then closes a modal through this page's navigation.
		/// </summary>
		private async void NewMessagePage_MessageSend (object sender, global::System.EventArgs e)
		{
			this.MessageSend?.Invoke (sender, e);
			await this.Navigation.PopModalAsync ();
		}
		
		private async global::System.Threading.Tasks.Task LoadPatients ()
		{
			var patients = await global::Pelnelio.Services.Search.SearchService.Instance.GetPatientsForDoctorAsync ();
			// On a load failure the page cannot pick a recipient, so it shows an error and closes
			// itself.
			if (patients.Exception != null) {
				global::Xamarin.Forms.Device.BeginInvokeOnMainThread (async () => {
					await this.DisplayAlert (ResValues.ErrorLabel, ResValues.Error_CannotLoadPatients, ResValues.ConfirmOK);
					await this.Navigation.PopModalAsync ();
				});
				return;
			}
			
			global::Xamarin.Forms.Device.BeginInvokeOnMainThread (async () => {
				// Appends without clearing, which is enough because the constructor only calls
				// this once.
				foreach (var patient in patients.Result)
					this.Patients.Add (patient);
				
				this.PacientePicker.ItemsSource = this.Patients;
				this.PacientePicker.IsEnabled = true;
				// A doctor with no patients has nobody to write to, so the page is closed after a
				// toast.
				if (!this.Patients.Any ()) {
					global::Xamarin.Forms.DependencyService.Get<IToast> ().Show (ResValues.YouDontHaveAnyPatient);
					await this.Navigation.PopModalAsync ();
				}
			});
		}
		
		void PacientePicker_SelectedIndexChanged (object sender, global::System.EventArgs e)
		{
			var patient = this.PacientePicker.SelectedItem as global::Pelnelio.Data.Paciente.PacienteEntity;
			// A cleared selection yields id 0 and empty name and email rather than stale values.
			this.Message.Fk_Id_Paciente = patient?.Id ?? 0;
			this.RecipientLabel.Text = this.Message.Recipient = patient?.FullName ?? string.Empty;
			this.Message.Email = patient?.Email ?? string.Empty;
		}
		
		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			// Resize lets the on-screen keyboard shrink the window so the editor stays visible.
			global::Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust (global::Xamarin.Forms.Application.Current.On<global::Xamarin.Forms.PlatformConfiguration.Android> (), global::Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);
		}
		
		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();
			// The setting is application-wide, so Pan is restored when this page goes away.
			global::Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust (global::Xamarin.Forms.Application.Current.On<global::Xamarin.Forms.PlatformConfiguration.Android> (), global::Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Pan);
		}
		
		private async void CancelToolbarItem_Clicked (object sender, global::System.EventArgs e)
		{
			await this.Navigation.PopModalAsync ();
		}
	}
}
