/*
 * Wraps the server's user endpoints for patients and doctors. Each public method picks the patient
 * or the doctor controller URL, usually from whether the signed-in user is a doctor, sends the
 * request through the shared ApiClient and hands back its MethodResult. After a successful call,
 * several methods write the returned data into App.AuthenticatedUser and pass it to
 * App.SetAuthenticatedUser, some also calling Application.Current.SavePropertiesAsync. Password
 * and e-mail changes take two calls: a request call records a pending token validation in
 * App.PendingValidationByToken, and the matching update call clears it. Profile photos are
 * resolved to URLs, downloaded once and kept as bytes in App.TemporaryStore under keys built from
 * the URL and a resize flag.
 */
using Pelnelio.API;
using Pelnelio.Content;
using Pelnelio.Data.Core;
using Pelnelio.Data.Doctor;
using Pelnelio.Data.Paciente;
using Pelnelio.Models;
using Pelnelio.Services.Analytics;
using Pelnelio.Languages;
using Syncfusion.SfImageEditor.XForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Essentials;
using Xamarin.Forms;

using PendingValidation = System.Collections.Generic.KeyValuePair<Pelnelio.Models.ValidationByTokenType?, string>;

namespace Pelnelio.Services.Users
{
    /// <summary>
    /// Holds only a per-instance country cache and a static last Firebase token; the signed-in
    /// user, the photo cache and the pending validation are read from and written to App.
    /// </summary>
    public class UserService: ServiceBase<UserService>
    {
        #region Private static fields
        /// <summary>
        /// Image endpoints take a stored photo value or photo id in {0}; the formatted strings are
        /// relative and always pass through ResolveRelativeUrl before use.
        /// </summary>
        private static readonly string PacienteImagenUrlFormat = "imagenpaciente.php?Id={0}";
        private static readonly string DoctorImagenUrlFormat = "imagendoctor.php?id={0}&cache=yes";
        private static readonly string HospitalImagenUrlFormat = "imagenhospital.php?Id={0}";

        /// <summary>
        /// Prefix of every patient endpoint: the action name is appended directly, so each URL
        /// below is this prefix, an action and any query arguments that string.Format fills in.
        /// </summary>
        private static readonly string PacienteController = "Paciente/PacienteController.php?ActionName=";
        /// <summary>
        /// {0} receives the device's Firebase token and {1} the raw flag, which LoginAsync writes
        /// in lowercase.
        /// </summary>
        private static readonly string LoginPacienteUrl = PacienteController + "login&firebaseToken={0}&raw={1}";
        private static readonly string GetPacienteUrl = PacienteController + "getPaciente&id={0}";
        private static readonly string GetPacienteForRefreshUrl = PacienteController + "getPacienteForRefresh";
        private static readonly string RegisterPacienteUrl = PacienteController + "register";
        private static readonly string DeletePacienteAccountUrl = PacienteController + "delete";
        private static readonly string UpdatePacienteFirebaseTokenUrl = PacienteController + "updateFirebaseToken&firebaseToken={0}";
        private static readonly string UpdatePacienteUrl = PacienteController + "update";
        private static readonly string ChangePhotoPacienteUrl = PacienteController + "changePhoto&id={0}";
        private static readonly string LogoutPacienteUrl = PacienteController + "logout";
        /// <summary>
        /// Filled by UpdatePasswordAsync with the URL-encoded e-mail and token.
        /// </summary>
        private static readonly string ChangePasswordPacienteUrl = PacienteController + "updatePassword&email={0}&token={1}";
        private static readonly string RequestChangePasswordPacienteUrl = PacienteController + "requestUpdatePassword";
        private static readonly string RequestForgotPasswordPacienteUrl = PacienteController + "forgotPassword";
        /// <summary>
        /// {0} receives the token passed to UpdateEmailAsync.
        /// </summary>
        private static readonly string ChangeEmailPacienteUrl = PacienteController + "updateEmail&token={0}";
        private static readonly string RequestChangeEmailPacienteUrl = PacienteController + "requestUpdateEmail";
        /// <summary>
        /// {0} receives a bool, which string.Format writes as "True" or "False".
        /// </summary>
        private static readonly string SetPacienteIsAbsentUrl = PacienteController + "setIsAbsent&absent={0}";

