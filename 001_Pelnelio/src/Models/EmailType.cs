namespace Pelnelio.Models
{
    /// <summary>
    /// Email kinds Main 1 and Paypal 2; the value 0 names no member.
    /// </summary>
    public enum EmailType
    {
        Main = 1, Paypal = 2
    }
}
