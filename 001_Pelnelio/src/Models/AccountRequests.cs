/*
 * Request bodies for sign-in and for password and e-mail changes, plus the reply to an e-mail
 * update; ApiClient serializes them to JSON.
 */
namespace Pelnelio.Models
{
    public class LoginRequestDto
    {
        public string Identity { get; set; }
        public string Password { get; set; }
    }

    public class NewPasswordRequest
    {
        public string Identity { get; set; }
        public string NewPassword { get; set; }
        public string OldPassword { get; set; }
    }

    public class NewEmailRequest
    {
        public string Identity { get; set; }
        public string NewEmail { get; set; }
        public string Password { get; set; }
        public EmailType EmailType { get; set; }
    }

    public class UpdateEmailResult
    {
        public ValidationByTokenType ValidationType { get; set; }
        public string Email { get; set; }
    }
}
