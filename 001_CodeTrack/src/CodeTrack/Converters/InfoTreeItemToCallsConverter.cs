/*
 * Turns a method node of the info tree into the recorded calls of that method, read from the store
 * that owns its module.
 */
using CodeTrack.Common;
using CodeTrack.Controls;
using CodeTrack.Controls.Statistics;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;
using CodeTrack.Interface;
using CodeTrack.Interface.Objects;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace CodeTrack.Converters {
    public class InfoTreeItemToCallsConverter : BaseConverter<InfoTreeItemToCallsConverter> {

        protected override unsafe object OnConvert(object value, Type targetType, object parameter, CultureInfo culture) {
            var item = value as InfoTreeMethod;
            if (item == null) { return null; }
            var store = item.Type.Namespace.Module.Store;

            // Scans the store's whole call range and keeps calls whose method info offset equals
            // the item's offset; only the first 200 matches are returned.
            var calls = store.IterateCalls(store.FirstCallPtr, store.LastCallPtr, n => n.Value.Method.MethodInfoOffset ==item._offset).Select(n => (CallPtr)n);
            return calls.Take(200);
        }

      
    }
}
