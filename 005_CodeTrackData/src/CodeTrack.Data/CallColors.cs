using System;

namespace CodeTrack.Data
{
    /// <summary>
    /// The colour of a call in the timeline and of a mark in the info tree. The low four bits are the colour's index
    /// (<see cref="Call.ColorIdMask"/>: 0 a call, 1 a virtual one, 2-15 the user's marks), the high bit is
    /// <see cref="Call.SelectedMask"/>. The values beyond an index (Virtual, Partial, Diff) carry the high bit too, so that
    /// the lists of colours by index (the mark menu, <see cref="InfoTree.InfoTreeItem.Colors"/>) leave them out.
    /// </summary>
    [Flags]
    public enum CallColors : byte
    {
        /// <summary>
        /// The indices 0-15 fill exactly the four bits of Call.ColorIdMask; a sixteenth colour
        /// would overlap the 0x10 bit that marks Virtual.
        /// </summary>
        Color0 = 0,
        Color1 = 1,
        Color2 = 2,
        Color3 = 3,
        Color4 = 4,
        Color5 = 5,
        Color6 = 6,
        Color7 = 7,
        Color8 = 8,
        Color9 = 9,
        Color10 = 10,
        Color11 = 11,
        Color12 = 12,
        Color13 = 13,
        Color14 = 14,
        Color15 = 15,

        /// <summary>A selected call of colour 0.</summary>
        Selected_Default = Call.SelectedMask,
        /// <summary>Set in every value that is not the index of a colour the user can mark with.</summary>
        UserIndex = Call.SelectedMask,

        /// <summary>A virtual call (one made of samples): drawn in colour 1.</summary>
        Virtual = UserIndex | 0x10 | Color1,
        /// <summary>
        /// Partial and Diff carry no index bits, so masked with ColorIdMask they read as colour 0.
        /// </summary>
        Partial = UserIndex | 0x20,
        Diff = UserIndex | 0x40,
    }
}
