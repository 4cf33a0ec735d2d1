/*
 * Reduces bound documents to the ones that can be linked: every ungrouped StoreViewDocument plus
 * the first document of each group; other item types are dropped. For example A (no group), B and
 * C (both group G) give A and B.
 */
using CodeTrack.UC.Analyze;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace CodeTrack.Converters {
    public class LinkableDocumentsConverter : BaseConverter<LinkableDocumentsConverter> {

        protected override object OnConvert(object value, Type targetType, object parameter, CultureInfo culture) {
            var docs = value as IEnumerable;
            if (docs == null) { return null; }

            var l = docs.OfType<StoreViewDocument>().ToList();

            return
                l.Where(n => n.Group == null).Union(
                    l.Where(n => n.Group != null).GroupBy(n => n.Group).Select(n => n.First())).ToList();
        }
    }
}
