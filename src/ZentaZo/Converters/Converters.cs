/*
 * WPF binding converters that map a boolean to a Visibility, to one of two named styles, or to its
 * inverse. Each tests the bound value with "is true", so null, false and any non-bool value all
 * take the false branch.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ZentaZo.Models;

namespace ZentaZo.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is true ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => value is Visibility.Visible;
    }

    public class BoolToNavStyleConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            string key = value is true ? "NavItemActive" : "NavItem";
            // FindResource throws if the key is not among the application's resources, so both
            // NavItemActive and NavItem must be defined; converting back is not supported.
            return Application.Current.FindResource(key);
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => !(value is true);
        /// <summary>
        /// Negates in both directions so a two-way binding round-trips; a null source becomes true
        /// either way.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => !(value is true);
    }

    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is true ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => value is Visibility.Collapsed;
    }
}
