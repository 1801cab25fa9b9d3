/*
 * Tests ReceiverCollection and TraceReceiverSection. It covers receivers built from the factories
 * in App.config, events re-raised by the collection with the member receiver as sender, and
 * removal of a receiver that fails to start. It also covers one entry per name, XmlSerializer
 * round trips, and a section saved to a file and read back. Section reads run on a task with a
 * 10-second wait.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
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
            // These casts hold only if the entries named first and second create TestReceiver
            // instances.
            var first = (TestReceiver)receivers["first"];
            var second = (TestReceiver)receivers["second"];
            var seen = new List<string>();
            // The sender compared here is the member receiver, not the collection, so the
            // collection hands each member's sender on unchanged.
            receivers.TraceReceived += (s, e) => seen.Add((s == first ? "first " : "second ") + e.TraceData.TextBuffer);
            receivers.ExceptionReceived += (s, e) => seen.Add((s == first ? "first " : "second ") + e.Exception.Message);

            receivers.StartListening();
            first.Raise(new TraceData { TextBuffer = "one" });
            second.Raise(new Exception("two"));
            // Removal only unhooks the collection: the later event of first never reaches seen,
            // yet first keeps listening, as the next assertion shows.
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
            // The handler asks for removal, so the receiver whose StartListening throws is dropped
            // and the rest still start.
            receivers.ReceiverError += (s, e) => e.Action = ReceiverErrorResult.RemoveFromCollection;

            receivers.StartListening();

            Assert.Equal(1, receivers.Count);
            Assert.True(((TestReceiver)receivers["good"]).Listening);
        }

        [Fact]
        public void CollectionKeepsOneEntryPerNameAndWritesWhatTheSerializerRejects()
        {
            var receivers = new ReceiverCollection();
            var second = new RejectedReceiver();
            receivers.Add("r", new TestReceiver());
            // Names are compared without regard to case, so R replaces the receiver added as r
            // instead of adding a second entry.
            receivers.Add("R", second);

            Assert.Equal(new IReceiver[] { second }, receivers.ToArray());

            var serializer = new XmlSerializer(typeof(ReceiverCollection));
            var xml = new StringWriter();
            serializer.Serialize(xml, receivers);
            // The round trip keeps RejectedReceiver even though XmlSerializer cannot handle its
            // interface-typed member, and the entry is found again under r.
            var back = (ReceiverCollection)serializer.Deserialize(new StringReader(xml.ToString()));
            Assert.IsType<RejectedReceiver>(back["r"]);

            receivers.RemoveAt(0);
            Assert.Empty(receivers);
        }

        [Fact]
        public void SavedSectionReadsBackItsReceiversAndTheirSettings()
        {
            var own = (TraceReceiverSection)ConfigurationManager.GetSection("traceReceivers");
            string path = Path.Combine(Path.GetTempPath(), "ace.Tracer.Tests.receivers.config");
            string saved = Path.Combine(Path.GetTempPath(), "ace.Tracer.Tests.receivers.saved.config");
            File.WriteAllText(path, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""receivers"" type=""ace.Tracer.TraceReceiverSection, ace.Tracer.TraceClient"" />
  </configSections>
  <receivers>
    <receivers>
      <add name=""shared"" type=""ace.Tracer.SharedMemoryFactory, ace.Tracer.TraceClient""><UseAsyncReceivedHandler>true</UseAsyncReceivedHandler></add>
    </receivers>
  </receivers>
</configuration>");
            SharedMemoryFactory Read(string file)
            {
                var conf = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
                var section = (TraceReceiverSection)conf.GetSection("receivers");
                Assert.NotNull(section.Receivers);
                var factory = (SharedMemoryFactory)section.Receivers["shared"];
                if (file == path)
                {
                    // Saving with ConfigurationSaveMode.Full and forceSaveAll writes the whole
                    // section to the second file. The next Read opens that file, so the two calls
                    // must keep this order.
                    conf.SaveAs(saved, ConfigurationSaveMode.Full, true);
                }
                return factory;
            }

            Assert.True(Read(path).UseAsyncReceivedHandler);
            Assert.True(Read(saved).UseAsyncReceivedHandler);
            // Each section keeps its own receivers: App.config's first and second.
            Assert.Equal(2, own.Receivers.Count);
        }
    }
}
