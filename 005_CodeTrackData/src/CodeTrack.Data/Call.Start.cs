namespace CodeTrack.Data
{
    using System;
    using System.Runtime.CompilerServices;
    using processedData;

    public unsafe partial struct Call
    {
      /// <summary>
      /// Ticks from the start of the trace (the timeline's time, as <see cref="Stop"/>).
      /// </summary>
      public Int64 Start
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // Offset + 1 skips the record's leading byte, so Start is read from the quick fields
          // without a full MethodCall.Init.
          return (Int64)((MethodCall.QuickFixedFields*)(Offset + 1))->Start;
        }
      }

      /// <summary>
      /// The timeline lane the call is drawn on: the depth the PreProcessor gave it (its thread's first lane plus the calls open around it).
      /// </summary>
      public Int32 Lane
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // Depth is read the same way, without parsing the whole record.
          return (Int32)((MethodCall.QuickFixedFields*)(Offset + 1))->Depth;
        }
      }
    }
}
