using CodeTrack.Data;

namespace CodeTrack.Helpers
{
    public static class CallExtensions
    {
        /// <summary>
        /// Whether <paramref name="other"/> lies within <paramref name="call"/>'s time (starts no earlier, stops no later).
        /// </summary>
        public static bool Contains(this CallPtr call, CallPtr other)
        {
            var outer = call.Value;
            var inner = other.Value;
            return outer.Start <= inner.Start && inner.Stop <= outer.Stop;
        }
    }
}