        /// <summary>
        /// Prefix of every doctor endpoint, built the same way as the patient prefix; several
        /// actions here share their names with the patient ones.
        /// </summary>
        private static readonly string DoctorController = "Doctor/DoctorController.php?ActionName=";
        private static readonly string UpdateDoctorFirebaseTokenUrl = DoctorController + "updateFirebaseToken&firebaseToken={0}";
        private static readonly string LoginDoctorUrl = DoctorController + "login&firebaseToken={0}&raw={1}";
        private static readonly string GetDoctorUrl = DoctorController + "getDoctor&id={0}";
        private static readonly string GetDoctorForRefreshUrl = DoctorController + "getDoctorForRefresh";
        private static readonly string GetDoctorRatingUrl = DoctorController + "getDoctorRating&Id={0}";
        private static readonly string RegisterDoctorUrl = DoctorController + "register";
        private static readonly string UpdateDoctorUrl = DoctorController + "update";
        private static readonly string DeleteDoctorAccountUrl = DoctorController + "delete";
        private static readonly string DoctorGetMedicalCareDaysUrl = DoctorController + "getMedicalCareDays";
        private static readonly string DoctorGetChatOptionsUrl = DoctorController + "getChatOptions";
        private static readonly string DoctorUpdateChatOptionsUrl = DoctorController + "updateChatOptions";
        private static readonly string DoctorUpdateMedicalCareDaysUrl = DoctorController + "updateMedicalCareDays";
        private static readonly string DoctorPaymentInformationUrl = DoctorController + "paymentInformation";
        private static readonly string DoctorPaymentCheckUrl = DoctorController + "checkPayment";
        private static readonly string DoctorLicenseCheckUrl = DoctorController + "checkLicense";
        private static readonly string DoctorServicePaymentUrl = DoctorController + "servicePayment";
        private static readonly string DoctorRefreshPaymentStateUrl = DoctorController + "refreshPaymentState";
        private static readonly string DoctorCancelServicePaymentUrl = DoctorController + "cancelPayment";
        private static readonly string ChangePhotoDoctorUrl = DoctorController + "changePhoto&id={0}";
        /// <summary>
        /// Upload and listing of consulting-room photos take the doctor id, while deletion below
        /// takes the photo id.
        /// </summary>
        private static readonly string UploadHospitalPhotoUrl = DoctorController + "uploadConsultorioPhoto&doctorId={0}";
        /// <summary>
        /// {0} receives a DoctorDocumentType, which string.Format writes as the enum member name.
        /// </summary>
        private static readonly string GetDoctorDocumentUrl = DoctorController + "getDocument&documentType={0}";
        private static readonly string UploadDoctorDocumentUrl = DoctorController + "uploadDocument&documentType={0}";
        private static readonly string DeleteDoctorDocumentUrl = DoctorController + "deleteDocument&documentType={0}";
        private static readonly string DeleteHospitalPhotoUrl = DoctorController + "deleteConsultorioPhoto&id={0}";
        private static readonly string LogoutDoctorUrl = DoctorController + "logout";
        private static readonly string GetHospitalPhotosUrl = DoctorController + "getConsultorioPhotos&doctorId={0}";
        private static readonly string ChangePasswordDoctorUrl = DoctorController + "updatePassword&email={0}&token={1}";
        private static readonly string RequestChangePasswordDoctorUrl = DoctorController + "requestUpdatePassword";
        private static readonly string RequestForgotPasswordDoctorUrl = DoctorController + "forgotPassword";
        private static readonly string ChangeEmailDoctorUrl = DoctorController + "updateEmail&token={0}";
        private static readonly string RequestChangeEmailDoctorUrl = DoctorController + "requestUpdateEmail";
        private static readonly string SetDoctorIsAbsentUrl = DoctorController + "setIsAbsent&absent={0}";
        /// <summary>
        /// {0} receives "Si" or "No", chosen by ChangeDoctorAccountStatusAsync.
        /// </summary>
        private static readonly string DoctorUpdateAccountStatusUrl = DoctorController + "updateAccountStatus&status={0}";

        /// <summary>
        /// Local application-data folder of the current platform, resolved once when the class is
        /// first used.
        /// </summary>
        private static readonly string PersonalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string ProfileImageFilePath = Path.Combine(PersonalData, "profile");

        /// <summary>
        /// Geolocation endpoint; its list is cached per instance in _idCountryGeoCache.
        /// </summary>
        private static readonly string GetIdCountry = "Geolocalizacion/GeolocalizacionController.php?ActionName=getIdCountry";

        private static readonly Assembly Assembly = typeof(UserService).GetTypeInfo().Assembly;
        #endregion

        #region Cached fields
        /// <summary>
        /// Null until the first successful GetIdCountryGeoAsync call; a failed call leaves it null,
        /// so the next call asks the server again.
        /// </summary>
        private IEnumerable<SimpleItemModel> _idCountryGeoCache;
        #endregion

        #region Private constant fields
        /// <summary>
        /// Minimum age of the stored user record before RefreshCurrentUserInformationAsync asks the
        /// server again; for example, a record updated at 10:00 UTC is refetched only by calls
        /// after 10:05, unless force is set.
        /// </summary>
        private const int UpdateUserInformationDelayInMinutes = 5;
        #endregion

        #region Private message fields
        /// <summary>
        /// Static, so shared by every instance; overwritten on each UpdateFirebaseTokenAsync call,
        /// even when no user is signed in and nothing is sent.
        /// </summary>
        private static string _lastFirebaseToken;
        #endregion

        #region Public methods
        /// <summary>
        /// Serves the cached list without any request when one is held; otherwise fetches it,
        /// caches it only when no exception came back, and returns the server's result, failure
        /// included, to the caller.
        /// </summary>
        public async Task<MethodResult<IEnumerable<SimpleItemModel>>> GetIdCountryGeoAsync()
        {
            if (_idCountryGeoCache == null)
            {
                var getIdCountryGeoResult = await ApiClient.Instance.GetAsync<IEnumerable<SimpleItemModel>>(GetIdCountry, false);
                if (getIdCountryGeoResult.Exception is null)
                {
                    _idCountryGeoCache = getIdCountryGeoResult.Result;
                }
                return getIdCountryGeoResult;
            }

            // A cache hit builds a new MethodResult with no exception set around the same cached
            // list.
            return new MethodResult<IEnumerable<SimpleItemModel>> { Result = _idCountryGeoCache };
        }

        /// <summary>
        /// Posts the language id as a multipart form field named Id_Language to the updateLanguage
        /// action of the controller matching the signed-in user, so App.AuthenticatedUser and its
        /// User must be set.
        /// </summary>
        public async Task<MethodResult<bool>> UpdateLanguageAsync(int languageId)
        {
            HttpContent content =
                new MultipartFormDataContent
                {
                        { new StringContent(languageId.ToString(), Encoding.UTF8), "Id_Language"}
                    };

            string updateLanguageUrl = "";
            // Patients are the default: any user that is not a doctor goes to the patient
            // controller.
            if (!App.AuthenticatedUser.User.IsDoctor())
            {
                updateLanguageUrl = PacienteController;

            }

            else
            {
                updateLanguageUrl = DoctorController;
            }
            // Appended after the branch, so the final URL is the chosen controller prefix followed
            // by "updateLanguage".
            updateLanguageUrl += "updateLanguage";

            // Uses the raw HttpClient rather than a typed helper, so the response is checked and
            // deserialized by hand below.
            var result = await ApiClient.Instance.Client.PostAsync(updateLanguageUrl, content);

            MethodResult<bool> methodResult = new MethodResult<bool>();
            // The check's result becomes the result's Exception; the body is deserialized into
            // methodResult only when that is null.
            methodResult.Exception = await ApiClient.CheckResponseMessageAsync(result, false, false);
            if (methodResult.Exception is null)
            {
                await ApiClient.Instance.DeserializeResponse(result, methodResult);
            }

            return methodResult;
        }



