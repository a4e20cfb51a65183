using System.IO.Pipes;
using System.Linq;
using Xunit;

namespace ObdeDor.Tests
{
    /// <summary>
    /// Job J4: the log server and other programs configure DockWorks.
    /// </summary>
    public class RemoteConfigurationTests : Harness
    {
        [Fact]
        public void LogServerMessageChangesTheSettings()
        {
            SetDefaults("True", "False");
            var dockWorks = StartDockWorks();
            int autoSwitchChanged = 0, macCloneChanged = 0;
            dockWorks.AutoSwitchConfigurationChanged += (sender, e) => autoSwitchChanged++;
            dockWorks.MacCloneConfigurationChanged += (sender, e) => macCloneChanged++;
            Eventually(() => Server.Received.Any(packet => packet.Type == 2), "the logger connects");

            Server.Send("IsAutoSwitchEnabled=false&IsMacCloneEnabled=true");

            Eventually(() => dockWorks.IsMacCloneEnabled, "pass-through is turned on");
            Assert.False(dockWorks.IsAutoSwitchEnabled);
            Assert.Equal(1, autoSwitchChanged);
            Assert.Equal(1, macCloneChanged);
            Assert.Equal("False", EnvironmentHelper.ReadApplicationSetting("AutoSwitchDefault"));
            Assert.Equal("True", EnvironmentHelper.ReadApplicationSetting("PassThroughDefault"));
        }

        [Fact]
        public void PipeClientTerminatesDockWorksAndAValueThatIsNoBooleanChangesNothing()
        {
            SetDefaults("True", "False");
            var dockWorks = StartDockWorks();
            bool askedStop = false;
            dockWorks.ISDockWorksAskedStop += (sender, e) => askedStop = true;

            using (var client = new NamedPipeClientStream(".", IPCServer.PipeName, PipeDirection.Out))
            {
                client.Connect(5000);
                byte[] frame = LogServer.Server.Frame(1, "IsAutoSwitchEnabled=maybe&TerminateKDW=true");
                client.Write(frame, 0, frame.Length);
            }

            Eventually(() => askedStop, "DockWorks is asked to stop");
            Assert.True(dockWorks.IsAutoSwitchEnabled);
            Assert.Equal("True", EnvironmentHelper.ReadApplicationSetting("AutoSwitchDefault"));
        }

        [Fact]
        public void ParseTakesTheWholeFramesAndLeavesAnUnfinishedOneForTheNextRead()
        {
            byte[] first = LogServer.Server.Frame(1, "IsAutoSwitchEnabled=true");
            byte[] second = LogServer.Server.Frame(1, "TerminateKDW=true");
            byte[] third = LogServer.Server.Frame(1, "IsMacCloneEnabled=false");
            byte[] buffer = first.Concat(second).Concat(third.Take(7)).ToArray();

            RemoteMessage.ParseResult result;
            RemoteMessage.Parse(buffer, buffer.Length, out result);

            Assert.Equal(new[] { "IsAutoSwitchEnabled=true", "TerminateKDW=true" }, result.Messages);
            Assert.Equal(first.Length + second.Length, result.BytesProcessed);
            Assert.Equal(7, result.BytesRemain);

            RemoteMessage.Parse(third, third.Length, out result);
            Assert.Equal(new[] { "IsMacCloneEnabled=false" }, result.Messages);
        }

        [Fact]
        public void ParseDropsAFrameWhoseCheckBytesDontFit()
        {
            byte[] bad = LogServer.Server.Frame(1, "IsAutoSwitchEnabled=false");
            bad[3]++;
            byte[] buffer = bad.Concat(LogServer.Server.Frame(1, "IsMacCloneEnabled=true")).ToArray();

            RemoteMessage.ParseResult result;
            RemoteMessage.Parse(buffer, buffer.Length, out result);

            Assert.Equal(new[] { "IsMacCloneEnabled=true" }, result.Messages);
            Assert.Equal(0, result.BytesRemain);
        }
    }
}
