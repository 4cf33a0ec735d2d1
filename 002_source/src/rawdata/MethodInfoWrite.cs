/*
 * Builds a method record in memory and serializes it into an unmanaged buffer in the layout
 * MethodInfo reads back. Callers fill the public fields and the fixed-field properties, call
 * GetLength to size the buffer, then call Serialize to write it. Serialize emits the tag byte 20,
 * a 7-bit length, the option mask from GetOptionalFlags, the 23 fixed bytes, the class id, three
 * strings and each non-null optional section. GetContentLength, GetLength and the list length
 * helpers cache their results on first call, so every field must be set before any of them runs;
 * later changes do not reach the written length.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using CodeTrack.Common.Communication;
namespace rawdata {
	public class MethodInfoWrite :IWriteObject
	{
		/// <summary>
		/// Mirrors MethodInfo.QuickFixedFields: packed with Pack = 1 into 23 bytes.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, Pack = 1)]
		public struct QuickFixedFields
		{
			public ulong FunctionId;
			public uint Token;
			public ulong ModuleId;
			[MarshalAs( UnmanagedType.I1)]
			public bool HasThis;
			[MarshalAs( UnmanagedType.I1)]
			public bool HasExplicitThis;
			[MarshalAs( UnmanagedType.I1)]
			public bool IsNative;
			}
		/// <summary>
		/// Backing store for the fixed-field properties; Serialize copies it out field by field in
		/// this order, so any layout change must also be made in MethodInfo.FixedFields.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, Pack = 1)]
		public struct FixedFields
		{
			public ulong FunctionId;
			public uint Token;
			public ulong ModuleId;
			[MarshalAs( UnmanagedType.I1)]
			public bool HasThis;
			[MarshalAs( UnmanagedType.I1)]
			public bool HasExplicitThis;
			[MarshalAs( UnmanagedType.I1)]
			public bool IsNative;
			}
		private int _FixedSize;
		private FixedFields _Info;
		public ClassIdXWrite ClassId;
		public string Name;
		public string NativeModuleName;
		public string NativeFunctionName;
		public List<ClassIdXWrite> GenericParameters;
		public ParameterInfoWrite ReturnType;
		public List<ParameterInfoWrite> Parameters;
		public List<ulong> MethodRuleSets;
		/// <summary>
		/// The class id and the strings start non-null, so those required sections can always be
		/// serialized; the optional sections start null, which leaves their mask bits clear and
		/// omits them from the output.
		/// </summary>
		public MethodInfoWrite()
		{
			ClassId = new ClassIdXWrite();
			Name = string.Empty;
		NativeModuleName = string.Empty;
		NativeFunctionName = string.Empty;
		GenericParameters = null;
		ReturnType = null;
		Parameters = null;
		MethodRuleSets = null;
		}
		/// <summary>
		/// A null section adds no bit, while an empty but non-null list still sets its bit.
		/// Example: with Parameters and MethodRuleSets set and the others null, the mask is 4 | 8 =
		/// 12.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public long GetOptionalFlags()
		{ long flags = 0; {flags |= GenericParameters == null ? 0 : 1;}
		{flags |= ReturnType == null ? 0 : 2;}
		{flags |= Parameters == null ? 0 : 4;}
		{flags |= MethodRuleSets == null ? 0 : 8;} return flags;}
		/// <summary>
		/// Caches of the summed element lengths, shared by the matching GetLength_ and Write_
		/// helpers; 0 means the sum has not been computed yet or the list is empty.
		/// </summary>
		private long _length_GenericParameters = 0;
		private long _length_Parameters = 0;
		#region Fast pointers

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static unsafe QuickFixedFields* QuickPtr( byte* pointer )
		{
			byte* ptr = pointer;
			ptr++; /* skip classId */
			return (QuickFixedFields*) ptr;
		}

		#endregion Fast pointers


		#region Fixed Properties

		public ulong FunctionId { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.FunctionId; } [MethodImpl( MethodImplOptions.AggressiveInlining )] set { _Info.FunctionId = value; } }
		public uint Token { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.Token; } [MethodImpl( MethodImplOptions.AggressiveInlining )] set { _Info.Token = value; } }
		public ulong ModuleId { [MethodImpl( MethodImplOptions.AggressiveInlining )] get { return _Info.ModuleId; } [MethodImpl( MethodImplOptions.AggressiveInlining )] set { _Info.ModuleId = value; } }

		#endregion Fixed Properties

		#region Variable Properties

		public bool HasThis { [MethodImpl( MethodImplOptions.AggressiveInlining )]get { return _Info.HasThis; } [MethodImpl( MethodImplOptions.AggressiveInlining )]set { _Info.HasThis = value; } }
		public bool HasExplicitThis { [MethodImpl( MethodImplOptions.AggressiveInlining )]get { return _Info.HasExplicitThis; } [MethodImpl( MethodImplOptions.AggressiveInlining )]set { _Info.HasExplicitThis = value; } }
		public bool IsNative { [MethodImpl( MethodImplOptions.AggressiveInlining )]get { return _Info.IsNative; } [MethodImpl( MethodImplOptions.AggressiveInlining )]set { _Info.IsNative = value; } }

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private long GetLength_ClassId()
		{ return ClassId.GetLength(); }
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private unsafe void Write_ClassId( ref byte* ptr )
		{ ClassId.Serialize( ref ptr ); }
		/// <summary>
		/// Sums the element lengths, caches that sum so Write_GenericParameters can use it as the
		/// prefix value, and adds the byte count of the prefix itself; a null list counts as 0.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private long GetLength_GenericParameters()
		{ if (_length_GenericParameters != 0) return _length_GenericParameters; if (GenericParameters == null) return 0; var res = GenericParameters.Sum(n => n.GetLength()); _length_GenericParameters = res; return res + Helpers.Get7BitEncodedByteLength(res); }
		/// <summary>
		/// Called only when GenericParameters is non-null. The prefix holds the total byte length
		/// of the elements, not their count, and MethodInfo.Init skips exactly that many bytes.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private unsafe void Write_GenericParameters( ref byte* ptr )
		{ var len = _length_GenericParameters != 0 ? _length_GenericParameters : GenericParameters.Sum(n => n.GetLength()); Helpers.Write7BitEncodedInt64( ref ptr, len); foreach (var e in GenericParameters) { e.Serialize(ref ptr); } }
		/// <summary>
		/// No prefix is added here, so the section's length is just ReturnType.GetLength().
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private long GetLength_ReturnType()
		{ if (ReturnType == null) return 0; return ReturnType.GetLength(); }
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private unsafe void Write_ReturnType( ref byte* ptr )
		{ if (ReturnType == null) return; ReturnType.Serialize( ref ptr ); }
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private long GetLength_Parameters()
		{ if (_length_Parameters != 0) return _length_Parameters; if (Parameters == null) return 0; var res = Parameters.Sum(n => n.GetLength()); _length_Parameters = res; return res + Helpers.Get7BitEncodedByteLength(res); }
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private unsafe void Write_Parameters( ref byte* ptr )
		{ var len = _length_Parameters != 0 ? _length_Parameters : Parameters.Sum(n => n.GetLength()); Helpers.Write7BitEncodedInt64( ref ptr, len); foreach (var e in Parameters) { e.Serialize(ref ptr); } }
		/// <summary>
		/// Each rule set is an 8-byte ulong, so the payload is Count * 8 bytes; for example, 3
		/// entries give a 24-byte payload plus the prefix bytes for 24.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private long GetLength_MethodRuleSets()
		{ if (MethodRuleSets == null) return 0; var len = MethodRuleSets.Count * 8; return Helpers.Get7BitEncodedByteLength(len) + len; }
		/// <summary>
		/// An empty list writes a zero prefix and no payload; otherwise the values are copied into
		/// an array pinned with fixed, so MemCpy reads from an address the collector cannot move.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		private unsafe void Write_MethodRuleSets( ref byte* ptr )
		{ if (MethodRuleSets == null) return;  Helpers.Write7BitEncodedInt32( ref ptr, MethodRuleSets.Count * 8);	if (MethodRuleSets.Any()) {
			fixed( ulong* srcptr = MethodRuleSets.ToArray() ){
				UnsafeNativeMethods.MemCpy( ptr, srcptr, MethodRuleSets.Count * 8 );
			}
			ptr += MethodRuleSets.Count*8;
		
			}
		}
		#endregion Variable Properties

		/// <summary>
		/// Returns the size of the fixed block alone, 23 bytes with Pack = 1.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public unsafe int GetFixedSize()
		{
			unchecked {
				var res = (int)sizeof( FixedFields );

						return res;
}
		}
		#region Serialization methods

		/// <summary>
		/// Writes the tag byte 20, which matches the reader's ClassId(20) and is the byte InitFull
		/// skips. ptr must have GetLength() writable bytes ahead of it and ends up advanced past
		/// the record.
		/// </summary>
		public unsafe void Serialize( ref byte* ptr )
		{
			*ptr = 20;  ptr++;
			unchecked{

			var fixedSize = ((int)GetFixedSize());
				long optionalFlags = GetOptionalFlags();
				// The length value counts the option mask plus the content; it is left out only
				// when it equals the fixed size, and GetLength applies the same test so the two
				// totals agree.
				var len = GetContentLength() + 1; if (len != fixedSize) Helpers.Write7BitEncodedInt64( ref ptr, len );
				*ptr = (byte) optionalFlags;
				ptr++;//account for options mask
				// _Info lives inside a heap object, so it is pinned while its bytes are copied;
				// the copies follow FixedFields' order, 8 + 4 + 8 + 1 + 1 + 1 bytes.
				fixed( FixedFields* fixedFields = &_Info )
				{
					byte* classPtr = (byte*) fixedFields;
				*(UInt64*)ptr = *(UInt64*)classPtr; //FunctionId
			ptr += 8; classPtr += 8;
				*(UInt32*)ptr = *(UInt32*)classPtr; //Token
			ptr += 4; classPtr += 4;
				*(UInt64*)ptr = *(UInt64*)classPtr; //ModuleId
			ptr += 8; classPtr += 8;
				*ptr = *classPtr; //HasThis
			ptr++; classPtr++;
				*ptr = *classPtr; //HasExplicitThis
			ptr++; classPtr++;
				*ptr = *classPtr; //IsNative
			ptr++; classPtr++;
				}

				//write serialized version
			Write_ClassId(ref ptr);
				// The strings and optional sections follow the order MethodInfo.Init walks them,
				// with the optional sections in mask-bit order 1, 2, 4, 8; reordering any of them
				// breaks reading.
				Helpers.WriteUnicodeString(ref ptr, Name);
				Helpers.WriteUnicodeString(ref ptr, NativeModuleName);
				Helpers.WriteUnicodeString(ref ptr, NativeFunctionName);
				if (GenericParameters != null) { Write_GenericParameters( ref ptr ); }
				if (ReturnType != null) { Write_ReturnType( ref ptr );  }
				if (Parameters != null) { Write_Parameters( ref ptr ); }
				if (MethodRuleSets != null) { Write_MethodRuleSets( ref ptr );  }
			}
			}
		/// <summary>
		/// Cache for GetContentLength; -1 means it has not been computed.
		/// </summary>
		private long _contentLength = -1;
		/// <summary>
		/// Sums the fixed block and every serialized section, leaving out the tag byte, the length
		/// prefix and the option mask.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public long GetContentLength()
		{
			if (_contentLength != -1) return _contentLength;
			unchecked {
				var res = (long)GetFixedSize();	res += GetLength_ClassId();
res += Helpers.GetUnicodeStringLength(Name);
res += Helpers.GetUnicodeStringLength(NativeModuleName);
res += Helpers.GetUnicodeStringLength(NativeFunctionName);
res += GetLength_GenericParameters();
res += GetLength_ReturnType();
res += GetLength_Parameters();
res += GetLength_MethodRuleSets(); _contentLength = res; return res;}
		}
		/// <summary>
		/// Cache for GetLength; -1 means it has not been computed.
		/// </summary>
		private long _length = -1;
		/// <summary>
		/// Gives the total number of bytes Serialize writes. Example: content of 200 gives a length
		/// value of 201, so the total is 201 plus the prefix's byte count plus 1 for the mask.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public long GetLength()
		{
			if (_length != -1) return _length;
			unchecked{
				var len = GetContentLength();
				len++; // Classifier length = 1.
			// The prefix is sized for content + 1, the same value Serialize writes, and is left
			// out under the same equal-to-fixed-size test.
			if (len != this.GetFixedSize()) len += Helpers.Get7BitEncodedByteLength( len ); // Len 7bit encoded bytes
				len++; // Options mask = 1.
				_length = len;
				return len;
			}
		}
		#endregion Serialization methods


	}
}
