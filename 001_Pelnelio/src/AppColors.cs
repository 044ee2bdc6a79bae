/*
 * Holds the app's shared palette as static Color values, most mirrored by a const string with the
 * same hex code for use where text rather than a Color is needed.
 */
using Xamarin.Forms;
namespace Pelnelio
{
    public class AppColors
    {
        public const string AccentColorString = "#30abd0";
        /// <summary>
        /// Static but not readonly, so any code can reassign these at runtime.
        /// </summary>
        public static Color DefaultTextColor = Color.FromHex("#4d627b");
        public static Color DefaultPlaceholderColor = Color.Gray;
        public static Color AccentColor = Color.FromHex("#30abd0");
        public static Color ButtonLinkTextColor = Color.FromHex("#7a878e");
        public static Color InformationColor = Color.FromHex("#4d627b");
        public static Color DangerColor = Color.FromHex("#f03e3e");
        public static Color SuccessColor = Color.FromHex("#12b886");
        public static Color WarningColor = Color.FromHex("#FCA120");
        public static Color DisabledColor = Color.FromHex("#949494");
        public static Color PrimaryColor = Color.FromHex("#5bc0de");
        public static Color _PrimaryColor = Color.FromHex("#159fc9");
        /// <summary>
        /// Each constant mirrors the Color field of the same stem; change both together, as nothing
        /// derives one from the other.
        /// </summary>
        public const string InformationColorString = "#4d627b";
        public const string DangerColorString = "#f03e3e";
        public const string SuccessColorString = "#12b886";
        public const string WarningColorString = "#FCA120";
        public const string DisabledColorString = "#949494";
        public const string PrimaryColorString = "#5bc0de";
        public const string _PrimaryColorString = "#159fc9";


    }
}
