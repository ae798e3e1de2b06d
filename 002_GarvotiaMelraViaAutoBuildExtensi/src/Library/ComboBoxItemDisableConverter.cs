/*
 * WPF value converter that turns a bound value into a flag: null stays null, any non-string gives
 * false, and only the exact string "*" gives true. ConvertBack is not supported and throws.
 */
namespace Garvotia.MelraVia.AutoBuildExtension.Library
{
   using System;
   using System.Globalization;
   using System.Windows.Data;

   public class ComboBoxItemDisableConverter : IValueConverter
   {
      #region IValueConverter Members

      public object Convert(object value, Type targetType,
          object parameter, CultureInfo culture)
      {
         if (value == null) return null;
         if (!(value is string)) return false;
         return (string)value == "*";
      }

      public object ConvertBack(object value, Type targetType,
          object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }

      #endregion
   }
}
