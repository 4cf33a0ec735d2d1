using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CodeTrack.Converters
{
    /// <summary>
    /// Base of the program's converters, for single and multi bindings. T is the converter itself, so XAML can use it
    /// as a markup extension ({conv:SomeConverter}) as well as a resource. Derived converters override the OnConvert
    /// they need.
    /// </summary>
    public class BaseConverter<T> : MarkupExtension, IValueConverter, IMultiValueConverter
        where T : class, new()
    {
        private static T _Instance;

        public BaseConverter()
        {
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _Instance ?? (_Instance = new T());
        }

        protected virtual object OnConvert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        protected virtual object OnConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        public virtual object OnConvert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return OnConvert(value, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return OnConvertBack(value, targetType, parameter, culture);
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return OnConvert(values, targetType, parameter, culture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
