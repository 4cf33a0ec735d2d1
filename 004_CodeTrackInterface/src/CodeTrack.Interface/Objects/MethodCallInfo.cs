using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace CodeTrack.Interface.Objects
{
    public class MethodCallInfo
    {
        public long Ptr { get; set; }

        public DateTime StartValue { get; set; }

        /// <summary>
        /// DateTime.ToString() uses the current culture, so this text differs between machines.
        /// </summary>
        public string Start { get { return StartValue.ToString(); } }

        public DateTime EndValue { get; set; }
        public string End { get { return EndValue.ToString(); } }

        public string EndType { get; set; }

        /// <summary>
        /// This is negative if EndValue is earlier than StartValue, and zero if neither is set.
        /// </summary>
        public TimeSpan DurationValue { get { return (EndValue - StartValue); } }
        /// <summary>
        /// This is set separately and not derived from DurationValue, so the two can disagree.
        /// </summary>
        public string Duration { get; set; }

        public string Thread { get; set; }
        public uint ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string ProcessUserName { get; set; }
        public string ProcessWorkingDirectory { get; set; }

        public string Name { get; set; }

        public string Parent { get; set; }

        /// <summary>
        /// Class name if <see cref="IsStatic"/> == false the value is the instance of parameter with the name "this" otherwise the <see cref="Class"/> just holds the class name.
        /// </summary>
        public string Class { get; set; }
        public string Assembly { get; set; }

        /// <summary>
        /// source file path if debug symbols are available -> <see cref="IsNative"/> = false.
        /// </summary>
        public string File { get; set; }

        public List<ParameterValueInfo> Parameters { get; set; }
        public string Arguments { get; set; }
        public PointerValue ReturnValue { get; set; }
        public bool IsTailCall { get; set; }

        public PointerValue Instance { get; set; }

        public bool IsStatic { get; set; }
        public bool IsNative { get; set; }

        /// <summary>
        /// the name of the environment Profiling method that was called in case <see cref="IsNative"/> == true
        /// </summary>
        public string NativeMethod { get; set; }

        /// <summary>
        /// the name of the module in case <see cref="IsNative"/> == true
        /// </summary>
        public string NativeModule { get; set; }

        public Brush ColorBrush { get; set; }
        public bool HasTracedParameters { get; set; }

        public ulong[] MethodRuleSetsRaw { get; set; }

        /// <summary>
        /// For example, {3, 7} gives "3 , 7", and a null array gives an empty string.
        /// </summary>
        public string MethodRuleSets { get { return string.Join(" , ", MethodRuleSetsRaw ?? new ulong[0]); } }
    }

    /// <summary>
    /// This is a struct with public mutable fields, so changing a copy leaves the original
    /// unchanged.
    /// </summary>
    public struct MethodCallSmallInfo
    {
        public DateTime Start;
        public DateTime End;

        //for reference -> use MethodCallInfo
        public long Ptr;

        public int Lane;

        /// <summary>
        /// The stop argument is stored in End.
        /// </summary>
        public MethodCallSmallInfo(long ptr, DateTime start, DateTime stop, int lane)
        {
            Start = start;
            End = stop;
            Ptr = ptr;
            Lane = lane;
        }

        public TimeSpan Duration
        {
            get { return End - Start; }
        }

        /// <summary>
        /// This returns the same value as Ptr.
        /// </summary>
        public long CallPtr
        {
            get { return Ptr; }
        }
    }
}