        /// <summary>
        /// Result is a display string, for example someone born on the 20th of a month and checked
        /// on the 10th of that month 24 calendar years later gets 24 − 1 = "23".
        /// </summary>
        public string GetAge(IDateOfBirth user)         // Calculo de la edad
        {
            // Age in whole years: the difference of the years, less one while this year's
            // birthday is still to come. A missing or minimum date gives "N/A".
            return !user.FechaNacimiento.HasValue || user.FechaNacimiento.Value <= DateTime.MinValue
                ? "N/A"
                : $"{DateTime.Today.Year - user.FechaNacimiento.Value.Year - (user.FechaNacimiento.Value.Date.AddYears(DateTime.Today.Year - user.FechaNacimiento.Value.Year) > DateTime.Today ? 1 : 0)}";
        }



        /// <summary>
        /// Tries in order: a stored photo value resolved through the doctor or patient image
        /// endpoint, then the Google image URL, then a bundled default image path; a null user ends
        /// at the patient default.
        /// </summary>
        public string GetPhotoUrl(UserEntityBase user)   // Obtener la foto del Paciente/Doctor en el Interface
        {
            if (string.IsNullOrEmpty(user?.FotoUrl))
            {
                if (!string.IsNullOrEmpty(user?.ImgGoogle))
                {
                    return user.ImgGoogle;
                }

                // Doctors fall back to the doctor default image; a null user and every non-doctor
                // get the patient default.
                return user is null || !user.IsDoctor() ?
                        ContentReader.PacienteDefaultImage :
                        ContentReader.DoctorDefaultImage;
            }

            else if (user.UserType == UserType.Doctor)
            {
                // Only UserType.Doctor uses the doctor image endpoint; every other user type goes
                // through the patient endpoint below.
                return ApiClient.Instance.ResolveRelativeUrl(string.Format(DoctorImagenUrlFormat, user.FotoUrl));
            }
            return ApiClient.Instance.ResolveRelativeUrl(string.Format(PacienteImagenUrlFormat, user.FotoUrl));
        }



        /// <summary>
        /// Resolves the URL with GetPhotoUrl, then defers to the URL-based overload, so the cache
        /// key is that URL.
        /// </summary>
        public ImageSource GetCachedPhoto(UserEntityBase user, bool resize = true)
        {
            string url = GetPhotoUrl(user);
            return GetCachedPhoto(url, user, resize);
        }

        /// <summary>
        /// Drops both cached variants, resized and full size. Since keys depend only on the URL, a
        /// photo replaced on the server under the same URL keeps showing the old bytes until this
        /// runs.
        /// </summary>
        public void RemoveCachedPhoto(UserEntityBase user)
        {
            string url = GetPhotoUrl(user);
            string keyResized = GetPhotoKey(url, true);
            if (App.TemporaryStore.ContainsKey(keyResized))
            {
                App.TemporaryStore.Remove(keyResized);
            }
            string key = GetPhotoKey(url, false);
            if (App.TemporaryStore.ContainsKey(key))
            {
                App.TemporaryStore.Remove(key);
            }
        }

        /// <summary>
        /// On the first request for a URL and resize flag, downloads the bytes and stores them in
        /// App.TemporaryStore; later requests read from memory. Strings that are not absolute URIs,
        /// and empty downloads, return the bundled default image instead and store nothing.
        /// </summary>
        public ImageSource GetCachedPhoto(string url, UserEntityBase user, bool resize = true)
        {
            string photoKey = GetPhotoKey(url, resize);

            if (!App.TemporaryStore.ContainsKey(photoKey))
            {
                byte[] downloadedBytes = null;
                // Strings that do not parse as absolute URIs skip the download and take the
                // file-based default image.
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri _))
                {
                    // DownloadData returns the bytes directly rather than a task, so the download
                    // finishes before this method goes on.
                    downloadedBytes = ApiClient.Instance.DownloadData(new Uri(url));
                    if (downloadedBytes is null || downloadedBytes.Length == 0)
                    {
                        // A missing or empty download is not stored, so the next call tries the
                        // download again.
                        return GetDefaultPhotoImageSource(user, out url);

                    }
                }
                else
                {
                    return GetDefaultPhotoImageSource(user, out url);
                }
                // Resized photos are regularized to 70 by 70 before storing, which is why the
                // resize flag gives two separate entries for one URL.
                byte[] photoBytes = resize ?
                    ImagePickerService.RegularizeImage(downloadedBytes, 70, 70) :
                    downloadedBytes;

