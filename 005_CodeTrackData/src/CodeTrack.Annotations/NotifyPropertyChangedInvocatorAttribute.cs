using System;

namespace CodeTrack.Annotations
{
    /// <summary>
    /// Marks the method that raises PropertyChanged (an annotation for code analysis; it does nothing at run time).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
