/*
 * Forward, reduces a collection to its first item, or to null when the value is not a collection
 * or is empty. Back, wraps a single value in a one-element array typed by the target type's first
 * generic argument.
 */
using System;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;

namespace CodeTrack.Converters
{
    public class ItemsToFirstConverter : BaseConverter<ItemsToFirstConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is IEnumerable listOfItems))
            {
                return null;
            }
            return listOfItems.Cast<object>().FirstOrDefault();
        }

        protected override object OnConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-generic target type has no element type to build an array of, so null is
            // returned.
            if (targetType.GenericTypeArguments.Length == 0)
            {
                return null;
            }
            if (value == null)
            {
                return null;
            }
            var rez = Array.CreateInstance(targetType.GenericTypeArguments[0], 1);
            // Expression.Convert applies boxing and user-defined conversions, e.g. target
            // List<string> with value "a" gives a string[] holding "a"; it throws when no
            // conversion exists.
            UnaryExpression valueExp = Expression.Convert(Expression.Constant(value), targetType.GenericTypeArguments[0]);
            var converted = Expression.Lambda(valueExp).Compile().DynamicInvoke();
            rez.SetValue(converted, 0);
            return rez;
        }
    }
}
