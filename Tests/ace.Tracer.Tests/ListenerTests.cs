/*
 * Checks the tracer's listener configuration. One test drives the static aceTracer through the
 * listener that App.config registers under the name memory and compares the calls it recorded. The
 * other opens a temporary config file with two TraceSection sections and checks which listeners
 * each section yields. The memory listener is shared by the whole process, so its call list is
 * cleared before use.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ace.Tracer.Tests
{
    public class ListenerTests
    {
        [Fact]
        public void ConfiguredListenerIsFoundByNameAndGetsTheTraceCalls()
        {
            // Loaded by aceTracer from the aceTracer section of App.config.
            var memory = Assert.IsType<MemoryListener>(aceTracer.Listeners.FindByName("memory"));
            memory.Calls.Clear();

            aceTracer.IncrementIndent("Open");
            aceTracer.TMI("value {0}", 42);
            aceTracer.TMV("{kept}");
            aceTracer.DecrementIndent("Close");
            aceTracer.TMX(70, 70, new InvalidOperationException("outer", new Exception("inner")));

            // Indent is reported before it changes on IncrementIndent and after it changes on
            // DecrementIndent, so both Scope entries show 0 while the messages between them show
            // 1. TMV with no arguments keeps the braces. The exception yields one call, carrying
            // only the outer message.
            Assert.Equal(new[] { "Scope 80 0 Open", "Info 70 1 value 42", "Value 90 1 {kept}", "Scope 80 0 Close", "X 70/70 0 outer" }, memory.Calls);
        }

        [Fact]
        public void SectionReadsEmptyListenersAndNamesListenersTheSerializerCannotName()
        {
            string path = Path.Combine(Path.GetTempPath(), "ace.Tracer.Tests.listeners.config");
            File.WriteAllText(path, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""empty"" type=""ace.Tracer.TraceSection, ace.Tracer.TraceClient"" />
    <section name=""mixed"" type=""ace.Tracer.TraceSection, ace.Tracer.TraceClient"" />
  </configSections>
  <empty><listeners /></empty>
  <mixed>
    <listeners>
      <add name=""Rejected"" type=""ace.Tracer.Tests.RejectedListener, ace.Tracer.Tests"" />
      <add name=""Wrong"" type=""System.Object"" /><add name=""Plain"" type=""ace.Tracer.Tests.PlainListener, ace.Tracer.Tests"" />
    </listeners>
  </mixed>
</configuration>");
            var conf = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
            // On a task, so a read that never ends fails the test instead of hanging the run.
            ListenersCollection Read(string section)
            {
                var task = Task.Run(() => ((TraceSection)conf.GetSection(section)).Listeners);
                Assert.True(task.Wait(10000), section + " was never read to its end");
                return task.Result;
            }

            Assert.Equal(0, Read("empty").Count);
            ListenersCollection mixed = Read("mixed");
            // Three entries give two listeners: the entry of type System.Object is dropped, while
            // RejectedListener is still built although XmlSerializer cannot handle its type.
            Assert.Equal(2, mixed.Count);
            Assert.Null(mixed.FindByName("wrong"));
            Assert.IsType<RejectedListener>(mixed.FindByName("rejected"));
            // Lookups ignore case, and Plain sits at index 1 because the dropped entry leaves no
            // gap.
            Assert.Equal(1, mixed.IndexOf("plain"));
            // Each section keeps its own listeners.
            Assert.Equal(0, Read("empty").Count);
        }
    }
}
