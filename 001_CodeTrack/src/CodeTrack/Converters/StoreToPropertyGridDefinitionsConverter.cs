/*
 * Picks which property names a property grid shows for the selected object. values[0] must be a
 * Store, though it is only checked for presence, and values[1] is the object. Either missing gives
 * an empty list.
 */
using CodeTrack.Data;
using CodeTrack.Interface.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace CodeTrack.Converters {
    public class StoreToPropertyGridDefinitionsConverter : BaseConverter<StoreToPropertyGridDefinitionsConverter> {
        public override object OnConvert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            List<string> selectedFields = new List<string>();
            var store = values[0] as Store;
            if (store == null) { return selectedFields; }
            var d = values[1];
            if (d == null) { return selectedFields; }

            // Method calls get a fixed list of fields, plus extras only when they apply.
            var methodCall = d as MethodCallInfo;
            if (methodCall != null) {
                selectedFields.AddRange(new[]{
                                "Duration",
                                "Thread",
                                "ProcessId", "ProcessName", "ProcessUserName", "ProcessWorkingDirectory",
                                "Name", "Class", "IsStatic", "IsTailCall", "Instance"
                                });
                // Parameter, native and rule-set fields are added only when the call has that
                // data, so a managed call without traced parameters or rule sets shows just the
                // eleven base fields.
                if (methodCall.HasTracedParameters) {
                    selectedFields.Add("Parameters");
                    selectedFields.Add("ReturnValue");
                }
                if (methodCall.IsNative) {
                    selectedFields.Add("NativeMethod");
                    selectedFields.Add("NativeModule");
                }
                if (!string.IsNullOrEmpty(methodCall.MethodRuleSets)) {
                    selectedFields.Add("MethodRuleSets");
                }
                return selectedFields;
            }

            // Any other object shows all of its public instance properties by name.
            return d.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Select(n => n.Name).ToList();
        }

    }
}
