/*
 * Extension helpers keep a list of weak references to the objects an event passed through. This
 * lets a handler check for an object without keeping it alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodeTrack.Data
{
    public static class OriginHelper
    {
        public static List<WeakReference> ToOrigin(this object o)
        {
            return new List<WeakReference> { new WeakReference(o) };
        }
        public static List<WeakReference> AddWeak(this List<WeakReference> list, object o)
        {
            list.Add(new WeakReference(o));
            return list;
        }
        public static bool Has(this List<WeakReference> list, object o)
        {
            // A null list gives false. Collected targets never match, and targets are compared by
            // reference.
            return list?.Any(n => n.IsAlive && n.Target == o) ?? false;
        }
    }
}
