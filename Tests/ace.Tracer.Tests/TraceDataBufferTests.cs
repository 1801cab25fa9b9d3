/*
 * Tests TraceDataBuffer, which hands added TraceData records to its Flush event in batches. It
 * also checks that the TraceData record marshals to the shared-memory block size, with a fixed
 * offset for User.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace ace.Tracer.Tests
{
    public class TraceDataBufferTests
    {
        private static TraceData Data(MessageType type, byte level, string text)
        {
            return new TraceData { MsgType = type, MessageLevel = level, TextBuffer = text };
        }

        [Fact]
        public void BufferFlushesAfterAStackTraceWhenFullOnInitTraceAndByTimer()
        {
            var flushes = new List<string>();
            var buffer = new TraceDataBuffer(4, 0);
            buffer.Flush += (s, e) => flushes.Add(string.Join(",", e.Select(d => d.TextBuffer)));

            buffer.Add(Data(MessageType.Info, 70, "a"));
            buffer.Add(Data(MessageType.Nuke, 10, "ex"));
            buffer.Add(Data(MessageType.Info, 10, "at"));
            buffer.Add(Data(MessageType.Value, 90, "v"));
            buffer.Add(Data(MessageType.Error, 20, "next"));
            for (int i = 1; i <= 4; i++) buffer.Add(Data(MessageType.Info, 70, i.ToString()));
            buffer.Add(Data(MessageType.InitTrace, 0, "init"));

            // Capacity is four, and the first two batches hold four records each. The third batch
            // holds only 4 and init, so an InitTrace record flushes without waiting for a full
            // buffer.
            Assert.Equal(new[] { "a,ex,at,v", "next,1,2,3", "4,init" }, flushes);

            var timed = new TraceDataBuffer(4, 50);
            var flushed = new ManualResetEventSlim();
            timed.Flush += (s, e) => { if (e.Count == 1 && e[0].TextBuffer == "late") flushed.Set(); };
            // A single record, far below capacity, still comes out in a batch of its own, which
            // only a timed flush can cause. The wait caps this at 5 seconds.
            timed.Add(Data(MessageType.Info, 70, "late"));
            Assert.True(flushed.Wait(5000));
        }

        [Fact]
        public void RecordKeepsTheSharedMemoryLayout()
        {
            Assert.Equal(SharedMemory.DEBUG_MEMORY_SIZE, Marshal.SizeOf(typeof(TraceData)));
            Assert.Equal(16127, Marshal.OffsetOf(typeof(TraceData), "User").ToInt32());

            IntPtr block = Marshal.AllocHGlobal(SharedMemory.DEBUG_MEMORY_SIZE);
            try
            {
                string text = new string('x', 7743);
                // The block is fresh from AllocHGlobal, so passing false tells StructureToPtr
                // there is no old content to free. The long text must survive the round trip
                // without being shortened.
                Marshal.StructureToPtr(new TraceData { Version = 5, TextBuffer = text, HasMoreData = 1, User = @"DOMAIN\user" }, block, false);
                var back = (TraceData)Marshal.PtrToStructure(block, typeof(TraceData));
                Assert.Equal(text, back.TextBuffer);
                Assert.Equal(@"DOMAIN\user", back.User);
            }
            finally
            {
                Marshal.FreeHGlobal(block);
            }
        }
    }
}
