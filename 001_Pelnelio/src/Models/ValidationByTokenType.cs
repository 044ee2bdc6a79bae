/*
 * Kinds of token validation, with implicit values 0 to 2.
 */
namespace Pelnelio.Models
{
    public enum ValidationByTokenType
    {
        Email,
        PayPalEmail,
        PasswordChange,
    }
}
