/*
 * Extracts the text document from an ILSpy AvalonEdit output for display in an editor. Any other
 * value, a null document or an exception from GetDocument yields a new empty document, so the
 * binding always receives one.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.ILSpy.TextView;
using System;

namespace CodeTrack.Converters
{
    public class InfoTreeItemToCodeConverter : BaseConverter<InfoTreeItemToCodeConverter>
    {
        protected override object OnConvert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                var code = (value as AvalonEditTextOutput)?.GetDocument();
                if (code != null)
                {
                    return code;
                }
            }
            catch
            {
            }
            return new TextDocument("");
        }
    }
}
