/*
 * Declares shared engine types: a four-state lifecycle for buffer blocks, a callback carrying a
 * process id, key and value, and a WCF contract for registering and attaching a profiler.
 */
using CodeTrack.Domain;
using System.IO.MemoryMappedFiles;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace CodeTrack.Engine
{
    public enum BlockState
    {
        Empty,
        Writing,
        Full,
        Reading
    }
    public delegate void FeedBackEventHandler(int pid, string key, object value);
    [ServiceContract]

    public interface IEngineService
    {
        [OperationContract]
        int RegisterDll();

        [OperationContract]
        int AttachToProfiler(int pid, FrameworkVersions target, Bitnesses bitness, string profilerPath, string sessionId, bool global, uint timeout);
    }
}
