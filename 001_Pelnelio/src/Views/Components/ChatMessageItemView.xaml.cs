/*
 * Shows one chat message as a styled bubble, driven by the bound ChatMessageViewModel. Setting
 * MessageItem and changing the binding context both lead to LoadMessage, which skips a message
 * whose Id matches the last one shown. Colors, alignment and avatars are re-applied only when the
 * sender type differs from the previous one. UpdatePhotos fills each avatar once from the user
 * cache and shows only the one on the sender's side.
 */
#pragma warning disable CS0612 // Type or member is obsolete

using Pelnelio.Data.Core;
using Pelnelio.Services;
using Pelnelio.Services.Users;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pelnelio.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatMessageItemView : ContentView
    {
        /// <summary>
        /// Declared as object, but the MessageItem getter casts it, so any value bound here must be
        /// a ChatMessageViewModel.
        /// </summary>
        public static readonly BindableProperty MessageItemProperty = BindableProperty.Create("MessageItem", typeof(object), typeof(ChatMessageItemView), new ViewModels.ChatMessageViewModel(), BindingMode.OneWay, propertyChanged: OnStateChanged);
        public ViewModels.ChatMessageViewModel MessageItem { get => (ViewModels.ChatMessageViewModel)GetValue(MessageItemProperty); set => SetValue(MessageItemProperty, value); }
        private int previousMessageId;
        /// <summary>
        /// Null until a message is styled, so the first message always passes the sender-type
        /// check.
        /// </summary>
        private UserType? previousSenderType;

        public ChatMessageItemView()
        {
            InitializeComponent();
            LoadMessage();
        }
        private void LoadMessage()
        {
            if (MessageItem?.Message == null)
                return;
            // previousMessageId starts at 0, so a first message with Id 0 counts as already shown.
            if (previousMessageId == MessageItem.Message.Id)
                return;
            previousMessageId = MessageItem.Message.Id;

            if (previousSenderType != MessageItem.Message.SenderType)
            {
                // The style changes are batched so the view lays out once rather than after each
                // assignment.
                BatchBegin();
                // Ownership is decided by user type, not user identity: a sender type equal to the
                // signed-in user's type gives white text on the accent color, aligned to the end.
                bool isCurrentUserMessage = App.AuthenticatedUser.UserType == MessageItem.Message.SenderType;
                MessageBorder.CornerRadius = 10;
                MessageLabel.TextColor = isCurrentUserMessage ? Color.White : AppColors.PrimaryColor;
                MessageBorder.BackgroundColor = isCurrentUserMessage ? AppColors.AccentColor : Color.White;
                previousSenderType = MessageItem.Message.SenderType;
                UpdatePhotos(isCurrentUserMessage);
                MessageDateLabel.HorizontalOptions = MessageBorder.HorizontalOptions = isCurrentUserMessage ? LayoutOptions.EndAndExpand : LayoutOptions.StartAndExpand;
                BatchCommit();
            }
        }

        private void UpdatePhotos(bool isCurrentUserMessage)
        {
            // Each photo source is set only once, so binding a different OtherUser later keeps the
            // first photo.
            if (SenderPhotoImage.Source == null)
            {
                SenderPhotoImage.Source = UserService.Instance.GetCachedPhoto(App.AuthenticatedUser.User, true);
            }
            if (RecipientPhotoImage.Source == null)
            {
                RecipientPhotoImage.Source = UserService.Instance.GetCachedPhoto(MessageItem.OtherUser, true);
            }
            // Example: for the current user's message, SenderPhoto is shown and RecipientPhoto is
            // hidden.
            var activePhoto = isCurrentUserMessage ? SenderPhoto : RecipientPhoto;
            activePhoto.IsVisible = true;
            var deactivatedPhoto = isCurrentUserMessage ? RecipientPhoto : SenderPhoto;
            deactivatedPhoto.IsVisible = false;
        }

        private static void OnStateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((ChatMessageItemView)bindable).LoadMessage();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            LoadMessage();
        }
    }
}
