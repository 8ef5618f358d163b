/*
 * A one-way binding converter that turns a number of seconds into a short seconds, minutes or
 * hours label.
 */
using System.Globalization;
using System.Windows.Data;

namespace ExpansorDeTexto;

public sealed class DurationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values of other types, including null, are treated as 0.
        double seconds = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            _ => 0
        };
        // For example, 90 gives "1.5 min" and 5430 gives "1 h 30 min". The decimal separator
        // depends on the current culture.
        if (seconds < 60) return $"{seconds:0.#} s";
        if (seconds < 3600) return $"{seconds / 60:0.#} min";
        var time = TimeSpan.FromSeconds(seconds);
        return time.Minutes == 0 ? $"{(int)time.TotalHours} h" : $"{(int)time.TotalHours} h {time.Minutes:00} min";
    }

    /// <summary>
    /// Editing is not supported, so the source value is never updated.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
