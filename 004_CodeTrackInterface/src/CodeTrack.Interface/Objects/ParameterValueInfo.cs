/*
 * Pairs a parameter's name and type name with its captured PointerValue.
 */
using System;

namespace CodeTrack.Interface.Objects
{
    public class ParameterValueInfo
    {
        public string Name { get; set; }
        public PointerValue Value { get; set; }
        public string Type { get; set; }
    }
}
