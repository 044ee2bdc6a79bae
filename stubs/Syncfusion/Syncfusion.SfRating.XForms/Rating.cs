// Stand-in for Syncfusion's Xamarin.Forms SfRating, which is paid and not served. It shows its
// Value as text, with only the members Pelnelio uses.
using System.Globalization;
using Xamarin.Forms;

namespace Syncfusion.SfRating.XForms
{
    public enum Precision { Standard, Half, Exact }

    public class SfRatingSettings
    {
        public Color RatedFill { get; set; }
        public Color UnRatedFill { get; set; }
        public Color RatedStroke { get; set; }
        public Color UnRatedStroke { get; set; }
    }

    /// <summary>
    /// Unlike Syncfusion's SfRating, which draws rating items, this stub only shows Value as text,
    /// and ItemSize, Precision, ReadOnly and RatingSettings change nothing.
    /// </summary>
    public class SfRating : ContentView
    {
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double), typeof(SfRating), 0d,
                propertyChanged: (b, o, n) => ((SfRating)b).ShowValue());

        private readonly Label _label = new Label();

        public SfRating()
        {
            Content = _label;
            ShowValue();
        }

        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public int ItemCount { get; set; } = 5;
        public double ItemSize { get; set; }
        public Precision Precision { get; set; }
        public bool ReadOnly { get; set; }
        public SfRatingSettings RatingSettings { get; set; }

        private void ShowValue() => _label.Text = Value.ToString("0.#", CultureInfo.InvariantCulture) + "/" + ItemCount + " \u2605";
    }
}
