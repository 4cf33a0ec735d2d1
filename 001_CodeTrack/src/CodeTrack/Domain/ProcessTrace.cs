/*
 * Trace whose Process holds a path to an executable file; it only adds checks on that file and on
 * the framework version, leaving profiling and serialization to ProcessTraceBase.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using CodeTrack.Common;
using CodeTrack.Engine;
using CodeTrack.UC.Collect;

namespace CodeTrack.Domain
{
    [Serializable()]
    public class ProcessTrace : ProcessTraceBase
    {
        public ProcessTrace()
        {
        }

        /// <summary>
        /// The null check comes first so an empty value gets its own message; File.Exists then
        /// rejects a path that names no existing file, and a defined FrameworkVersion is required
        /// before base validation runs.
        /// </summary>
        public override bool Validate(Panels panel, out string reason)
        {
            if (Process == null)
            {
                reason = "Process cannot be empty";
                return false;
            }
            if (!File.Exists(Process))
            {
                reason = "Process file doesn't exist";
                return false;
            }
            if (FrameworkVersion == FrameworkVersions.Undefined)
            {
                reason = "Framework version cannot be undefined";
                return false;
            }
            return base.Validate(panel, out reason);
        }

        /// <summary>
        /// Every stored field belongs to ProcessTraceBase, so deserialization is passed to it
        /// unchanged.
        /// </summary>
        public ProcessTrace(SerializationInfo info, StreamingContext context)
        : base(info, context)
        {
        }
    }
}
