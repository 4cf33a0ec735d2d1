using System.Runtime.CompilerServices;
using System.Diagnostics.Contracts;

namespace CodeTrack.Common.Communication
{
    public static class PtrObjectHelpers
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe T Read<T>(this long b, bool includingPrefix = true) where T : IPtrObject
        {
            var o = default(T);

            var pos = (byte*)b;
            if (includingPrefix)
            {
                pos++;
                if (o.HasVariableFields || o.HasOptionalFields)
                    Helpers.Read7BitEncodedInt32(ref pos);
            }
            o.Init(pos);
            return o;
        }
    }
}
