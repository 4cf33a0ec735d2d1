/*
 * Holds binary encoding helpers shared by writers and by pointer-based readers. Integers are
 * stored as 7-bit groups, lowest first, and strings as a 7-bit byte count followed by UTF-16
 * bytes. The stream overloads use BinaryReader and BinaryWriter. The unmanaged overloads go
 * through a byte pointer and advance it when it is passed by ref, so consecutive calls walk a
 * buffer. Get7BitEncodedByteLength and GetUnicodeStringLength predict how many bytes the writers
 * emit, so a buffer can be sized first. Pointer<T> builds IL delegates that read or mutate a T at
 * a raw address; the remaining members format exceptions, sizes, durations and command lines, and
 * declare native memory calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace CodeTrack.Common.Communication
{
	public static class Helpers
	{
		/// <summary>
		/// Defines a get and set for a ref TStruct
		/// </summary>
		public delegate void PointerSetDelegate<TStruct>(ref TStruct subject);

		/// <summary>
		/// Allows dereferencing of a pointer with the least amount of overhead
		/// Calling to DeRef is the same to calling a delegate but gets rid of the casting so
		/// the resulting IL instructions are just ldarg; conv.U; ldobj; ret
		/// </summary>
		/// <typeparam name="T">Can be classes and structs. In order to convert pointer to anything else use pointer.ToObject<SomeClass> instead.</typeparam>
		public static class Pointer<T>
		{
			/// <summary>
			/// Runs once per closed T before DeRef or Set is first used, so both delegates are
			/// built once for each element type.
			/// </summary>
			static Pointer()
			{
				InitDeRef();
				InitSet();
			}

			private static void InitDeRef()
			{
				var signature = new System.Type[] { typeof(long) };
				// The method returns T and takes one long parameter. Its owner type and
				// skipVisibility set to true let the emitted body work with non-public T types.
				var method = new DynamicMethod("$", typeof(T), signature, typeof(Pointer<T>), true);
				var generator = method.GetILGenerator();
				generator.Emit(OpCodes.Ldarg_0);
				// conv.u turns the long argument into a native unsigned address, and ldobj copies
				// the T stored there as the return value.
				generator.Emit(OpCodes.Conv_U);
				generator.Emit(OpCodes.Ldobj, typeof(T));
				generator.Emit(OpCodes.Ret);

				DeRef = (Func<long, T>)method.CreateDelegate(typeof(Func<long, T>));
			}

			private static void InitSet()
			{
				var signature = new System.Type[] { typeof(long), typeof(PointerSetDelegate<T>) };
				var method = new DynamicMethod("$", null, signature, typeof(Pointer<T>), true);
				var generator = method.GetILGenerator();
				// Pushes the delegate first and then the address, so Invoke receives the raw
				// address as its ref TStruct argument and the callback edits the T in memory
				// rather than a copy.
				generator.Emit(OpCodes.Ldarg_1);
				generator.Emit(OpCodes.Ldarg_0);
				generator.Emit(OpCodes.Conv_U);
				// call invoke on the pointed to object
				var invoke = typeof(PointerSetDelegate<T>).GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public);
				generator.Emit(OpCodes.Callvirt, invoke);
				generator.Emit(OpCodes.Ret);

				Set = (Action<long, PointerSetDelegate<T>>)method.CreateDelegate(typeof(Action<long, PointerSetDelegate<T>>));
			}

			/// <summary>
			/// Dynamic method compiled into a delegate
			/// Without jump to the inner call
			/// </summary>
			public static Func<long, T> DeRef;

			/// <summary>
			/// Invokes the given callback with a reference to the T at the address, so assignments
			/// made inside the callback land directly in that memory.
			/// </summary>
			public static Action<long, PointerSetDelegate<T>> Set;
		}

		/// <summary>
		/// Builds the type, message and stack text, then appends the inner exception text built by
		/// a recursive call. A null exception yields null, so the innermost "InnerException:"
		/// heading is followed by nothing. Each level indents its whole text, nested part included,
		/// so tabs accumulate: the first inner exception gets 1 tab and the second gets 2 + 1 = 3.
		/// </summary>
		public static string ToFullString(this Exception e, int indent = 0)
		{
			if (e == null)
				return null;
			var innerException = ToFullString(e.InnerException, indent + 1);
			var str = $"{e.GetType()}\nMessage:{e.Message}\nStack:\n{e.StackTrace}\nInnerException:\n{innerException}";
			str = str.Indent(indent);
			return str;
		}


		/// <summary>
		/// Splits on '\n' and prefixes every resulting line, blank ones included. A null string, or
		/// a count of zero or less, is returned unchanged. Example: "a\nb" with count 2 gives
		/// "\t\ta\n\t\tb".
		/// </summary>
		public static string Indent(this string str, int count)
		{
			if (str == null)
				return null;
			if (count <= 0)
				return str;
			var indent = new string('\t', count);
			var result = String.Join(
				"\n",
				str.Split('\n').Select(n => indent + n)
				);
			return result;
		}

		/// <summary>
		/// Size needs to be in bytes
		/// </summary>
		public static int SizeOf(this System.Type t)
		{
			// Enums resolve to their underlying type. Only int, uint, long, ulong and bool are
			// recognised; any other type throws, including an enum backed by byte or short.
			if (t.IsEnum)
				return t.GetEnumUnderlyingType().SizeOf();
			if (t == typeof(int))
				return 4;
			if (t == typeof(long))
				return 8;
			else if (t == typeof(uint))
				return 4;
			if (t == typeof(ulong))
				return 8;
			if (t == typeof(bool))
				return 1;
			throw new Exception("Could not determine size of type " + t.Name);
		}

		/// <summary>
		/// Each byte contributes its low 7 bits at the next shift, and a set high bit means another
		/// byte follows. Example: bytes 0xAC 0x02 give 44 | (2 &lt;&lt; 7) = 300.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Read7BitEncodedInt32(this BinaryReader reader)
		{
			int value = 0;
			int shift = 0;
			byte b;
			do
			{
				// Five bytes cover 35 bits, so a fifth byte that still has its continuation bit
				// set throws FormatException.
				if (shift == 35)
				{
					throw new FormatException("Format_Bad7BitInt32");
				}
				b = reader.ReadByte();
				value |= (int)(b & 127) << shift;
				shift += 7;
			}
			while ((b & 128) != 0);
			return value;
		}

		/// <summary>
		/// While the value is 128 or more, writes its low 7 bits with the high bit set, then writes
		/// the final byte without it. The value is treated as unsigned, so every negative int takes
		/// five bytes.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Write7BitEncodedInt32(this BinaryWriter writer, int value)
		{
			uint remaining;
			for (remaining = (uint)value; remaining >= 128u; remaining >>= 7)
			{
				writer.Write((byte)(remaining | 128u));
			}
			writer.Write((byte)remaining);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void WriteUnicodeString(this BinaryWriter writer, string value)
		{
			var chars = value == null ? new byte[0] : Encoding.Unicode.GetBytes(value);
			Write7BitEncodedInt32(writer, chars.Length);
			writer.Write(chars);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string ReadUnicodeString(this BinaryReader reader)
		{
			// The prefix counts bytes, not characters. This stream reader turns a zero length into
			// an empty string, whereas the pointer readers below return null.
			var length = reader.Read7BitEncodedInt32();
			var chars = reader.ReadBytes(length);
			return Encoding.Unicode.GetString(chars);
		}

		/// <summary>
		/// Gives the exact byte count both WriteUnicodeString overloads produce: the prefix size
		/// plus two bytes per UTF-16 unit. Example: "ab" needs 1 + 4 = 5 bytes, and null needs 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int GetUnicodeStringLength(this string value)
		{
			if (value == null)
				return 0.Get7BitEncodedByteLength();
			var chars = Encoding.Unicode.GetBytes(value);
			return chars.Length.Get7BitEncodedByteLength() + chars.Length;
		}

		/// <summary>
		/// Mirrors the writers' loop. For example, 127 needs 1 byte, 128 needs 2, 16384 needs 3,
		/// and any negative value needs 5.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Get7BitEncodedByteLength(this int value)
		{
			uint remaining = (uint)value;
			var length = 0;
			while (remaining >= 128u)
			{
				length++;
				remaining >>= 7;
			}
			length++;
			return length;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static long Read7BitEncodedInt64(this BinaryReader reader)
		{
			long value = 0L;
			int shift = 0;
			byte b;
			do
			{
				// Throws FormatException once nine bytes have been read and the ninth still has
				// its continuation bit set.
				if (shift == 63)
				{
					throw new FormatException("Format_Bad7BitInt64");
				}
				b = reader.ReadByte();
				value |= (long)(b & 127) << shift;
				shift += 7;
			}
			while ((b & 128) != 0);
			return value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Write7BitEncodedInt64(this BinaryWriter writer, long value)
		{
			ulong remaining = (ulong)value;
			while (remaining >= 128uL)
			{
				writer.Write((byte)(remaining | 128u));
				remaining >>= 7;
			}
			writer.Write((byte)remaining);
		}

		/// <summary>
		/// Mirrors the loop in Write7BitEncodedInt64, so a buffer can be sized before the value is
		/// written.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Get7BitEncodedByteLength(this long value)
		{
			ulong remaining = (ulong)value;
			var length = 0;
			while (remaining >= 128uL)
			{
				length++;
				remaining >>= 7;
			}
			length++;
			return length;
		}

		#region Unmanaged

		/// <summary>
		/// Pointer form of the stream reader. It leaves ptr on the byte after the last one
		/// consumed, so calls can be chained across a buffer.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe int Read7BitEncodedInt32(ref byte* ptr)
		{
			int value = 0;
			int shift = 0;
			byte b;
			do
			{
				if (shift == 35)
				{
					throw new FormatException("Format_Bad7BitInt32");
				}
				b = *ptr;
				ptr++;
				value |= (int)(b & 127) << shift;
				shift += 7;
			}
			while ((b & 128) != 0);
			return value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe long Read7BitEncodedInt64(ref byte* ptr)
		{
			long value = 0L;
			int shift = 0;
			byte b;
			do
			{
				if (shift == 63)
				{
					throw new FormatException("Format_Bad7BitInt64");
				}
				b = *ptr;
				ptr++;
				value |= (long)(b & 127) << shift;
				shift += 7;
			}
			while ((b & 128) != 0);
			return value;
		}

		/// <summary>
		/// Walks backward: the byte at ptr holds the lowest 7 bits, and each continuation byte sits
		/// one address lower. On return, ptr points one byte below the last byte read.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe int Read7BitEncodedInt32Reversed(ref byte* ptr)
		{
			int value = 0;
			int shift = 0;
			byte b;
			do
			{
				if (shift == 35)
				{
					throw new FormatException("Format_Bad7BitInt32");
				}
				b = *ptr;
				ptr--;
				value |= (int)(b & 127) << shift;
				shift += 7;
			}
			while ((b & 128) != 0);
			return value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe string ReadUnicodeString(ref byte* ptr)
		{
			var length = Read7BitEncodedInt32(ref ptr);
			// A zero length returns null, so strings written as null or as empty both come back as
			// null here.
			if (length == 0)
				return null;
			// The prefix is a byte count, so it is halved to get UTF-16 characters; for example, 6
			// bytes give 3 chars. ptr then skips the whole payload.
			var str = new string((char*)ptr, 0, ((length / sizeof(char))));
			ptr += length;
			return str;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe int Read7BitEncodedInt32(byte* ptr)
		{
			int value = 0;
			int shift = 0;
			byte b;
			do
			{
				if (shift == 35)
				{
					throw new FormatException("Format_Bad7BitInt32");
				}
				b = *ptr;
				ptr++;
				value |= (int)(b & 127) << shift;
				shift += 7;
			}
			while ((b & 128) != 0);
			return value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe string ReadUnicodeString(byte* ptr)
		{
			// Reads through a copy, so the caller's pointer stays on the prefix;
			// PtrStringArrayIterator relies on this and advances by its own count.
			var t = ptr;
			var length = Read7BitEncodedInt32(ref t);
			if (length == 0)
				return null;
			var str = Marshal.PtrToStringUni(new IntPtr(t), (length / 2));
			return str;
		}

		/// <summary>
		/// Writes the same bytes as the BinaryWriter overload straight to memory and advances ptr
		/// past them. The caller must provide up to five bytes of room.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void Write7BitEncodedInt32(ref byte* ptr, int value)
		{
			uint remaining;
			for (remaining = (uint)value; remaining >= 128u; remaining >>= 7)
			{
				*ptr = (byte)(remaining | 128u);
				ptr++;
			}
			*ptr = (byte)remaining;
			ptr++;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void Write7BitEncodedInt64(ref byte* ptr, long value)
		{
			ulong remaining = (ulong)value;
			while (remaining >= 128uL)
			{
				*ptr = (byte)(remaining | 128u);
				ptr++;
				remaining >>= 7;

			}
			*ptr = (byte)remaining;
			ptr++;
		}

		/// <summary>
		/// Needs GetUnicodeStringLength(value) bytes available at ptr. The payload is copied with
		/// RtlMoveMemory, and ptr ends just past it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void WriteUnicodeString(ref byte* ptr, string value)
		{
			var chars = value == null ? new byte[0] : Encoding.Unicode.GetBytes(value);
			Write7BitEncodedInt32(ref ptr, chars.Length);
			fixed (byte* cPtr = chars)
				UnsafeNativeMethods.MemCpy(ptr, cPtr, chars.Length);
			ptr += chars.Length;
		}
		#endregion
		/// <summary>
		/// Human stuff
		/// </summary>

		public static string ToHumanBytes(this ulong bytes)
		{
			// Uses decimal steps of 1000 and two decimals. For example, 1500 gives 1.50 Kb and
			// 2500000 gives 2.50 Mb, with separators following the current culture.
			if (bytes < 1000UL)
				return $"{bytes} bytes";
			if (bytes < 1000000UL)
				return $"{bytes / 1000.0:N2} Kb";
			if (bytes < 1000000000UL)
				return $"{bytes / 1000000.0:N2} Mb";
			return $"{bytes / 1000000000.0:N2} Gb";
		}

		/// <summary>
		/// OTHER and any value not listed map to an empty string.
		/// </summary>
		public static string ToHuman(this processedData.ClrSuspendReason reason)
		{
			switch (reason)
			{

				case processedData.ClrSuspendReason.OTHER: return "";
				case processedData.ClrSuspendReason.FOR_GC: return "GC";
				case processedData.ClrSuspendReason.FOR_APPDOMAIN_SHUTDOWN: return "AppDomain shutdown";
				case processedData.ClrSuspendReason.FOR_CODE_PITCHING: return "Code pitching";
				case processedData.ClrSuspendReason.FOR_SHUTDOWN: return "Shutdown";
				case processedData.ClrSuspendReason.FOR_INPROC_DEBUGGER: return "Inproc Debugger";
				case processedData.ClrSuspendReason.FOR_GC_PREP: return "GC Prep";
				case processedData.ClrSuspendReason.FOR_REJIT: return "ReJIT";
				case processedData.ClrSuspendReason.UNKNOWN: return "Unknown";
				default: return "";
			}

		}

		public static string ToHuman(this TimeSpan duration)
		{
			var str = duration.ToString();
			// Picks the largest unit that has a whole amount. Seconds are the remainder after
			// removing days, hours and minutes, in ticks divided by 10^7. Example: 90.5 seconds
			// gives "1 m 30.50 s".
			if ((int)duration.TotalDays > 0)
			{
				str = string.Format(CultureHelper.DotCulture, "{0} days {1} u {2} m {3:N2} s", duration.Days, duration.Hours, duration.Minutes, duration.Subtract(TimeSpan.FromDays(duration.Days)).Subtract(TimeSpan.FromHours(duration.Hours)).Subtract(TimeSpan.FromMinutes(duration.Minutes)).Ticks / 10000000.0);
			}
			else if ((int)duration.TotalHours > 0)
			{
				str = string.Format(CultureHelper.DotCulture, "{0} u {1} m {2:N2} s", duration.Hours, duration.Minutes, duration.Subtract(TimeSpan.FromHours(duration.Hours)).Subtract(TimeSpan.FromMinutes(duration.Minutes)).Ticks / 10000000.0);
			}
			else if ((int)duration.TotalMinutes > 0)
			{
				str = string.Format(CultureHelper.DotCulture, "{0} m {1:N2} s", duration.Minutes, duration.Subtract(TimeSpan.FromMinutes(duration.Minutes)).Ticks / 10000000.0);
			}
			else if ((int)duration.TotalSeconds > 0)
			{
				str = string.Format(CultureHelper.DotCulture, "{0:N2} s", duration.Ticks / 10000000.0);
			}
			else if (duration.TotalMilliseconds >= 0.1)
			{
				// From 0.1 ms up to one second, the whole duration is shown in milliseconds; for
				// example, 2500 ticks gives 0.25 ms.
				str = string.Format(CultureHelper.DotCulture, "{0:N2} ms", duration.Ticks / 10000.0);
			}
			else if (duration.Ticks > 0)
			{
				// Below 0.1 ms, meaning fewer than 1000 ticks, ticks / 10 is shown as
				// microseconds; for example, 500 ticks gives 50.00 µs. Zero and negative durations
				// fall through to "0".
				str = string.Format(CultureHelper.DotCulture, "{0:N2} µs", duration.Ticks / 10000.0 * 1000);
			}
			else
				str = "0";
			return str;
		}

		public static void SplitPathToProcessAndArguments(string path, out string process, out string arguments)
		{
			// The regex matches a space only when an even number of double quotes lies on each
			// side of it, so spaces inside quotes are kept. Example: an input of "my app.exe" -a
			// 1, with the quotes, gives process my app.exe and arguments -a 1.
			const string pattern = @"(?<=^[^""]*(?:""[^""]*""[^""]*)*) (?=(?:[^""]*""[^""]*"")*[^""]*$)";
			var parts = System.Text.RegularExpressions.Regex.Split(path, pattern);
			process = parts.First().Trim('"');
			// Everything after the first unquoted space is rejoined with single spaces; a path
			// with no unquoted space gets empty arguments.
			arguments = string.Join(" ", parts.Skip(1));
		}
	}

	/// <summary>
	/// Declares Win32 and C runtime imports used for raw memory work.
	/// </summary>
	public class UnsafeNativeMethods
	{
		internal const string KERNEL32 = "kernel32.dll";

		[DllImport(KERNEL32, SetLastError = true)]
		public static extern bool SetEndOfFile(Microsoft.Win32.SafeHandles.SafeFileHandle hFile);

		[DllImport(KERNEL32)]
		public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

		/// <summary>
		/// Bound to RtlMoveMemory, which also copies overlapping ranges correctly; count is in
		/// bytes.
		/// </summary>
		[DllImport(KERNEL32, EntryPoint = "RtlMoveMemory")]
		public static unsafe extern void MemCpy(void* dest, void* src, int count);

		[DllImport("kernel32", SetLastError = true)]
		[System.Security.SecurityCritical]
		internal static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		/// <summary>
		/// The sequential layout mirrors the native field order that GetSystemInfo fills by
		/// reference, so reordering these fields would misplace the values.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct SYSTEM_INFO
		{
			internal int dwOemId;
			internal int dwPageSize;
			internal IntPtr lpMinimumApplicationAddress;
			internal IntPtr lpMaximumApplicationAddress;
			internal IntPtr dwActiveProcessorMask;
			internal int dwNumberOfProcessors;
			internal int dwProcessorType;
			internal int dwAllocationGranularity;
			internal short wProcessorLevel;
			internal short wProcessorRevision;
		}

		/// <summary>
		/// Returns the allocation granularity reported by GetSystemInfo, not dwPageSize.
		/// </summary>
		[System.Security.SecurityCritical]
		public static int GetSystemPageAllocationGranularity()
		{
			SYSTEM_INFO sysinfo = new SYSTEM_INFO();
			GetSystemInfo(ref sysinfo);
			return sysinfo.dwAllocationGranularity;
		}

		/// <summary>
		/// cdecl memset: fills count bytes at dest with the low byte of c and returns dest.
		/// </summary>
		[DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
		public static extern IntPtr MemSet(IntPtr dest, int c, int count);

		[DllImport("msvcrt.dll", EntryPoint = "memcmp", SetLastError = false)]
		static unsafe extern int CompareMemory(void* ptr1, void* ptr2, int count);
	}
}
