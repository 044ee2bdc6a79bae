/*
 * Shows the front and back side of one doctor document type, lets the user pick images for sides
 * the server lacks, delete stored sides and send the picked files. The constructor starts
 * LoadDocumentAsync, which fetches both sides' status from UserService and sets labels and button
 * visibility from it. Upload handlers only keep the picked file in _frontFile or _backFile;
 * nothing is sent until SendDocuments_Clicked asks for a password, checks each still-missing side
 * has a file, sends both and reloads the status. Busy state is set on the current page through
 * SetIsBusy.
 */
using System.Threading.Tasks;
using System.Linq;

using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.Services.Users;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DoctorDocumentView : ContentView
    {
        /// <summary>
        /// Chooses the title, the status request and the delete and send calls; fixed for the
        /// view's life.
        /// </summary>
        private readonly DoctorDocumentType _doctorDocumentType;

        /// <summary>
        /// Files picked on the device but not yet sent; null before a pick, after a cancelled pick
        /// and after a remove.
        /// </summary>
        private PickedFile _frontFile;
        private PickedFile _backFile;
        /// <summary>
        /// Server status of each side, set by LoadDocumentAsync, which must have finished before
        /// the remove handlers read Status.
        /// </summary>
        private DocumentStatusModel _frontDocument;
        private DocumentStatusModel _backDocument;

        public DoctorDocumentView(DoctorDocumentType doctorDocumentType)
        {
            InitializeComponent();
            _doctorDocumentType = doctorDocumentType;

            // The task is not awaited, so the constructor returns before the status arrives.
            LoadDocumentAsync();
        }

        private async Task LoadDocumentAsync()
        {
            SetIsBusy(true);

            var page = App.GetCurrentPage();

            // The key is built from the enum name, so each DoctorDocumentType value needs a
            // matching DoctorDocumentType_ resource entry.
            DocumentTypeTitleLabel.Text = ResValues.ResourceManager.GetString($"DoctorDocumentType_{_doctorDocumentType}");

            var documentStatusResult = await UserService.Instance.GetDocumentStatusAsync(_doctorDocumentType);
            if (documentStatusResult.Exception != null)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Document_ErrorGettingStatusMessage, ResValues.ConfirmOK);
                // Continues after the pop, so the container is still shown and busy cleared below.
                await page.Navigation.PopAsync();
            }
            else
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // First throws if no entry has this side, so the service result must hold one
                    // Front and one Back entry.
                    _frontDocument = documentStatusResult.Result.First(x => x.DocumentSide == DocumentSide.Front);
                    var frontDocumentStatus = GetDocumentStatus(_frontDocument.Status);
                    FrontFileNameWithStatus.Text = string.IsNullOrWhiteSpace(_frontDocument.FileName) ? frontDocumentStatus :  GetFileNameWithStatus(_frontDocument.FileName, frontDocumentStatus);
                    // Upload shows only for Missing; Remove shows for any other status except
                    // Accepted, so an accepted side shows neither button.
                    ButtonUploadFrontDocument.IsVisible = _frontDocument.Status == DocumentStatus.Missing;
                    ButtonRemoveFrontDocument.IsVisible = !ButtonUploadFrontDocument.IsVisible && _frontDocument.Status != DocumentStatus.Accepted;

                    _backDocument = documentStatusResult.Result.First(x => x.DocumentSide == DocumentSide.Back);
                    var backDocumentStatus = GetDocumentStatus(_backDocument.Status);
                    BackFileNameWithStatus.Text = string.IsNullOrWhiteSpace(_backDocument.FileName) ? backDocumentStatus : GetFileNameWithStatus(_backDocument.FileName, backDocumentStatus);
                    ButtonUploadBackDocument.IsVisible = _backDocument.Status == DocumentStatus.Missing;
                    ButtonRemoveBackDocument.IsVisible = !ButtonUploadBackDocument.IsVisible && _backDocument.Status != DocumentStatus.Accepted;

                    // Send stays visible while at least one side is not Accepted.
                    SendDocuments.IsVisible = _backDocument.Status != DocumentStatus.Accepted || _frontDocument.Status != DocumentStatus.Accepted;
                });
            }

            DocumentContainerLayout.IsVisible = true;

            SetIsBusy(false);
        }

        /// <summary>
        /// Turns the enum into its resource text first; used to label a freshly picked file.
        /// </summary>
        private string GetFileNameWithStatus(string fileName, DocumentStatus documentStatus) => GetFileNameWithStatus(fileName, GetDocumentStatus(documentStatus));
        private string GetFileNameWithStatus(string fileName, string documentStatus)
        {
            return $"{fileName} | {documentStatus}";
        }

        private string GetDocumentStatus(DocumentStatus documentStatus)
        {
            // Same pattern as the title: each DocumentStatus value needs a DocumentStatus_
            // resource entry.
            return ResValues.ResourceManager.GetString($"DocumentStatus_{documentStatus}");
        }

        private async void ButtonUploadFrontDocument_Clicked(object sender, System.EventArgs e)
        {
            // A cancelled pick stores null and returns before any control changes.
            _frontFile = await ImagePickerService.PickImageAsync(App.GetCurrentPage(), false, true, true);
            if (_frontFile == null)
                return;

            SetIsBusy(true);

            // Labelled with the Missing status text because the server still holds nothing for
            // this side.
            FrontFileNameWithStatus.Text = GetFileNameWithStatus(_frontFile.FileName, DocumentStatus.Missing);
            ButtonRemoveFrontDocument.IsVisible = true;
            ButtonUploadFrontDocument.IsVisible = false;

            SetIsBusy(false);
        }

        private async void ButtonRemoveFrontDocument_Clicked(object sender, System.EventArgs e)
        {
            // A side still Missing exists only as a local pick, so removing it skips the password
            // and the server call.
            if (_frontDocument.Status != DocumentStatus.Missing)
            {
                var password = await AskForPasswordAsync();
                if (string.IsNullOrEmpty(password))
                    return;

                SetIsBusy(true);

                var deleteResult = await UserService.Instance.DeleteDoctorDocumentAsync(password, _doctorDocumentType, DocumentSide.Front);
                SetIsBusy(false);
                if (deleteResult.Exception != null)
                {
                    // The exception message is shown; the resource text is used only when Message
                    // is null.
                    await DisplayAlert(ResValues.ErrorLabel, deleteResult.Exception.Message ?? ResValues.Error_CannotDeleteDocument, ResValues.ConfirmOK);
                    return;
                }

                // The local model is set to match the server so a later remove of a new pick stays
                // local.
                _frontDocument.Status = DocumentStatus.Missing;
                _frontDocument.FileName = null;
            }

            // Shown both after a server delete and after only dropping a local pick.
            DependencyService.Get<IToast>().Show(ResValues.DocumentDeleteSuccess);

            ButtonRemoveFrontDocument.IsVisible = false;
            ButtonUploadFrontDocument.IsVisible = true;
            FrontFileNameWithStatus.Text = null;
            _frontFile = null;
        }

        private async void ButtonUploadBackDocument_Clicked(object sender, System.EventArgs e)
        {
            _backFile = await ImagePickerService.PickImageAsync(App.GetCurrentPage(), false, true, true);
            if (_backFile == null)
                return;

            SetIsBusy(true);

            BackFileNameWithStatus.Text = GetFileNameWithStatus(_backFile.FileName, DocumentStatus.Missing);
            ButtonRemoveBackDocument.IsVisible = true;
            ButtonUploadBackDocument.IsVisible = false;

            SetIsBusy(false);
        }

        private async void ButtonRemoveBackDocument_Clicked(object sender, System.EventArgs e)
        {
            // Same flow as the front side: server delete only when the back side has a stored
            // status.
            if (_backDocument.Status != DocumentStatus.Missing)
            {
                var password = await AskForPasswordAsync();
                if (string.IsNullOrEmpty(password))
                    return;

                SetIsBusy(true);

                var deleteResult = await UserService.Instance.DeleteDoctorDocumentAsync(password, _doctorDocumentType, DocumentSide.Back);
                SetIsBusy(false);
                if (deleteResult.Exception != null)
                {
                    await DisplayAlert(ResValues.ErrorLabel, deleteResult.Exception.Message ?? ResValues.Error_CannotDeleteDocument, ResValues.ConfirmOK);
                    return;
                }

                // Keeps the back model matching the server so the next remove stays local.
                _backDocument.Status = DocumentStatus.Missing;
                _backDocument.FileName = null;
            }

            DependencyService.Get<IToast>().Show(ResValues.DocumentDeleteSuccess);

            ButtonRemoveBackDocument.IsVisible = false;
            ButtonUploadBackDocument.IsVisible = true;
            BackFileNameWithStatus.Text = null;
            _backFile = null;
        }

        private static void SetIsBusy(bool isBusy)
        {
            // Posted to the main thread without waiting, so it can be called from any thread; the
            // change lands once queued work runs.
            Device.BeginInvokeOnMainThread(() => App.GetCurrentPage().IsBusy = isBusy);
        }

        private async void SendDocuments_Clicked(object sender, System.EventArgs e)
        {
            // An empty or cancelled prompt ends the send without any message.
            var password = await AskForPasswordAsync();
            if (!string.IsNullOrEmpty(password))
            {
                // A visible upload button means the server has nothing for this side, so a pick is
                // required; a side already stored may be sent as null.
                if (_frontFile == null && ButtonUploadFrontDocument.IsVisible)
                {
                    DependencyService.Get<IToast>().Show(ResValues.Error_FrontFileNotSelected);
                    return;
                }

                if (_backFile == null && ButtonUploadBackDocument.IsVisible)
                {
                    DependencyService.Get<IToast>().Show(ResValues.Error_BackFileNotSelected);
                    return;
                }

                SetIsBusy(true);

                // Both sides go in one call, with null data and name for a side that was not
                // picked.
                var result = await UserService.Instance.SendDoctorDocumentAsync(_frontFile?.Data, _frontFile ?. FileName, _backFile?.Data, _backFile?.FileName, password, _doctorDocumentType);

                if(result.Exception != null)
                {
                    await DisplayAlert(ResValues.ErrorLabel, result.Exception.Message ?? ResValues.Error_CannotUploadDocument, ResValues.ConfirmOK);
                }

                // Reloads on success and on failure so the buttons follow the server; the picked
                // files stay in _frontFile and _backFile.
                await LoadDocumentAsync();

                // The reload has already cleared busy; this repeats it before the success toast.
                SetIsBusy(false);
                if (result.Exception == null)
                    DependencyService.Get<IToast>().Show(ResValues.DocumentUploadSuccess);
            }
        }

        private static async Task<string> AskForPasswordAsync()
        {
            // Returns the prompt's result unchanged; callers treat null or empty as cancel.
            var password = await CustomPrompt.DisplayCustomPromptAsync(App.GetCurrentPage(), ResValues.Preferences_Password, null, ResValues.ConfirmOK, ResValues.ConfirmCancel, null, -1, null, "", true);
            return password;
        }

        private static async Task DisplayAlert(string title, string message, string cancel)
        {
            // Alerts go through the current page, as the view itself has no DisplayAlert.
            await App.GetCurrentPage().DisplayAlert(title, message, cancel);
        }
    }
}
