using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using Xunit;

namespace ace.Tracer.Tests
{
    public class ReceiverTests
    {
        [Fact]
        public void CollectionFromConfiguredFactoriesReraisesItsMembersEvents()
        {
            // The wrong entry of App.config is skipped; on a task, so a read that never ends fails.
            var read = Task.Run(() => ((TraceReceiverSection)ConfigurationManager.GetSection("traceReceivers")).Receivers);
            Assert.True(read.Wait(10000), "the receivers were never read to their end");
            var receivers = new ReceiverCollection();
            receivers.AddFromFactories(read.Result);
            var first = (TestReceiver)receivers["first"];
            var second = (TestReceiver)receivers["second"];
            var seen = new List<string>();
            receivers.TraceReceived += (s, e) => seen.Add((s == first ? "first " : "second ") + e.TraceData.TextBuffer);
            receivers.ExceptionReceived += (s, e) => seen.Add((s == first ? "first " : "second ") + e.Exception.Message);

            receivers.StartListening();
            first.Raise(new TraceData { TextBuffer = "one" });
            second.Raise(new Exception("two"));
            receivers.Remove("first");
            first.Raise(new TraceData { TextBuffer = "after remove" });

            Assert.True(first.Listening && second.Listening);
            Assert.Equal(new[] { "first one", "second two" }, seen);
        }

        [Fact]
        public void ReceiverThatFailsToStartIsRemovedWhenTheErrorHandlerSaysSo()
        {
            var receivers = new ReceiverCollection();
            receivers.Add("failing", new TestReceiver { FailOnStart = true });
            receivers.Add("good", new TestReceiver());
            receivers.ReceiverError += (s, e) => e.Action = ReceiverErrorResult.RemoveFromCollection;

            receivers.StartListening();

            Assert.Equal(1, receivers.Count);
            Assert.True(((TestReceiver)receivers["good"]).Listening);
        }
    }
}
