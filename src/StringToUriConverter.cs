/*
 * Binding converter between strings and Uri values, so bound text can feed hyperlink targets and
 * be read back as a string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DefinitionLibrary.UI
{
    public class StringToUriConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not a string, including null, converts to null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string s)
            {
                // Relative or absolute, so custom protocols are accepted too.
                // Invalid URIs throw.
                return new Uri(s, UriKind.RelativeOrAbsolute);
            }
            return null;
        }

        /// <summary>
        /// Reverse direction: a Uri becomes its string form; anything else becomes null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Uri uri)
            {
                return uri.ToString();
            }
            return null;
        }
    }
}
