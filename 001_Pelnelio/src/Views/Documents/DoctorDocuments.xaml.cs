/*
 * Shows a doctor's document screen and manages the front official photo. The constructor adds
 * three document views and starts a status fetch that it does not await. That fetch chooses
 * between an accepted-status label and the take-photo button. Tapping the button first gets camera
 * permission, either directly or through a permission event. The status is then fetched again, and
 * the photo web page opens only when a status is known and not accepted. The shared field
 * frontDocumentStatus carries the fetched status from the load step to the navigation step.
 */
using Pelnelio.API;
using Pelnelio.Models;
using Pelnelio.Services;
using Pelnelio.Services.Users;
using Pelnelio.Views.Components;
using Newtonsoft.Json;
using Syncfusion.XForms.Buttons;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.Documents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DoctorDocuments : ContentPage
    {
        private DocumentStatusModel _frontDocument;
        private string frontDocumentStatus;
        public DoctorDocuments()
        {
            this.BindingContext = this;
            InitializeComponent();
            // Not awaited, so the three document views below are added before the status comes
            // back.
            LoadDocumentAsync(1);
            DoctorDocumentsContainer.Children.Add(new DoctorDocumentView(DoctorDocumentType.OfficialIdentification));
            DoctorDocumentsContainer.Children.Add(new DoctorDocumentView(DoctorDocumentType.ProfessionalLicense));
            DoctorDocumentsContainer.Children.Add(new DoctorDocumentView(DoctorDocumentType.ProfessionalCertificate));
        }

        /// <summary>
        /// Load is 1 for the first load and 2 from the take-photo flow. With 2, an accepted photo
        /// shows an approval alert instead of the send-documents notice.
        /// </summary>
        private async Task LoadDocumentAsync(int Load)
        {
            var page= App.GetCurrentPage();
            var documentStatusRequest = await UserService.Instance.GetDocumentStatusAsync(DoctorDocumentType.OfficialPhotoDoctor);
            var result = documentStatusRequest;

            if (result.Exception != null)
            {
                // No status is known, so the take-photo flow does not go on.
                frontDocumentStatus = null;
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Document_ErrorGettingStatusMessage, ResValues.ConfirmOK);
                // Pops the page that App.GetCurrentPage returned before the request began.
                await page.Navigation.PopAsync();
            }
            else
            {
                // The label and button changes are made on the main thread.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // First throws if no returned entry has the front side.
                    _frontDocument = result.Result.First(x => x.DocumentSide == DocumentSide.Front);
                    frontDocumentStatus = GetDocumentStatus(_frontDocument.Status);
                    // Both sides pass through GetDocumentStatus, so this compares the resource
                    // strings for the two statuses.
                    if (frontDocumentStatus == GetDocumentStatus(DocumentStatus.Accepted))
                    {
                        PhotoStatus.Text = frontDocumentStatus;
                        PhotoStatus.IsVisible = true;
                        GoToTakePhoto.IsVisible = false;
                        if (Load==2)
                        {
                            // The alert is not awaited because the lambda is synchronous.
                            _ = DisplayAlert(ResValues.InformationLabel, ResValues.Error_PhotoApproved, ResValues.ConfirmOK);
                        }
                    } else
                    {
                        PhotoStatus.Text = "";
                        PhotoStatus.IsVisible = false;
                        GoToTakePhoto.IsVisible = true;
                    }
                });
            }
            // The notice follows a status that came back, unless the approval alert already
            // answered the take-photo flow.
            if (result.Exception == null && !(Load == 2 && frontDocumentStatus == GetDocumentStatus(DocumentStatus.Accepted)))
                await DisplayAlert(ResValues.InformationLabel, ResValues.SendDocumentsMessage, ResValues.ConfirmOK);
        }

        private async void GoToTakePhoto_Clicked(object sender, EventArgs e)
        {
            var videochatService = DependencyService.Get<ICameraService>();
            if (!videochatService.HasCapturePermission)
            {
                // Navigation then waits for the permission event instead of continuing here; one
                // subscription whatever the number of taps.
                videochatService.PermissionAcquired -= CameraService_PermissionAcquired;
                videochatService.PermissionAcquired += CameraService_PermissionAcquired;
                videochatService.RequestCapturePermission();
            }
            else
            {
                await GoToTakePhotoPageAsync();
            }
        }

        private async void CameraService_PermissionAcquired(object sender, EventArgs e)
        {
            // Unsubscribing first means a later permission event cannot start a second navigation.
            DependencyService.Get<ICameraService>().PermissionAcquired -= CameraService_PermissionAcquired;
            await GoToTakePhotoPageAsync();
        }

        private async Task GoToTakePhotoPageAsync()
        {
            // Refreshes frontDocumentStatus so the check below uses the current status, not the
            // one from page load.
            await LoadDocumentAsync(2);

            // A null status after a failed fetch skips navigation. An accepted status also skips
            // it, because the label has already replaced the button.
            if (frontDocumentStatus != null && frontDocumentStatus != GetDocumentStatus(DocumentStatus.Accepted))
            {
                var takePhotoUrl = ApiClient.Instance.ResolveRelativeUrl($"Tomar-Foto?IdDoctor={ (App.AuthenticatedUser.UserId) }");
                var testUrl = ApiClient.Instance.ResolveRelativeUrl($"test.php");
                var takePhotoPage = new DefaultWebViewPage(takePhotoUrl, ResValues.TakeIdentifyPhoto, showCloseButton: true);
                await this.Navigation.PushAsync(takePhotoPage);
            }
        }

        private string GetDocumentStatus(DocumentStatus documentStatus)
        {
            // Builds the resource key from the enum name, for example DocumentStatus_Accepted, and
            // returns its localized text.
            return ResValues.ResourceManager.GetString($"DocumentStatus_{documentStatus}");
        }

    }
}
