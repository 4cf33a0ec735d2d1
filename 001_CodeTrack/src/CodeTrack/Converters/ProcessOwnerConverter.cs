/*
 * Shows who owns a process in a running trace: the owner name from the trace's extended process
 * info, with "*" appended when the process is elevated. Wrong value count or types, missing info
 * or an unknown process all give "".
 */
using CodeTrack.Domain;
using System;
using System.Diagnostics;
using System.Windows;

namespace CodeTrack.Converters {
    public class ProcessOwnerConverter : BaseConverter<ProcessOwnerConverter> {

        public override object OnConvert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (values.Length != 2) { return ""; }
            var p = values[0] as Process;
            var trace = values[1] as RunningProcessTrace;
            if (p == null || trace == null) { return ""; }
            if (trace.ExtendedProcessInfo == null) { return ""; }
            Common.ExtendedProcessInfo i = null;
            if (trace.ExtendedProcessInfo.TryGetValue(p, out i)) {
                return i.Owner + (i.IsElevated == true ? "*" : "");
            }

            return "";
        }
    }
}
