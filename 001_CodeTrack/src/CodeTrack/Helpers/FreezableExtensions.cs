using System.Windows;

namespace CodeTrack.Helpers
{
    public static class FreezableExtensions
    {
        /// <summary>
        /// The freezable itself when it is frozen already, else a frozen copy (brushes and pens the views draw with).
        /// </summary>
        public static T AsFrozen<T>(this T freezable) where T : Freezable
        {
            return freezable.IsFrozen ? freezable : (T)freezable.GetAsFrozen();
        }
    }
}
