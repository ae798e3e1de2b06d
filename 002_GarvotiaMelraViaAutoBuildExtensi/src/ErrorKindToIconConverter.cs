/*
 * WPF value converter that turns an error-entry kind string into the warning or error icon for
 * display. Any other value yields no image, including a non-string or null, which the "as" cast
 * turns into null. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    public class ErrorKindToIconConverter : IValueConverter
    {
        /// <summary>
        /// Each icon is loaded the first time it is needed and then reused by every later
        /// conversion of this converter instance.
        /// </summary>
        readonly Lazy<ImageSource> m_warningIcon = new Lazy<ImageSource>(() => BuildItemVM.LoadIcon("icnWarning.png"));
        readonly Lazy<ImageSource> m_errorIcon = new Lazy<ImageSource>(() => BuildItemVM.LoadIcon("icnError.png"));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var kind = value as string;
            switch (kind)
            {
                case ErrorEntryKind.Warning:
                    return m_warningIcon.Value;
                case ErrorEntryKind.Error:
                    return m_errorIcon.Value;
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
