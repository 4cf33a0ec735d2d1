/*
 * A plugin that tests whether it can convert a PointerValue and then converts it, given the store.
 */
using System;
using CodeTrack.Interface.Objects;

namespace CodeTrack.Interface
{
    public interface IValuePlugin : IPlugin
    {
        bool CanConvert(PointerValue value, IStore store);

        object Convert(PointerValue value, IStore store);
    }
}
