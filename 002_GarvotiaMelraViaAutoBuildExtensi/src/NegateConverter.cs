/*
 * Value converter that negates booleans and signed numbers, using the same operation both ways
 * since negating twice restores the value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	public sealed class NegateConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Negate(value);
		}

		public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Negate(value);
		}
		private object Negate(object value)
		{
			if (value is null)
				return null!;
			if (value is bool vbool)
				return !vbool;

			// Unary minus on a short yields an int, so the short case returns a boxed int.
			if (value is int vint)
				return (-vint);
			if (value is double vdbl)
				return (-vdbl);
			if (value is short vshrt)
				return (-vshrt);
			if (value is float vflt)
				return (-vflt);

			// Any other type, including long and decimal, is rejected with an exception rather
			// than passed through.
			throw new ArgumentException("Cannot negate values of type " + value.GetType().Name);
		}
	}
}
