/*
 * Entries of the user preferences menu, ten in all, with implicit values 0 to 9.
 */
using Pelnelio.Languages;

namespace Pelnelio.Models
{
    public enum UserPreferencesMenuItemType
    {
        UpdateUserAccountInformation,
        ChatOptions,
        ManageDocuments,
        ChangeEmail,
        ChangePassword,
        RateApp,
        PaymentInformation,
        DonateInformation,
        ChangeLanguage,
        ChangeAccountStatus
    }
}
