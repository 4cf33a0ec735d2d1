/*
 * Checks that protocol records survive a round trip. Each test fills a *Write record, turns it
 * into bytes with Serialize, reads the bytes back through the matching reader and compares the
 * fields. The readers are InitFull on a record object, and for one test also the Read extension on
 * the buffer's address. The tests cover plain fields, optional and nested fields, strings, arrays
 * and out parameters, for both the raw and the processed record sets.
 */
using System.Linq;
using CodeTrack.Common.Communication;
using Xunit;

namespace CodeTrack.Tests
{
    /// <summary>
    /// Records as the profiler writes them (the *Write classes) read back through the readers the PreProcessor uses.
    /// </summary>
    public unsafe class ProtocolTests
    {
        /// <summary>
        /// The buffer is exactly record.GetLength() bytes, and the check after Serialize makes sure
        /// the writer moved the pointer by that same count, so GetLength and Serialize must agree
        /// for every record type tested.
        /// </summary>
        internal static byte[] Serialize(IWriteObject record)
        {
            var buffer = new byte[record.GetLength()];
            fixed (byte* start = buffer)
            {
                var ptr = start;
                record.Serialize(ref ptr);
                Assert.Equal(buffer.Length, (int)(ptr - start));
            }
            return buffer;
        }

        [Fact]
        public void FixedOptionalNestedAndStringFieldsRoundTrip()
        {
            var write = new rawdata.ParameterInfoWrite { Position = 2, ElementType = rawdata.CorElementType.ELEMENT_TYPE_SZARRAY, ArrayRank = 1, IsByRef = true, ParamDefToken = 0x08000003, Name = "values" };
            write.ClassId.Id = 0x1234567890;
            write.ClassId.IsDeferred = true;
            var buffer = Serialize(write);
            // The first byte is the record's type tag, just as ParseFeedback tests *ptr == 28
            // before reading each Feedback record.
            Assert.Equal(19, buffer[0]);

            var read = new rawdata.ParameterInfo();
            fixed (byte* ptr = buffer) read.InitFull(ptr);
            Assert.Equal(2UL, read.Position);
            Assert.Equal(rawdata.CorElementType.ELEMENT_TYPE_SZARRAY, read.ElementType);
            Assert.Equal(1, read.ArrayRank);
            Assert.True(read.IsByRef);
            // IsOut, HasTypeToken and TypeToken were never set, so they must read back as false
            // and 0; HasTypeToken false shows the optional field was left out.
            Assert.False(read.IsOut);
            Assert.False(read.HasTypeToken);
            Assert.Equal(0UL, read.TypeToken);
            Assert.Equal(0x08000003UL, read.ParamDefToken);
            Assert.Equal("values", read.Name);
            Assert.Equal(0x1234567890UL, read.ClassId.Id);
            Assert.True(read.ClassId.IsDeferred);
        }

        [Fact]
        public void AnOutParameterReadsBackAsOutAndByRef()
        {
            // as the PreProcessor writes a method's out parameter, read whole and as its methods' Parameters read it
            var buffer = Serialize(new processedData.ParameterInfoWrite { Position = 1, ElementType = processedData.CorElementType.ELEMENT_TYPE_I4, IsOut = true, IsByRef = true, Name = "done" });
            var full = new processedData.ParameterInfo();
            processedData.ParameterInfo fields;
            fixed (byte* ptr = buffer)
            {
                full.InitFull(ptr);
                // The same bytes go through a second reader, the Read extension on the buffer's
                // address, and both readers must give the same fields.
                fields = ((long)ptr).Read<processedData.ParameterInfo>();
            }
            foreach (var read in new[] { full, fields })
                Assert.Equal(new object[] { true, true, 0, "done" }, new object[] { read.IsOut, read.IsByRef, read.ArrayRank, read.Name });
        }

        [Fact]
        public void ArrayFieldRoundTrips()
        {
            var write = new rawdata.StackSampleWrite { Timestamp = 12.5, Threadcycles = 99, Chronoweight = 0.25 };
            // ulong.MaxValue checks that the largest element value survives the array encoding.
            write.FunctionIds.AddRange(new ulong[] { 10, 20, ulong.MaxValue });
            var buffer = Serialize(write);

            var read = new rawdata.StackSample();
            fixed (byte* ptr = buffer) read.InitFull(ptr);
            Assert.Equal(12.5, read.Timestamp);
            Assert.Equal(99UL, read.Threadcycles);
            Assert.Equal(0.25, read.Chronoweight);
            Assert.Equal(new ulong[] { 10, 20, ulong.MaxValue }, read.FunctionIds.ToArray());
        }

        [Fact]
        public void StringsSurviveTheWireEncoding()
        {
            // Ü and ï check that characters outside ASCII survive the string encoding.
            var write = new processedData.ModuleInfoWrite { FileName = @"C:\Program Files\Ünïcode\app.exe", AssemblyName = "" };
            var buffer = Serialize(write);

            var read = new processedData.ModuleInfo();
            fixed (byte* ptr = buffer) read.InitFull(ptr);
            Assert.Equal(@"C:\Program Files\Ünïcode\app.exe", read.FileName);
            Assert.Null(read.AssemblyName); // the protocol reads an empty string back as null
        }
    }
}
