/*
 * Ignores the bound value and returns AvalonEdit's registered "C#" highlighting definition, so a
 * bound editor is always highlighted as C#.
 */
using ICSharpCode.AvalonEdit.Highlighting;
using System;
using System.Globalization;
using System.Windows;

namespace CodeTrack.Converters {
    public class CSharpHighlightingConverter : BaseConverter<CSharpHighlightingConverter> {
        protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture) {
            var c = HighlightingManager.Instance.GetDefinition("C#");
            return c;
        }
    }
}
