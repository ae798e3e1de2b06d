/*
 * Value converter that collapses an element when the bound value is null and shows it otherwise;
 * converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	public sealed class NullToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value == null ? Visibility.Collapsed : Visibility.Visible;
		}

		public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