                // Checked a second time so Add is skipped when the key has appeared since the
                // first check.
                if (!App.TemporaryStore.ContainsKey(photoKey))
                    App.TemporaryStore.Add(photoKey, photoBytes);
            }
            // The factory opens a new MemoryStream over the stored bytes each time it runs, so the
            // image source can be read more than once.
            return ImageSource.FromStream(() => new MemoryStream((byte[])App.TemporaryStore[photoKey]));
        }

        /// <summary>
        /// Combines the URL and resize flag; for example, URL u with resize true gives
        /// "Photo_u_resize=True", since a bool formats as True or False.
        /// </summary>
        private static string GetPhotoKey(string url, bool resize)
        {
            return $"Photo_{url}_resize={resize}";
        }

        /// <summary>
        /// The out parameter reports which default image path was used; both callers overwrite
        /// their local url with it. A null user gets the patient default.
        /// </summary>
        private static ImageSource GetDefaultPhotoImageSource(UserEntityBase user, out string url)
        {
            url = user != null && user.UserType == UserType.Doctor ?
                ContentReader.DoctorDefaultImage :
                ContentReader.PacienteDefaultImage;
            return ImageSource.FromFile(url);
        }

        /// <summary>
        /// Toggles the doctor's activation: sends "No" when the account is active and "Si" when it
        /// is not, and on success stores the same text in Cuenta_activada. The cast throws
        /// InvalidCastException when the signed-in user is not a DoctorEntity.
        /// </summary>
        public async Task<MethodResult<bool>> ChangeDoctorAccountStatusAsync()
        {
            bool cuentaActivada = ((DoctorEntity)App.AuthenticatedUser.User).CuentaActivada;
            string newStatus = cuentaActivada ? "No" : "Si";
            var result = await ApiClient.Instance.GetAsync<bool>(string.Format(DoctorUpdateAccountStatusUrl, newStatus), false);
            if (result.Exception is null)
            {
                ((DoctorEntity)App.AuthenticatedUser.User).Cuenta_activada = newStatus;
                // Hands the edited user to App.SetAuthenticatedUser, the same step the other
                // methods here take after changing the signed-in user.
                App.SetAuthenticatedUser(App.AuthenticatedUser);
            }
            return result;
        }

        /// <summary>
        /// A non-null isDoctor overrides the signed-in user's type; with null,
        /// App.AuthenticatedUser.User must be set, since its type picks the logout action.
        /// </summary>
        public async Task<MethodResult<bool>> LogoutAsync(bool? isDoctor = null)
        {
            string logoutURL = (isDoctor ?? App.AuthenticatedUser.User.IsDoctor()) ?
                                LogoutDoctorUrl :
                                LogoutPacienteUrl;
            return await ApiClient.Instance.GetAsync<bool>(logoutURL, true);
        }


        /// <summary>
        /// Builds the absolute URL of a consulting-room photo from its id.
        /// </summary>
        public string GetHospitalPhotoUrl(PhotoModel photo)          // Obtener la foto del consultorio en el Interface
        {
            return ApiClient.Instance.ResolveRelativeUrl(string.Format(HospitalImagenUrlFormat, photo.Id));
        }
        /// <summary>
        /// Fails early, without contacting the server, with status 417 (ExpectationFailed) and a
        /// localized message when the device's Firebase token is missing. Otherwise posts the
        /// credentials as a LoginRequestDto to the doctor or patient login action, with the token
        /// and raw flag in the query string.
        /// </summary>
        public async Task<MethodResult<AuthenticatedUserModel>> LoginAsync(string username,      // Loguear al Paciente/Doctor
                                                                           string password,
                                                                           bool isDoctor,
                                                                           bool raw = true)
        {
            ISessionService sessionService = DependencyService.Get<ISessionService>();            // Obtener y capturar el token de sesión
            var firebaseCurrentToken = await sessionService.GetFirebaseIdAsync();

            if (string.IsNullOrEmpty(firebaseCurrentToken))                  // Generar Error si es que no se pudo capturar el token de sesión
                return new MethodResult<AuthenticatedUserModel>
                {
                    Exception = new MethodResultException(((int)HttpStatusCode.ExpectationFailed),
                            ResValues.Error_UNABLE_TO_GET_FIREBASE_TOKEN),
                };

            string loginUrl = isDoctor ? LoginDoctorUrl : LoginPacienteUrl;
            // bool.ToString gives "True" or "False", so the lowercasing sends, for example,
            // raw=true.
            loginUrl = string.Format(loginUrl, firebaseCurrentToken, raw.ToString().ToLowerInvariant());
            var loginRequest = new LoginRequestDto
            {
                Identity = username,
                Password = password
            };
            return await ApiClient.Instance.PostAsync<AuthenticatedUserModel, LoginRequestDto>(loginUrl, loginRequest);
        }

        /// <summary>
        /// Returns false only when no user is set; the server call's own outcome is not inspected,
        /// so true means the request ran without throwing.
        /// </summary>
        public async Task<bool> SetIsAbsentAsync(bool absent)                      // Modificar si el Paciente/Doctor está ausente
        {
            if (App.AuthenticatedUser.User is null) return false;
            string setIsAbsentUrl = App.AuthenticatedUser.User.IsDoctor() ? SetDoctorIsAbsentUrl : SetPacienteIsAbsentUrl;
            await ApiClient.Instance.GetAsync(string.Format(setIsAbsentUrl, absent), false);
            return true;
        }

        /// <summary>
        /// Returns a false result without any request when nobody is signed in, or when force is
        /// false and the stored user was updated less than five minutes ago. A true result means
        /// the server copy replaced App.AuthenticatedUser.User; a failed fetch also gives false.
        /// </summary>
        public async Task<MethodResult<bool>> RefreshCurrentUserInformationAsync(bool force = false)  // Actulizar información de la sesión del Paciente/Doctor
        {
            var result = new MethodResult<bool>(false);

            if (App.AuthenticatedUser is null)
                return result;

            // LastUpdate is compared with DateTime.UtcNow, so it must hold a UTC time for the
            // five-minute window to be right.
            if (force || DateTime.UtcNow > App.AuthenticatedUser.User.LastUpdate.AddMinutes(UpdateUserInformationDelayInMinutes))
            {
                UserEntityBase updatedUser = null;

                if (App.AuthenticatedUser.User.IsDoctor())
                {
                    var authenticatedUserResult = await ApiClient.Instance.GetAsync<DoctorEntity>(GetDoctorForRefreshUrl, false);
                    if (authenticatedUserResult.Exception is null)
                        updatedUser = authenticatedUserResult.Result;
                }
                else
                {
                    var authenticatedUserResult = await ApiClient.Instance.GetAsync<PacienteEntity>(GetPacienteForRefreshUrl, false);
                    if (authenticatedUserResult.Exception is null)
                        updatedUser = authenticatedUserResult.Result;
                }

                // Only a fetch with no exception replaces the stored user; otherwise the earlier
                // false result is returned.
                if (updatedUser is not null)
                {
                    App.AuthenticatedUser.User = updatedUser;
                    App.SetAuthenticatedUser(App.AuthenticatedUser);

                    return new MethodResult<bool>(true);
                }
            }

            return result;
        }
        /// <summary>
        /// Fetches one doctor by id, for example a doctor chosen by a patient.
        /// </summary>
        public async Task<MethodResult<DoctorEntity>> GetDoctorAsync(int doctorId)  // Obtener el Doctor que solicito el Paciente
        {
            return await ApiClient.Instance.GetAsync<DoctorEntity>(string.Format(GetDoctorUrl, doctorId), false);
        }
        /// <summary>
        /// Fetches one patient by id.
        /// </summary>
        public async Task<MethodResult<PacienteEntity>> GetPacienteAsync(int pacienteId)  // Obtener el Paciente que solicito el Consultorio
        {
            return await ApiClient.Instance.GetAsync<PacienteEntity>(string.Format(GetPacienteUrl, pacienteId), false);
        }

        /// <summary>
        /// forgotPassword chooses the forgot-password action over the change-password one and
        /// isDoctor the controller, four URLs in all. On success records a pending PasswordChange
        /// validation and calls SavePropertiesAsync.
        /// </summary>
        public async Task<MethodResult<bool>> RequestPasswordAsync(NewPasswordRequest newPasswordRequest, // Enviar solicitud para cambiar la contraseña
                                                                       bool isDoctor,
                                                                       bool forgotPassword)
        {
            string changePasswordUrl = forgotPassword
                                                ? isDoctor ? RequestForgotPasswordDoctorUrl : RequestForgotPasswordPacienteUrl
                                                : isDoctor ? RequestChangePasswordDoctorUrl : RequestChangePasswordPacienteUrl;

            var result = await ApiClient.Instance.PostAsync<bool, NewPasswordRequest>(changePasswordUrl, newPasswordRequest);

            if (result.Exception is null)
            {
                // The value is null because a password change has no address to confirm, unlike an
                // e-mail change.
                App.PendingValidationByToken = new PendingValidation(ValidationByTokenType.PasswordChange, null);
                await Application.Current.SavePropertiesAsync();
            }

            return result;
        }

        public async Task<MethodResult<string>> UpdatePasswordAsync(string email,              // Cambiar la contraseña
                                                                    string token,
                                                                    bool isDoctor)
        {

            string changePasswordUrl = isDoctor ? ChangePasswordDoctorUrl : ChangePasswordPacienteUrl;
            // The e-mail and token are escaped, so a plus sign or other reserved character reaches
            // the server as typed.
            var result = await ApiClient.Instance.GetAsync<string>(string.Format(changePasswordUrl, HttpUtility.UrlEncode(email), HttpUtility.UrlEncode(token)), false);

            if (result.Exception is null)
            {
                // default clears the pending validation: both the kind and the value become null.
                App.PendingValidationByToken = default;
                await Application.Current.SavePropertiesAsync();
            }

            return result;
        }
        /// <summary>
        /// On success stores the new address with its validation kind, Email for the main address
        /// and PayPalEmail for any other EmailType, and calls SavePropertiesAsync.
        /// </summary>
        public async Task<MethodResult<bool>> RequestEmailAsync(NewEmailRequest newEmailRequest)          // Enviar Email para validar la solicitud
        {
            bool isDoctor = App.AuthenticatedUser.User.IsDoctor();
            string changeEmailUrl = isDoctor ? RequestChangeEmailDoctorUrl : RequestChangeEmailPacienteUrl;
            var result = await ApiClient.Instance.PostAsync<bool, NewEmailRequest>(changeEmailUrl, newEmailRequest);

            if (result.Exception is null)
            {
                App.PendingValidationByToken = new PendingValidation(newEmailRequest.EmailType == EmailType.Main ?
                                                                                ValidationByTokenType.Email :
                                                                                ValidationByTokenType.PayPalEmail,
                                                                        newEmailRequest.NewEmail);
                await Application.Current.SavePropertiesAsync();
            }

            return result;
        }

        /// <summary>
        /// The server's reply names which address the token validated. Email updates the main
        /// address, its verified flag and the stored Identity; PayPalEmail updates the PayPal
        /// address and its flag. Any other kind changes no user field, but the pending validation
        /// is still cleared and the user stored.
        /// </summary>
        public async Task<MethodResult<UpdateEmailResult>> UpdateEmailAsync(string token)   // Cambiar el Email 
        {
            bool isDoctor = App.AuthenticatedUser.User.IsDoctor();
            string changeEmailUrl = isDoctor ? ChangeEmailDoctorUrl : ChangeEmailPacienteUrl;
            var result = await ApiClient.Instance.GetAsync<UpdateEmailResult>(string.Format(changeEmailUrl, token), false);

            if (result.Exception is null)
            {
                ValidationByTokenType validationType = result.Result.ValidationType;
                string validatedEmail = result.Result.Email;
                if (validationType == ValidationByTokenType.Email)
                {
                    App.AuthenticatedUser.User.EmailVerificado = "Si";
                    App.AuthenticatedUser.User.Email = validatedEmail;
                    // Identity follows the main e-mail, so the stored identity matches the newly
                    // validated address.
                    App.AuthenticatedUser.Identity = validatedEmail;
                }
                else if (validationType == ValidationByTokenType.PayPalEmail)
                {
                    App.AuthenticatedUser.User.EmailPayPalVerificado = "Si";
                    App.AuthenticatedUser.User.EmailPayPal = validatedEmail;
                }
                App.PendingValidationByToken = default;
                App.SetAuthenticatedUser(App.AuthenticatedUser);
                await Application.Current.SavePropertiesAsync();
            }

            return result;
        }
        /// <summary>
        /// Replaces the stored user with the server's returned copy whenever a body came back; the
        /// check is on Result, not on Exception.
        /// </summary>
        public async Task<MethodResult<PacienteEntity>> UpdatePacienteAsync(PacienteEntity paciente)       // Actualizar los datos del Paciente
        {
            var result = await ApiClient.Instance.PostAsync<PacienteEntity, PacienteEntity>(UpdatePacienteUrl, paciente);
            if (result.Result is not null)
            {
                App.AuthenticatedUser.User = result.Result;
                App.SetAuthenticatedUser(App.AuthenticatedUser);
            }
            return result;
        }
        /// <summary>
        /// This PostAsync overload returns only an exception, so success is taken as its absence;
        /// App.AuthenticatedUser is not changed.
        /// </summary>
        public async Task<MethodResult<bool>> RegisterNewPacienteAsync(PacienteEntity newPaciente)      // Registrar los datos del Paciente
        {
            MethodResult<bool> result = new()
            {
                Exception = await ApiClient.Instance.PostAsync(RegisterPacienteUrl, newPaciente)
            };

            result.Result = result.Exception is null;

            return result;
        }
        /// <summary>
        /// Replaces the stored user with the returned copy when a body came back, then calls
        /// SavePropertiesAsync.
        /// </summary>
        public async Task<MethodResult<DoctorEntity>> UpdateDoctorAsync(DoctorEntity doctor)
        {
            var result = await ApiClient.Instance.PostAsync<DoctorEntity, DoctorEntity>(UpdateDoctorUrl, doctor);
            if (result.Result is not null)
            {
                App.AuthenticatedUser.User = result.Result;
                App.SetAuthenticatedUser(App.AuthenticatedUser);
                await Application.Current.SavePropertiesAsync();
            }
            return result;
        }

        /// <summary>
        /// Success is taken as the absence of an exception, as for patient registration; nothing is
        /// signed in here.
        /// </summary>
        public async Task<MethodResult<bool>> RegisterNewDoctorAsync(DoctorEntity newDoctor)        // Registrar los datos del Doctor
        {
            MethodResult<bool> result = new()
            {
                Exception = await ApiClient.Instance.PostAsync(RegisterDoctorUrl, newDoctor)
            };
            result.Result = result.Exception is null;
            return result;
        }

        /// <summary>
        /// Fetches the rating of the doctor with the given id.
        /// </summary>
        public async Task<MethodResult<RatingModel>> GetDoctorRatingAsync(int doctorId)           // Obtener la calificación del doctor
        {
            string getDoctorRatingUrl = string.Format(GetDoctorRatingUrl, doctorId);
            return await ApiClient.Instance.GetAsync<RatingModel>(getDoctorRatingUrl, false);
        }
        /// <summary>
        /// Uploads through SendImageAsync to the consulting-room endpoint of the given doctor.
        /// </summary>
        public Task<MethodResult<bool>> SendHospitalPhotoAsync(byte[] data,                       // Subir Foto del consultorio
                                                               string fileName,
                                                               int doctorId)
        {
            return SendImageAsync(data, fileName, string.Format(UploadHospitalPhotoUrl, doctorId));
        }

        /// <summary>
        /// Deletes one consulting-room photo by its own id, not by doctor id.
        /// </summary>
        public Task<MethodResult<bool>> DeleteHospitalPhotoAsync(int id)                          // Borrar Foto que fue subida del Consultorio
        {
            return ApiClient.Instance.GetAsync<bool>(string.Format(DeleteHospitalPhotoUrl, id), false);
        }
        /// <summary>
        /// Lists the consulting-room photos of the given doctor.
        /// </summary>
        public Task<MethodResult<IEnumerable<PhotoModel>>> GetHospitalPhotosAsync(int doctorId)   // Obtener las Fotos del consultorio del Doctor
        {
            return ApiClient.Instance.GetAsync<IEnumerable<PhotoModel>>(string.Format(GetHospitalPhotosUrl, doctorId), false);
        }

        /// <summary>
        /// Uploads to the signed-in user's own change-photo action, with the user's id in the URL.
        /// </summary>
        public Task<MethodResult<bool>> SendPhotoAsync(byte[] data, string fileName)            // Subir foto del Paciente/Doctor
        {
            string url = App.AuthenticatedUser.User.IsDoctor() ?
                        string.Format(ChangePhotoDoctorUrl, App.AuthenticatedUser.User.Id) :
                        string.Format(ChangePhotoPacienteUrl, App.AuthenticatedUser.User.Id);
            return SendImageAsync(data, fileName, url);
        }
        /// <summary>
        /// Posts the bytes as one multipart file part named imagen, with the name and filename
        /// wrapped in literal double quotes. Any exception, network errors included, is reported
        /// through Crashes.TrackError with the user identity, URL and action, and turned into a
        /// false result built from the message.
        /// </summary>
        protected async Task<MethodResult<bool>> SendImageAsync(byte[] data, string fileName, string url)   // Generar formato de Foto para ser subida
        {
            try
            {
                HttpContent content =
               new MultipartFormDataContent
               {
                   { new ByteArrayContent(data), "\"imagen\"", "\"" + fileName + "\"" }
               };

                var responseMessage = await ApiClient.Instance.Client.PostAsync(url, content);

                MethodResult<bool> methodResult = new() { Exception = await ApiClient.CheckResponseMessageAsync(responseMessage, false, true) };
                if (methodResult.Exception is null)
                {
                    await ApiClient.Instance.DeserializeResponse(responseMessage, methodResult);
                }

                return methodResult;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    { "AuthenticatedUser", App.AuthenticatedUser?.Identity },
                    { "URL", url },
                    { "Action", "SendImageAsync" },
                });
                return new MethodResult<bool>(false) { Exception = ex.Message };
            }
        }

        /// <summary>
        /// Patients always get a true result without a request; only doctors are checked against
        /// the server.
        /// </summary>
        public async Task<MethodResult<bool>> CheckCurrentUserLicenseAsync()            // Se comprueba que el Doctor tenga subida una Licencia
        {
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                return await ApiClient.Instance.GetAsync<bool>(DoctorLicenseCheckUrl, false);
            }
            return new MethodResult<bool>(true);
        }
        /// <summary>
        /// As with the licence check, patients get true without a request and only doctors are
        /// checked.
        /// </summary>
        public async Task<MethodResult<bool>> CheckCurrentUserPaymentAsync()        // Se comprueba que el Doctor tenga el Pago de sus servicios al Día
        {
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                return await ApiClient.Instance.GetAsync<bool>(DoctorPaymentCheckUrl, false);
            }
            return new MethodResult<bool>(true);
        }

        /// <summary>
        /// Sends the delete request to the signed-in user's controller and returns the server's
        /// bool.
        /// </summary>
        public async Task<MethodResult<bool>> DeleteAccountAsync()                 // Solicitar de Eliminar Cuenta del Paciente/Doctor
        {
            string deleteAccountUrl = App.AuthenticatedUser.User.IsDoctor() ?
                                        DeleteDoctorAccountUrl : DeletePacienteAccountUrl;
            return await ApiClient.Instance.GetAsync<bool>(deleteAccountUrl, false);
        }
        /// <summary>
        /// Records the token before anything else, then sends it only when a user is signed in;
        /// with no user, the result is an empty MethodResult with no exception.
        /// </summary>
        public Task<MethodResult<bool>> UpdateFirebaseTokenAsync(string token)       // Actualización de FireToken
        {
            _lastFirebaseToken = token;
            if (App.AuthenticatedUser is null) return Task.FromResult(new MethodResult<bool>());
            string updateFirebaseTokenUrl = App.AuthenticatedUser.User.IsDoctor() ?
                                    UpdateDoctorFirebaseTokenUrl : UpdatePacienteFirebaseTokenUrl;

            return ApiClient.Instance.GetAsync<bool>(string.Format(updateFirebaseTokenUrl, token), false);
        }

        /// <summary>
        /// Returns an empty result without a request when nobody is signed in.
        /// </summary>
        public Task<MethodResult<DoctorChatOptions>> GetDoctorChatOptionsAsync()  // Obtener Configuración del Chat del Doctor
        {
            if (App.AuthenticatedUser is null) return Task.FromResult(new MethodResult<DoctorChatOptions>());

            return ApiClient.Instance.GetAsync<DoctorChatOptions>(DoctorGetChatOptionsUrl, false);
        }
        /// <summary>
        /// Returns an empty result without a request when nobody is signed in.
        /// </summary>
        public Task<MethodResult<DoctorMedicalCareDays>> GetDoctorMedicalCareDaysAsync() // Obtener Consultas del Doctor del Doctor
        {
            if (App.AuthenticatedUser is null) return Task.FromResult(new MethodResult<DoctorMedicalCareDays>());

            return ApiClient.Instance.GetAsync<DoctorMedicalCareDays>(DoctorGetMedicalCareDaysUrl, false);
        }
        /// <summary>
        /// Copies the options onto the stored doctor only when the server answers true; the three
        /// prices are converted with ToString because the entity keeps them as strings.
        /// </summary>
        public async Task<MethodResult<bool>> UpdateDoctorChatOptionsAsync(DoctorChatOptions options)  // Actualizar Configuración del Chat del Doctor
        {
            if (App.AuthenticatedUser is null) return new MethodResult<bool>();

            var result = await ApiClient.Instance.PostAsync<bool, DoctorChatOptions>(DoctorUpdateChatOptionsUrl, options);
            // Checks Result rather than Exception, so a call that fails leaves the stored doctor
            // unchanged.
            if (result.Result)
            {
                ((DoctorEntity)App.AuthenticatedUser.User).AdmiteChatExterno = options.AdmiteChatExterno;
                ((DoctorEntity)App.AuthenticatedUser.User).PrecioDeChat = options.PrecioDeChat.ToString();
                ((DoctorEntity)App.AuthenticatedUser.User).AdmiteCitaFisicaConPayPal = options.AdmiteCitaFisicaConPayPal;
                ((DoctorEntity)App.AuthenticatedUser.User).AdmiteCitaFisica = options.AdmiteCitaFisica;
                ((DoctorEntity)App.AuthenticatedUser.User).Costo = options.PrecioDeCitaFisica.ToString();
                ((DoctorEntity)App.AuthenticatedUser.User).AdmiteCitaVirtual = options.AdmiteCitaVirtual;
                ((DoctorEntity)App.AuthenticatedUser.User).PrecioDeCita = options.PrecioDeCitaVirtual.ToString();

                App.SetAuthenticatedUser(App.AuthenticatedUser);
                await Application.Current.SavePropertiesAsync();
            }

            return result;
        }
        /// <summary>
        /// Copies the seven weekday flags onto the stored doctor only when the server answers true,
        /// then stores the user and calls SavePropertiesAsync.
        /// </summary>
        public async Task<MethodResult<bool>> UpdateMedicalCareDayAsync(DoctorMedicalCareDays medicalCareDays)  // Actualizar Consultas del Doctor del Doctor
        {
            if (App.AuthenticatedUser is null) return new MethodResult<bool>();

            var result = await ApiClient.Instance.PostAsync<bool, DoctorMedicalCareDays>(DoctorUpdateMedicalCareDaysUrl, medicalCareDays);
            if (result.Result)
            {
                ((DoctorEntity)App.AuthenticatedUser.User).At_Lunes = medicalCareDays.At_Lunes;
                ((DoctorEntity)App.AuthenticatedUser.User).At_Martes = medicalCareDays.At_Martes;
                ((DoctorEntity)App.AuthenticatedUser.User).At_Miercoles = medicalCareDays.At_Miercoles;
                ((DoctorEntity)App.AuthenticatedUser.User).At_Jueves = medicalCareDays.At_Jueves;
                ((DoctorEntity)App.AuthenticatedUser.User).At_Viernes = medicalCareDays.At_Viernes;
                ((DoctorEntity)App.AuthenticatedUser.User).At_Sabado = medicalCareDays.At_Sabado;
                ((DoctorEntity)App.AuthenticatedUser.User).At_Domingo = medicalCareDays.At_Domingo;

                App.SetAuthenticatedUser(App.AuthenticatedUser);
                await Application.Current.SavePropertiesAsync();
            }

            return result;
        }
        /// <summary>
        /// Returns the typed doctor or patient result as a UserEntityBase, keeping the exception,
        /// so callers can handle both kinds alike.
        /// </summary>
        public async Task<MethodResult<UserEntityBase>> GetUserAsync(int userId, bool isDoctor)
        {
            if (isDoctor)
            {
                var getResult = await GetDoctorAsync(userId);
                return new MethodResult<UserEntityBase>(getResult.Result)
                { Exception = getResult.Exception };
            }
            else
            {
                var getResult = await GetPacienteAsync(userId);
                return new MethodResult<UserEntityBase>(getResult.Result)
                { Exception = getResult.Exception };
            }
        }
        /// <summary>
        /// Sends the password plus each side that has bytes: the front as "&lt;name&gt;1", the back
        /// as "&lt;name&gt;2", where the name depends on documentType. For example, an official
        /// identification with only a front image sends one file part named
        /// ImagenIdentificacionOficial1; empty or null sides are left out.
        /// </summary>
        public async Task<MethodResult<bool>> SendDoctorDocumentAsync(byte[] frontData,              // Subir foto del Documento del Doctor
                                                                  string frontFileName,
                                                                  byte[] backData,
                                                                  string backFileName,
                                                                  string password,
                                                                  DoctorDocumentType documentType)
        {
            string url = string.Format(UploadDoctorDocumentUrl, documentType);
            try
            {
                // Any type other than OfficialIdentification and ProfessionalCertificate uses the
                // ImagenCedulaProfesional name.
                string documentName = documentType == DoctorDocumentType.OfficialIdentification ? "ImagenIdentificacionOficial" :
                                      documentType == DoctorDocumentType.ProfessionalCertificate ? "ImagenCertificadoProfesional" :
                                      "ImagenCedulaProfesional";
                string document1Name = $"\"{documentName}1\"";
                string document2Name = $"\"{documentName}2\"";
                MultipartFormDataContent content =
                        new MultipartFormDataContent
                        {
                            { new StringContent(password, Encoding.UTF8), "password" }                        
                        };

                if (frontData != null && frontData.Length > 0)
                    content.Add(new ByteArrayContent(frontData), document1Name, "\"" + frontFileName + "\"");
                if (backData != null && backData.Length > 0)
                    content.Add(new ByteArrayContent(backData), document2Name, "\"" + backFileName + "\"");

                var responseMessage = await ApiClient.Instance.Client.PostAsync(url, content);
                
                MethodResult<bool> methodResult = new() { Exception = await ApiClient.CheckResponseMessageAsync(responseMessage, false, false) };
                if (methodResult.Exception is null)
                {
                    await ApiClient.Instance.DeserializeResponse(responseMessage, methodResult);
                }
                return methodResult;
            }
            catch (Exception ex)
            {
                // Errors are reported and turned into a false result the same way as in
                // SendImageAsync.
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    { "AuthenticatedUser", App.AuthenticatedUser?.Identity },
                    { "URL", url },
                    { "Action", "SendDoctorDocumentAsync" },
                });
                return new MethodResult<bool>(false) { Exception = ex.Message };
            }
        }

        /// <summary>
        /// Sends the side, written as its enum member name, and the password as form fields; errors
        /// are handled as in SendImageAsync.
        /// </summary>
        public async Task<MethodResult<bool>> DeleteDoctorDocumentAsync(string password,        // Eliminar foto del Documento del Doctor
                                                                  DoctorDocumentType documentType,
                                                                  DocumentSide documentSide)
        {
            string url = string.Format(DeleteDoctorDocumentUrl, documentType);

            try
            {
                HttpContent content =
                    new MultipartFormDataContent
                    {
                        { new StringContent(documentSide.ToString(), Encoding.UTF8), "documentSide" },
                        { new StringContent(password, Encoding.UTF8), "password" }
                    };
                var responseMessage = await ApiClient.Instance.Client.PostAsync(url, content);

                MethodResult<bool> methodResult = new() { Exception = await ApiClient.CheckResponseMessageAsync(responseMessage, false, false) };
                if (methodResult.Exception is null)
                {
                    await ApiClient.Instance.DeserializeResponse(responseMessage, methodResult);
                }

                return methodResult;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    { "AuthenticatedUser", App.AuthenticatedUser?.Identity },
                    { "URL", url },
                    { "Action", "DeleteDoctorDocumentAsync" },
                });
                return new MethodResult<bool>(false) { Exception = ex.Message };
            }
        }

        /// <summary>
        /// documentType is sent by its enum member name, and the reply is read as an array of
        /// status entries.
        /// </summary>
        public async Task<MethodResult<DocumentStatusModel[]>> GetDocumentStatusAsync(DoctorDocumentType documentType)
        {
            return await ApiClient.Instance.GetAsync<DocumentStatusModel[]>(string.Format(GetDoctorDocumentUrl, documentType.ToString()), false);
        }

        /// <summary>
        /// Builds the payment page URL for the signed-in user from AuthenticatedUser.UserId, with
        /// the advance-payment flag set to Si.
        /// </summary>
        public string GetDoctorPaymentUrl()
        {
            return ApiClient.Instance.ResolveRelativeUrl("PagoPayPal" + 
                                                        "?IdDoctor=" + 
                                                        App.AuthenticatedUser.UserId.ToString() +
                                                        "&PagoServiciosAnticipado=Si");
        }

        /// <summary>
        /// Non-doctors get false without any request.
        /// </summary>
        public async Task<MethodResult<bool>> CanPayServiceAsync()
        {
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                return await ApiClient.Instance.GetAsync<bool>(DoctorServicePaymentUrl, false);
            }
            return new MethodResult<bool>(false);
        }

        /// <summary>
        /// Non-doctors get null, meaning no error, without any request; for doctors, whatever the
        /// call returns.
        /// </summary>
        public async Task<MethodResultException> CancelServicePaymentAsync()
        {
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                return await ApiClient.Instance.GetAsync(DoctorCancelServicePaymentUrl, false);
            }
            return null;
        }

        /// <summary>
        /// Always completes with null, without any request.
        /// </summary>
        public async Task<MethodResultException> CancelServiceDonationAsync()
        {
            return null;
        }

        /// <summary>
        /// Non-doctors get a null result without any request.
        /// </summary>
        public async Task<MethodResult<string>> ReloadDoctorPaymentStateAsync()    // Recargar estado del pago del Doctor
        {
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                return await ApiClient.Instance.GetAsync<string>(DoctorRefreshPaymentStateUrl, false);
            }
            return new MethodResult<string>(null);
        }


        /// <summary>
        /// Non-doctors get a null result without any request.
        /// </summary>
        public async Task<MethodResult<DoctorPaymentInformation>> GetDoctorPaymentInformationAsync()
        {
            if (App.AuthenticatedUser.User.IsDoctor())
            {
                return await ApiClient.Instance.GetAsync<DoctorPaymentInformation>(DoctorPaymentInformationUrl, false);
            }
            return new MethodResult<DoctorPaymentInformation>(null);
        }

        /// <summary>
        /// Returns a fixed donation page address; no request is made.
        /// </summary>
        public string GetDonateUrl()
        {
            return "https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID";
        }

        #endregion
    }
}
