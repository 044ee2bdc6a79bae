/*
 * Lets a doctor pick which consultation channels to offer, set a price for each, see a 10%
 * commission beside each price, and save the result through UserService. The channels are the
 * external chat, the virtual appointment, the physical appointment and the separate
 * EnablePhysicalAppointment switch. The constructor starts LoadOptionsAsync, which fetches the
 * stored options and fills the switches, prices and both specialty pickers. It also turns off any
 * channel that CanEnablePaymentOption rejects. The Toggled handlers keep one of the three main
 * channel switches on through ValidateSwitch, re-check payment eligibility and show or hide the
 * matching panels.
 */
using Pelnelio.Data.Doctor;
using Pelnelio.Models;
using Pelnelio.Services.Users;
using Pelnelio.Languages;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views.Doctor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatOptions : ContentPage
    {
        /// <summary>
        /// Options loaded from the server; LoadSpecialties reads TipoDeConsulta and
        /// TipoDeConsultaCitaVirtual from it and skips selection while it is null.
        /// </summary>
        private DoctorChatOptions _chatOptions;
        /// <summary>
        /// Fixed culture for both parsing and printing prices, so "." is the decimal separator
        /// whatever the device culture is.
        /// </summary>
        private CultureInfo _ci = new CultureInfo("en-US");

        public ChatOptions()
        {
            InitializeComponent();

            // Which of the two resource hints each price field shows depends on
            // Doctor.IsAceptaDivisaPayPal.
            VirtualChatPriceInputLayout.Hint = Doctor.IsAceptaDivisaPayPal ? ResValues.ChatOptions_VirtualPrice : ResValues.ChatOptions_VirtualPriceUSD;
            ExternalChatPriceInputLayout.Hint = Doctor.IsAceptaDivisaPayPal ? ResValues.ChatOptions_ExternalPrice : ResValues.ChatOptions_ExternalPriceUSD;
            // Not awaited, so the constructor returns and the page can appear before the options
            // arrive.
            LoadOptionsAsync();
        }

        /// <summary>
        /// Shared by both the Specialty and VirtualChatSpecialty pickers.
        /// </summary>
        public ObservableCollection<SimpleItemModelString> Specialties { get; set; } = new ObservableCollection<SimpleItemModelString>();

        /// <summary>
        /// Casts the signed-in user on every access; a user that is not a DoctorEntity makes the
        /// cast throw.
        /// </summary>
        private DoctorEntity Doctor => (DoctorEntity)App.AuthenticatedUser.User;

        private async Task LoadOptionsAsync()
        {
            IsBusy = true;

            var options = await UserService.Instance.GetDoctorChatOptionsAsync();

            if (options.Exception != null)
            {
                // On a load failure the user sees an error and is sent to the default page instead
                // of editing an empty form.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotLoadChatOptions, ResValues.ConfirmOK);
                    await App.AuthenticatedUser.GetUserHandler().GoToDefaultPageAsync(Navigation);
                });
                return;
            }

            _chatOptions = options.Result;
            // Setting IsToggled can raise the switch's Toggled handler, so the handlers below may
            // already run during loading.
            Enable_PhysicalAppointment.IsToggled = PhysicalAppointment.IsVisible = _chatOptions.AdmiteCitaFisica.ToBool();
            // A channel stored as enabled is shown off when the doctor cannot take payments now;
            // CanEnablePaymentOption may show an alert for each such channel.
            if (_chatOptions.AdmiteChatExterno.ToBool() && !await CanEnablePaymentOption(EnableExternalChat))
            {
                EnableExternalChat.IsToggled = false;
            }
            else
            {
                EnableExternalChat.IsToggled = _chatOptions.AdmiteChatExterno.ToBool();
            }
            if (_chatOptions.AdmiteCitaVirtual.ToBool() && !await CanEnablePaymentOption(EnableVirtualAppointment))
            {
                EnableVirtualAppointment.IsToggled = false;
            }
            else
            {
                EnableVirtualAppointment.IsToggled = _chatOptions.AdmiteCitaVirtual.ToBool();
            }
            // The EnablePhysicalAppointment switch and its panel exist only for doctors with
            // IsAceptaDivisaPayPal; for others that switch is left as it was and never read at
            // save time.
            EnablePhysicalAppointmentLayout.IsVisible = PhysicalAppointmentOptions.IsVisible = Doctor.IsAceptaDivisaPayPal;
            if (EnablePhysicalAppointmentLayout.IsVisible)
            {
                if (_chatOptions.AdmiteCitaFisicaConPayPal.ToBool() && !await CanEnablePaymentOption(EnablePhysicalAppointment))
                {
                    EnablePhysicalAppointment.IsToggled = false;
                }
                else
                {
                    EnablePhysicalAppointment.IsToggled = _chatOptions.AdmiteCitaFisicaConPayPal.ToBool();
                }
            }

            // Math.Round uses banker's rounding by default: 12.345 shows as 12.34 and 12.355 as
            // 12.36.
            VirtualChatPrice.Text = Math.Round(_chatOptions.PrecioDeCitaVirtual, 2).ToString(_ci);
            ExternalChatPrice.Text = Math.Round(_chatOptions.PrecioDeChat, 2).ToString(_ci);

            // Called directly because setting IsToggled to an unchanged value raises no Toggled
            // event, and ExternalChatOptions visibility would otherwise not be set.
            HandleExternalChatEnabledChange();
            LoadVirtualPriceCommission();
            // Also sets PhysicalAppointmentOptions visibility from the switch, replacing the value
            // set above.
            LoadPhysicalAppointmentComission();
            LoadPhysicalAppointmentPrice(_chatOptions.PrecioDeCitaFisica);
            LoadSpecialties();
            IsBusy = false;
        }

        /// <summary>
        /// Checks only the three main channel switches. If all are off, it turns the passed switch
        /// back on and returns false. The alert is not awaited.
        /// </summary>
        private bool ValidateSwitch(Switch _switch)
        {
            if (!Enable_PhysicalAppointment.IsToggled && !EnableVirtualAppointment.IsToggled && !EnableExternalChat.IsToggled)
            {
                _switch.IsToggled = true;
                DisplayAlert(ResValues.InformationLabel, ResValues.Error_CannotDisabledSwitch, ResValues.ConfirmOK);
                return false;
            }
            return true;
        }

        private async void SaveToolbarItem_Clicked(object sender, EventArgs e)
        {
            IsBusy = true;
            // Text that does not parse becomes 0 through ToPrice before rounding.
            var checkDouble = Math.Round(ToPrice(PricePhysicalAppointment.Text), 2);
            var chatOptions = new DoctorChatOptions
            {
                AdmiteCitaFisica = Enable_PhysicalAppointment.IsToggled.ToBoolString(),
                PrecioDeCitaFisica = Math.Round(ToPrice(PricePhysicalAppointment.Text), 2),
                AdmiteChatExterno = EnableExternalChat.IsToggled.ToBoolString(),
                PrecioDeChat = Math.Round(ToPrice(ExternalChatPrice.Text), 2),
                TipoDeConsulta = (Specialty.SelectedItem as SimpleItemModelString)?.Value,
                AdmiteCitaVirtual = EnableVirtualAppointment.IsToggled.ToBoolString(),
                TipoDeConsultaCitaVirtual = (VirtualChatSpecialty.SelectedItem as SimpleItemModelString)?.Value,
                PrecioDeCitaVirtual = Math.Round(ToPrice(VirtualChatPrice.Text), 2)
            };
            // Left unset when the doctor lacks IsAceptaDivisaPayPal, since that switch is hidden.
            if (Doctor.IsAceptaDivisaPayPal) chatOptions.AdmiteCitaFisicaConPayPal = EnablePhysicalAppointment.IsToggled.ToBoolString();

            // Every enabled channel must have a price of at least 1 before anything is sent; text
            // that is not a number counts as 0.
            if ((chatOptions.AdmiteChatExterno.ToBool() && chatOptions.PrecioDeChat < 1) ||
                (chatOptions.AdmiteCitaVirtual.ToBool() && chatOptions.PrecioDeCitaVirtual < 1) ||
                (chatOptions.AdmiteCitaFisica.ToBool() && chatOptions.PrecioDeCitaFisica < 1))
            {
                DependencyService.Get<IToast>().Show(ResValues.Validation_InvalidPriceValue);
                IsBusy = false;
                return;
            }
            var result = await UserService.Instance.UpdateDoctorChatOptionsAsync(chatOptions);

            if (result.Exception != null)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_CannotUpdateChatOptions, ResValues.ConfirmOK);
            }
            else
            {
                await DisplayAlert(ResValues.UpdateAccount_Title, ResValues.UpdateAccount_SuccessMessage, ResValues.ConfirmOK);
                // The page closes only after a successful save; on failure it stays open with the
                // entered values.
                await Navigation.PopAsync();
            }
            Device.BeginInvokeOnMainThread(() => IsBusy = false);
        }

        /// <summary>
        /// Rebuilds the two fixed choices, whose Key and Value are the same resource string, so
        /// saved values are matched by that text.
        /// </summary>
        private void LoadSpecialties()
        {
            Specialties.Clear();
            var anyone = new SimpleItemModelString() { Key = ResValues.ChatAppointmentAnyoneType, Value = ResValues.ChatAppointmentAnyoneType };
            var mySpecialties = new SimpleItemModelString() { Key = ResValues.ChatApppointmentMySpecialitiesType, Value = ResValues.ChatApppointmentMySpecialitiesType };
            Specialties.Add(anyone);
            Specialties.Add(mySpecialties);
            Specialty.ItemsSource = Specialties;
            if (_chatOptions != null)
            {
                // A stored value that matches neither choice, including null, falls back to the
                // first choice.
                var specialty = Specialties.FirstOrDefault(x => x.Value == _chatOptions.TipoDeConsulta) ?? anyone;
                Specialty.IsEnabled = true;
                Specialty.SelectedItem = specialty;
            }
            Specialty.IsEnabled = true;

            VirtualChatSpecialty.ItemsSource = Specialties;
            if (_chatOptions != null)
            {
                var specialty = Specialties.FirstOrDefault(x => x.Value == _chatOptions.TipoDeConsultaCitaVirtual) ?? anyone;
                VirtualChatSpecialty.IsEnabled = true;
                VirtualChatSpecialty.SelectedItem = specialty;
            }
            VirtualChatSpecialty.IsEnabled = true;
        }

        private void EnableExternalChat_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(EnableExternalChat);
            HandleExternalChatEnabledChange();
        }

        /// <summary>
        /// Turning the switch off raises its Toggled handler again, which runs this method with the
        /// switch off and hides the panel, so returning early still leaves ExternalChatOptions
        /// hidden.
        /// </summary>
        private async void HandleExternalChatEnabledChange()
        {
            if (EnableExternalChat.IsToggled && !await CanEnablePaymentOption(EnableExternalChat))
            {
                EnableExternalChat.IsToggled = false;
                return;
            }

            ExternalChatOptions.IsVisible = EnableExternalChat.IsToggled;
        }

        private void EnableVirtualAppointment_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(EnableVirtualAppointment);
            HandleVirtualAppointmentEnabledChange();
        }

        /// <summary>
        /// Same flow as the external chat handler, for VirtualAppointmentOptions.
        /// </summary>
        private async void HandleVirtualAppointmentEnabledChange()
        {
            if (EnableVirtualAppointment.IsToggled && !await CanEnablePaymentOption(EnableVirtualAppointment))
            {
                EnableVirtualAppointment.IsToggled = false;
                return;
            }

            VirtualAppointmentOptions.IsVisible = EnableVirtualAppointment.IsToggled;
        }

        /// <summary>
        /// The EnablePhysicalAppointment switch depends on the physical appointment channel, so
        /// turning it on also forces Enable_PhysicalAppointment on.
        /// </summary>
        private void EnablePhysicalAppointment_Toggled(object sender, ToggledEventArgs e)
        {
            ValidateSwitch(EnablePhysicalAppointment);
            HandlePhysicalAppointmentEnabledChange();

            if (EnablePhysicalAppointment.IsToggled && !Enable_PhysicalAppointment.IsToggled)
            {
                Enable_PhysicalAppointment.IsToggled = true;
            }
        }

        /// <summary>
        /// Unlike the other handlers, it does not return after a rejection, so the commission and
        /// panel visibility are refreshed either way.
        /// </summary>
        private async void HandlePhysicalAppointmentEnabledChange()
        {
            if (EnablePhysicalAppointment.IsToggled && !await CanEnablePaymentOption(EnablePhysicalAppointment))
            {
                EnablePhysicalAppointment.IsToggled = false;
            }
            LoadPhysicalAppointmentComission();
        }

        private void VirtualChatPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoadVirtualPriceCommission();
        }

        private void ExternalChatPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoadExternalChatPriceCommission();
        }

        /// <summary>
        /// The commission is 10% of the price rounded to two decimals. For example, 19.99 gives
        /// 1.999, which prints as 2.
        /// </summary>
        private void LoadVirtualPriceCommission()
        {
            decimal result = string.IsNullOrWhiteSpace(VirtualChatPrice.Text)
                    ? decimal.Zero
                    : (Math.Round(ToPrice(VirtualChatPrice.Text), 2) / new decimal(100) * new decimal(10));
            VirtualChatPriceCommission.Text = Math.Round(result, 2).ToString(_ci);
        }

        private void LoadExternalChatPriceCommission()
        {
            decimal result = string.IsNullOrWhiteSpace(ExternalChatPrice.Text)
                    ? decimal.Zero
                    : (Math.Round(ToPrice(ExternalChatPrice.Text), 2) / new decimal(100) * new decimal(10));
            ExternalChatPriceCommission.Text = Math.Round(result, 2).ToString(_ci);
        }

        /// <summary>
        /// A price typed in the en-US form; blank or partial text such as "." counts as 0.
        /// </summary>
        private decimal ToPrice(string text) => decimal.TryParse(text, NumberStyles.Number, _ci, out var price) ? price : decimal.Zero;

        /// <summary>
        /// Shows the stored price rounded like the other prices, beside the doctor's currency from
        /// Divisa.
        /// </summary>
        private void LoadPhysicalAppointmentPrice(decimal _PrecioDeCitaFisica)
        {
            PricePhysicalAppointment.Text = Math.Round(_PrecioDeCitaFisica, 2).ToString(_ci);
            PriceCurrency.Text = Doctor.Divisa;
        }

        private void LoadPhysicalAppointmentComission()
        {
            // The assignment sets the panel's visibility to the switch state and then branches on
            // it; when off, the commission shows 0.
            if (PhysicalAppointmentOptions.IsVisible = EnablePhysicalAppointment.IsToggled)
            {
                decimal result = string.IsNullOrWhiteSpace(PricePhysicalAppointment.Text)
                        ? decimal.Zero
                        : (Math.Round(ToPrice(PricePhysicalAppointment.Text), 2) / new decimal(100) * new decimal(10));
                PhysicalAppointmentPriceCommission.Text = Math.Round(result, 2).ToString(_ci);
            }
            else
            {
                PhysicalAppointmentPriceCommission.Text = decimal.Zero.ToString(_ci);
            }
        }

        /// <summary>
        /// Returns true only when CedulaVerificada is "Si" or "Preverificada" and no PayPal email
        /// validation is pending. In the license case the caller turns the switch off; in the email
        /// case this method does it.
        /// </summary>
        private async Task<bool> CanEnablePaymentOption(Switch requester)
        {
            if (((DoctorEntity)App.AuthenticatedUser.User).CedulaVerificada != "Si" && ((DoctorEntity)App.AuthenticatedUser.User).CedulaVerificada != "Preverificada")
            {
                await DisplayAlert(ResValues.VerifyLicense, ResValues.Error_CannotEnablePayService_LicenseNotVerified, ResValues.ConfirmOK);
                return false;
            }
            else if (App.AuthenticatedUser.GetUserHandler().MustValidatePayPalEmail())
            {
                var confirm = await DisplayAlert(ResValues.Account_EmailNotConfirmed, ResValues.Account_PayPalEmailNotConfirmedError, ResValues.ConfirmOK, ResValues.ConfirmLater);
                // Turned off once the alert is answered: turned off inside its own Toggled handler
                // with no other channel on, ValidateSwitch turned it on again, without end.
                requester.IsToggled = false;
                if (confirm)
                {
                    // Choosing OK opens the PayPal email change page; either answer still rejects
                    // the channel.
                    await App.AuthenticatedUser.GetUserHandler().GoToChangeEmailAsync(Navigation, EmailType.Paypal);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turning the physical appointment channel off also turns off and hides the dependent
        /// EnablePhysicalAppointment switch. Nothing happens when ValidateSwitch refuses the
        /// change.
        /// </summary>
        private void Enable_PhysicalAppointment_Toggled(object sender, ToggledEventArgs e)
        {
            if (ValidateSwitch(Enable_PhysicalAppointment))
            {
                if (Enable_PhysicalAppointment.IsToggled)
                {
                    PhysicalAppointment.IsVisible = true;
                }
                else
                {
                    EnablePhysicalAppointment.IsToggled = PhysicalAppointment.IsVisible = false;
                }
            }
        }

        private void PricePhysicalAppointment_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoadPhysicalAppointmentComission();
        }
    }
}
