/*
 * WPF value converters for bindings: one turns a bool into a Visibility, and two turn an
 * IssueSeverity into a brush or an emoji glyph for display.
 */
using TordeVik.DatabaseValidator.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TordeVik.DatabaseValidator.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Any non-bool value, null included, gives Collapsed rather than Hidden, so the element
        /// takes no layout space.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Visible maps back to true; Hidden, Collapsed and any non-Visibility value all
            // give false.
            if (value is Visibility visibility)
                return visibility == Visibility.Visible;
            return false;
        }
    }

    public class SeverityColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is IssueSeverity severity)
            {
                // A value outside the four named severities falls to the default arm and gets the
                // same color as Low.
                string colorHex = severity switch
                {
                    IssueSeverity.Critical => "#DC3545",
                    IssueSeverity.High => "#FD7E14",
                    IssueSeverity.Medium => "#FFC107",
                    IssueSeverity.Low => "#6C757D",
                    _ => "#6C757D"
                };
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            }
            // A null or non-severity input yields a black brush instead of throwing.
            return new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Throws, so this converter works only in one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public class SeverityIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is IssueSeverity severity)
            {
                return severity switch
                {
                    IssueSeverity.Critical => "🔴",
                    IssueSeverity.High => "🟠",
                    IssueSeverity.Medium => "🟡",
                    IssueSeverity.Low => "🟢",
                    _ => "⚪"
                };
            }
            // A non-severity input gets the same glyph as an unrecognized severity value.
            return "⚪";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
