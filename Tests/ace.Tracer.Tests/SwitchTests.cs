using Xunit;

namespace ace.Tracer.Tests
{
    public class SwitchTests
    {
        [Fact]
        public void SwitchesTakeTheirConfiguredOrDefaultValues()
        {
            // ace.Tracer.TraceLevel is not configured: TraceDefaultLevel.dl_default (64).
            var trace = new TraceSwitch();
            Assert.True(trace.TraceMessage(64));
            Assert.False(trace.TraceMessage(65));

            // ace.Tracer.WriteLockTimeout is not configured: 2000, and twice that for the unlock wait.
            var timeout = new WriteLockTimeoutSwitch();
            Assert.Equal(2000, timeout.LockTimeout);
            Assert.Equal(4000, timeout.UnlockLockTimeout);

            // App.config sets ace.Tracer.SendDebugInfo to 1.
            Assert.True(aceTracer.SendDebugStackInfo);
        }
    }
}
