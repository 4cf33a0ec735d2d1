/*
 * Attaches a one-byte Id to a class or struct; the constructor sets it once and it is read-only
 * from outside afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.Contracts;

namespace CodeTrack.Common.Communication
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class ClassIdAttribute : Attribute
    {
        public byte Id { get; private set; }
        public ClassIdAttribute(byte id)
        {
            this.Id = id;
        }
    }
}
