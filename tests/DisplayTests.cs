/*
 * DisplayPipe.ReadLine, the reader of the display service's one-line replies over its named pipe:
 * lines, end of stream, the length limit, ASCII mode and the timeout.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace TabletBridge.Tests
{
    /// <summary>
    /// Runs serially with the other classes in the Sandbox.Name collection.
    /// </summary>
    [Collection(Sandbox.Name)]
    public sealed class DisplayTests
    {
        static Stream Bytes(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void RepliesAreReadLineByLineWithinTheirLimits()
        {
            var stream = Bytes("OK\nERR 가상 화면 없음\r\nPART");
            Assert.Equal("OK", DisplayPipe.ReadLine(stream, 2000, 1024, true));
            // With the last argument false, non-ASCII text is accepted, and the trailing \r of a
            // CRLF is removed.
            Assert.Equal("ERR 가상 화면 없음", DisplayPipe.ReadLine(stream, 2000, 1024, false));
            Assert.Null(DisplayPipe.ReadLine(stream, 2000, 1024, false));

            // With a limit of 1024, 1023 characters and a newline fit, while 1024 characters throw
            // IOException.
            Assert.Equal(new string('a', 1023), DisplayPipe.ReadLine(Bytes(new string('a', 1023) + "\n"), 2000, 1024, true));
            Assert.Throws<IOException>(() => DisplayPipe.ReadLine(Bytes(new string('a', 1024) + "\n"), 2000, 1024, true));
            // With the last argument true, a control character throws IOException.
            Assert.Throws<IOException>(() => DisplayPipe.ReadLine(Bytes("OK\u0007\n"), 2000, 1024, true));
            // In the same mode, a non-ASCII letter also throws IOException.
            Assert.Throws<IOException>(() => DisplayPipe.ReadLine(Bytes("ÉTAT\n"), 2000, 1024, true));
        }

        [Fact]
        public void SilentPipeTimesOut()
        {
            // A fresh name on each run keeps this pipe from meeting another instance.
            string name = "TabletBridge.Tests." + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                client.Connect(5000);
                server.WaitForConnection();
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // The server end never writes, so the 300 ms timeout must fire. The range allows
                // for scheduling slack on either side.
                Assert.Throws<TimeoutException>(() => DisplayPipe.ReadLine(client, 300, 1024, true));
                Assert.InRange(clock.ElapsedMilliseconds, 250, 5000);
            }
        }
    }
}
