using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelnelio.Models
{
    /// <summary>
    /// A list entry from the API; pickers show its Value.
    /// </summary>
    public class SimpleItemModel
    {
        public int Key { get; set; }
        public string Value { get; set; }
        public override string ToString() => Value;
    }

    public class SimpleItemModelString
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public override string ToString() => Value;
    }

    public class CountrySimpleItemModel : SimpleItemModel
    {
        public bool AceptaDivisaPayPal { get; set; }
        public string Divisa { get; set; }
    }

    /// <summary>
    /// A time zone whose Value holds its offset from UTC, such as "(UTC-06:00) Mexico City".
    /// </summary>
    public class TimeZoneItem : SimpleItemModel
    {
        public TimeZoneItem(int key, string value)
        {
            Key = key;
            Value = value;
            var offset = Regex.Match(value ?? string.Empty, @"([+-])(\d{1,2}):(\d{2})");
            if (offset.Success)
            {
                UtcOffset = new TimeSpan(int.Parse(offset.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(offset.Groups[3].Value, CultureInfo.InvariantCulture), 0);
                if (offset.Groups[1].Value == "-") UtcOffset = UtcOffset.Negate();
            }
        }

        public TimeSpan UtcOffset { get; }
    }
}
