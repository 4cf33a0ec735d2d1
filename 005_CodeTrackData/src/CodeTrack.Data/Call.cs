/*
 * Call packs one profiled call into a byte of flags plus a pointer, so large timelines can be
 * drawn cheaply. RawData holds a selection bit, a three-bit store index and a four-bit color
 * index. Offset points at a serialized method-call record whose fixed fields (start, duration) sit
 * one byte past it. The store index picks the owning Store from the static collection, and method
 * info and exceptions are then read from that store's container. Static tables map color ids to
 * colors and cache frozen brushes and pens shared by every instance.
 */
namespace CodeTrack.Data
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Media;
    using CodeTrack.Common;
    using CodeTrack.Common.Communication;
    using processedData;
    using MethodInfo = processedData.MethodInfo;

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DebuggerDisplay("{Start} - {Stop}")]
    public unsafe partial struct Call
    {
      /// <summary>
      /// RawData layout: bit 7 is selection, bits 4-6 the store index, bits 0-3 the color index;
      /// the combined mask keeps the selection bit with the color so selected calls resolve to
      /// darkened entries.
      /// </summary>
      public const Byte SelectedMask = 0x80; // 1000 0000    
      public const Byte StoreIDMask = 0x70;  // 0111 0000
      public const Byte ColorIdMask = 0x0F;  // 0000 1111
      public const Byte ColorIdAndSelectedMask = 0x8F; // 1000 1111
      
      /// <summary>
      /// Holds each base color plus a darkened variant keyed by the base key with bit 7 set.
      /// </summary>
      public static Dictionary<CallColors, Color>   ColorValues;
      /// <summary>
      /// Counts only the base entries, because it is taken before the darkened variants are added.
      /// </summary>
      public static Int32                           CallColorsLength;
      /// <summary>
      /// Lookups in these caches are unlocked; only the insertion is done under a lock.
      /// </summary>
      private static Dictionary<Color, Brush>       _Brushes = new Dictionary<Color, Brush>();
      private static Dictionary<Color, Pen>         _Pens    = new Dictionary<Color, Pen>();

      [MarshalAs(UnmanagedType.I1)]
      public Byte  RawData;
      /// <summary>
      /// Start and duration are read as QuickFixedFields at Offset + 1.
      /// </summary>
      public byte* Offset;

      static Call()
      {
        ColorValues = new Dictionary<CallColors, Color>
        {
            {CallColors.Color0, Color.FromArgb(76, Colors.CornflowerBlue.R, Colors.CornflowerBlue.G, Colors.CornflowerBlue.B)},
            {CallColors.Color1, Color.FromArgb(76, Colors.Orange.R, Colors.Orange.G, Colors.Orange.B)},
            {CallColors.Color2, Color.FromArgb(255, Colors.Red.R, Colors.Red.G, Colors.Red.B)},
            {CallColors.Color3, Color.FromArgb(255, Colors.Green.R, Colors.Green.G, Colors.Green.B)},
            {CallColors.Color4, Color.FromArgb(255, Colors.Orange.R, Colors.Orange.G, Colors.Orange.B)},
            {CallColors.Color5, Color.FromArgb(255, Colors.DeepPink.R, Colors.DeepPink.G, Colors.DeepPink.B)},
            {CallColors.Color6, Color.FromArgb(255, Colors.MediumPurple.R, Colors.MediumPurple.G, Colors.MediumPurple.B)},
            {CallColors.Color7, Color.FromArgb(255, Colors.Crimson.R, Colors.Crimson.G, Colors.Crimson.B)},
            {CallColors.Color8, Color.FromArgb(255, Colors.Yellow.R, Colors.Yellow.G, Colors.Yellow.B)},
            {CallColors.Color9, Color.FromArgb(255, Colors.SaddleBrown.R, Colors.SaddleBrown.G, Colors.SaddleBrown.B)},
            {CallColors.Color10, Color.FromArgb(255, Colors.Lime.R, Colors.Lime.G, Colors.Lime.B)},
            {CallColors.Color11, Color.FromArgb(255, Colors.Blue.R, Colors.Blue.G, Colors.Blue.B)},
            {CallColors.Color12, Color.FromArgb(255, Colors.DarkBlue.R, Colors.DarkBlue.G, Colors.DarkBlue.B)},
            {CallColors.Color13, Color.FromArgb(255, Colors.DarkCyan.R, Colors.DarkCyan.G, Colors.DarkCyan.B)},
            {CallColors.Color14, Color.FromArgb(255, Colors.DarkMagenta.R, Colors.DarkMagenta.G, Colors.DarkMagenta.B)},
            {CallColors.Color15, Color.FromArgb(255, Colors.DarkRed.R, Colors.DarkRed.G, Colors.DarkRed.B)},
        };
        CallColorsLength = ColorValues.Count;

        // ToList takes a snapshot, because the loop adds to ColorValues and enumerating the live
        // dictionary while adding would throw.
        foreach (var c in ColorValues.ToList())
        {
          // Sets the selection bit on the key, e.g. a key of value 3 becomes 0x83, matching what
          // ColorID returns for a selected call.
          var color = (CallColors)((Byte)c.Key | SelectedMask);
          // The key with value 0 and the Virtual key are scaled to 20% brightness, the rest to
          // 80%; e.g. a channel of 255 becomes 204.
          ColorValues.Add(color, ChangeLightness(c.Value, ((Byte)c.Key == 0 || c.Key == CallColors.Virtual) ? 0.2f : 0.8f));
        }
      }

      public Brush GetBrush(Color color)
      {
        Brush brush;
        if (_Brushes.TryGetValue(color, out brush))
          return brush;

        brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable so the one cached instance can be shared across
        // threads and renders.
        brush.Freeze();
        lock (_Brushes)
        {
          _Brushes[color] = brush;
        }
        return brush;
      }

      public Pen GetPen(Color color)
      {
        Pen pen;
        if (_Pens.TryGetValue(color, out pen))
          return pen;

        // One-unit-wide pen, frozen for the same reason as the cached brushes.
        pen = new Pen(new SolidColorBrush(color), 1d);
        pen.Freeze();
        lock (_Brushes)
        {
          _Pens[color] = pen;
        }
        return pen;
      }

      public CallColors ColorID
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // Keeps bit 7, so a selected call yields a key such as 0x83 that indexes the darkened
          // color.
          return (CallColors)(Byte)(RawData & ColorIdAndSelectedMask);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
          // Writes only bits 0-3; selection and store bits are preserved, and any high bits in
          // value are dropped.
          RawData = (Byte)((RawData & ~ColorIdMask) | ((Byte)value & ColorIdMask));
        }
      }

      public Byte StoreID
      {
        get
        {
          // e.g. RawData 0xA5 gives 0x20 >> 4 = 2.
          return (Byte)((RawData & StoreIDMask) >> 4);
        }
        set
        {
          // Three bits can hold only 0-7.
          if (value >= 8)
            throw new Exception("Only 8 data stores allowed");

          // e.g. value 5 sets bits 4-6 to 101 and leaves the other five bits unchanged.
          RawData = (Byte)((RawData & ~StoreIDMask) | (value << 4));
          Trace.Assert(StoreID == value);
        }
      }

      public Boolean IsSelected
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          return SelectedMask == (RawData & SelectedMask);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
          RawData = (Byte)((RawData & ~SelectedMask) | (value ? SelectedMask : 0));
        }
      }

      public Store Store
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // The index is only meaningful while the static collection holds the same store at that
          // position.
          return CodeTrack.Data.Store.StoreCollection[StoreID];
        }
      }

      public IEnumerable<ExceptionEvent> Exceptions
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // Copies this into a local because a lambda inside a struct cannot capture this.
          var c = this;
          // Returns an empty sequence rather than querying the container.
          if (!c.Method.HasExceptionOffsets)
            return new ExceptionEvent[0];

          // The sequence is lazy, so each enumeration reads every exception from the container
          // again.
          return c.Method.ExceptionOffsets.Select(n => c.Store.Container.Get<ExceptionEvent>(n));
        }
      }

      public MethodCall Method
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // Each access builds a fresh MethodCall over the record at Offset.
          var x = new MethodCall();
          x.Init(Offset);
          return x;
        }
      }

      public MethodInfo MethodInfo
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          return Store.Container.Get<MethodInfo>(this.Method.MethodInfoOffset);
        }
      }

      public Int64 Stop
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // e.g. Start 1000 and Duration 250 give Stop 1250.
          MethodCall.QuickFixedFields fixedFields = *((MethodCall.QuickFixedFields*)(Offset + 1));
          return (Int64)(fixedFields.Start + fixedFields.Duration);
        }
      }

      public UInt64 VirtualCallCount
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          var x = new MethodCall();
          x.Init(Offset);
          return x.VirtualCallCount;
        }
      }

      public Double DateTimeOffset
      {
        get
        {
          // Always 0.
          return 0;
        }
      }

      public Double Middle
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          MethodCall.QuickFixedFields* f = (MethodCall.QuickFixedFields*)(Offset + 1);
          // e.g. Start 1000 and Duration 250 give 1125.
          return f->Start+f->Duration/2;
        }
      }

      public Color Color
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // Because ColorID includes the selection bit, a selected call gets its darkened color.
          return ColorValues[ColorID];
        }
      }

      public IToolTip ToolTip
      {
        get
        {
          // The duration Stop - Start is passed to TimeSpan as ticks before formatting.
          var toolTip = new ToolTip
          {
            Content = Store.GetClassFullName(MethodInfo.ClassOffset),
            SubTitle = Helpers.ToHuman(new TimeSpan(Stop - Start)) + " ",
            Title = Store.GetMethodFullName(MethodInfo)
          };

          var method = new MethodCall();
          method.Init(Offset);
          // The call count line is added only when the record carries a count and it is above
          // zero, with "call" made plural past one.
          if (method.HasVirtualCallCount)
          {
            var count = method.VirtualCallCount;
            if (count > 0)
            {
              var plural = count > 1 ? "s" : "";
              toolTip.SubTitle += String.Format("\nThis virtual block represents {0} call{1}\n", count, plural);
            }
          }

          // Appends one block per exception; class, stack trace and source appear only when
          // present.
          if (Exceptions != null && Exceptions.Any())
          {
            foreach (var exception in Exceptions)
            {
              toolTip.SubTitle += "Exception:\n"
                                  + (exception.HasExceptionClass ? exception.ExceptionClass + "\n" : "")
                                  + exception.Message + "\n"
                                  + (exception.HasStackTrace ? exception.StackTrace + "\n" : "")
                                  + (exception.HasSource ? exception.Source : "");
            }
          }

          return toolTip;
        }
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Brush GetBrush()
      {
        return GetBrush(Color);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public static Color ChangeLightness(Color color, float coef)
      {
        return Color.FromArgb(color.A, (Byte)(color.R * coef), (Byte)(color.G * coef), (Byte)(color.B * coef));
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Pen GetPen()
      {
        // Color.Multiply scales alpha as well, so the outline is black at 60% opacity when
        // selected and 40% otherwise.
        return GetPen(IsSelected ? Color.Multiply(Colors.Black, 0.6f) : Color.Multiply(Colors.Black, 0.4f));
      }

      public CallPtr Address
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
          // Pins this instance to take its address for the CallPtr.
          fixed (Call* p = &this)
          {
            return new CallPtr(p);
          }
        }
      }

      public override string ToString()
      {
        MethodCall.QuickFixedFields* f = (MethodCall.QuickFixedFields*)(Offset + 1);
        // Shows only the start value read from the fixed fields.
        return String.Format("{0}", f->Start);
      }
    }
}
