/*
 * Extension methods convert System.Drawing and Xamarin.Forms colours into opaque Android colours,
 * dropping alpha. AndroidAppColors converts two shared app colours once, when the type is first
 * used.
 */
namespace Pelnelio.Droid
{
    using Android.Graphics;
    using System.Drawing;

    public static class AndroidColorHelper
    {
        public static Android.Graphics.Color ToAndroidColor(this System.Drawing.Color color)
        {
            // System.Drawing channels are already bytes from 0 to 255, so they pass through
            // unscaled.
            return Android.Graphics.Color.Rgb(System.Convert.ToInt16(color.R), System.Convert.ToInt16(color.G), System.Convert.ToInt16(color.B));
        }

        /// <summary>
        /// Example: R 0.5 gives 127.5, which Convert.ToInt16 rounds to the even value 128.
        /// </summary>
        public static Android.Graphics.Color ToAndroidColor(this Xamarin.Forms.Color color)
        {
            // Xamarin.Forms.Color channels are doubles from 0 to 1, so each is scaled to 0–255.
            return Android.Graphics.Color.Rgb(System.Convert.ToInt16(color.R * 255), System.Convert.ToInt16(color.G * 255), System.Convert.ToInt16(color.B * 255));
        }
    }

    public class AndroidAppColors
    {
        /// <summary>
        /// Static initialisers run once, so later changes to AppColors are not picked up.
        /// </summary>
        public static Android.Graphics.Color DefaultTextColor = AppColors.DefaultTextColor.ToAndroidColor();
        public static Android.Graphics.Color DefaultPlaceholderColor = AppColors.DefaultPlaceholderColor.ToAndroidColor();
    }
}
