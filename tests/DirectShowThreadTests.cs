/*
 * Tests DirectShowThread by writing small YUV4MPEG2 videos to a temp file, or serving them from a
 * loopback TCP listener, then opening them through BeginOpen and EndOpen. Each of the four
 * constructor callbacks pushes into a BlockingCollection, so the tests wait on the player with a
 * bounded TryTake instead of sleeping. Every frame carries a known luma pattern from Luma, so a
 * frame read back can be matched to its index through Bgr32. xUnit builds a fresh instance for
 * each test and calls Dispose afterwards, which shuts the player down and deletes the temp file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Xunit;

namespace LantaRia.Tests
{
    /// <summary>
    /// Drives DirectShowThread as AxisVideoElement does, on YUV4MPEG2 video that the tests make.
    /// </summary>
    public sealed class DirectShowThreadTests : IDisposable
    {
        /// <summary>
        /// Bounds every single wait, so a player that never answers fails the test instead of
        /// hanging it.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Holds only evCode and param1 of each graph event; param2 is dropped, so WaitFor can
        /// match on those two alone.
        /// </summary>
        private readonly BlockingCollection<int[]> events = new BlockingCollection<int[]>();
        private readonly BlockingCollection<byte[]> presented = new BlockingCollection<byte[]>();
        private readonly BlockingCollection<bool> adapterTimer = new BlockingCollection<bool>();
        private readonly DirectShowThread player;
        /// <summary>
        /// GetTempFileName creates an empty file. Tests that need a video overwrite it, and a
        /// missing-file case appends an extension to get a path that does not exist.
        /// </summary>
        private readonly string file = Path.GetTempFileName();
        /// <summary>
        /// Left null by most tests, in which case the open callback reports success by returning
        /// null.
        /// </summary>
        private Func<int, int, bool, Exception> openSucceeded;
        private string opened;

        public DirectShowThreadTests()
        {
            player = new DirectShowThread(
                frame =>
                {
                    // Sixteen bytes is one 2x2 frame at four bytes per pixel, the size the
                    // hardware test presents.
                    var copy = new byte[16];
                    Marshal.Copy(frame, copy, 0, copy.Length);
                    presented.Add(copy);
                },
                (evCode, param1, param2) => events.Add(new[] { evCode, param1 }),
                isEnabled => adapterTimer.Add(isEnabled),
                (width, height, isUsingSoftware) =>
                {
                    opened = width + "x" + height + (isUsingSoftware ? " software" : " hardware");
                    // A non-null result is the failure the open should report;
                    // FailsToOpenWhenTheSurfaceCannotBeMade expects EndOpen to throw this same
                    // instance.
                    return openSucceeded == null ? null : openSucceeded(width, height, isUsingSoftware);
                });
        }

        public void Dispose()
        {
            // Shuts the player down before deleting the file, so the player is done with the file
            // by the time it is deleted. File.Delete does not throw if the file is already gone.
            player.Shutdown();
            File.Delete(file);
        }

        [Fact]
        public void PlaysAFileInSoftware()
        {
            // Three 4x2 frames at 25 fps, so the expected Duration is 3 × 40 ms = 120 ms.
            File.WriteAllBytes(file, Video(4, 2, "F25:1", 3));
            var called = new ManualResetEventSlim();
            var ar = player.BeginOpen(file, r => called.Set(), "state", new Point(), false, H264QualityMode.Dynamic, true, true);
            player.EndOpen(ar);

            Assert.True(called.Wait(timeout));
            Assert.Equal("state", ar.AsyncState);
            Assert.Equal("4x2 software", opened);
            Assert.Equal(file, player.ConnectedSource);
            Assert.True(player.IsUsingSoftwareRendering);
            Assert.Equal(TimeSpan.FromMilliseconds(120), player.Duration);
            WaitFor(GraphEventCode.StateChanged, (int)VideoPlayerState.Playing);
            WaitFor(GraphEventCode.MediaEnded, 0);

            // After MediaEnded the back buffer should hold the last frame, index 2. Reading it is
            // expected to clear HasNewSoftwareFrame.
            Assert.True(player.HasNewSoftwareFrame);
            Assert.Equal(Bgr32(Luma(2, 8)), BackBuffer(8));
            Assert.False(player.HasNewSoftwareFrame);
        }

        [Fact]
        public void HandsHardwareFramesOnAndStopsTheAdapterTimerAtClose()
        {
            File.WriteAllBytes(file, Video(2, 2, "F25:1 Cmono", 2));
            Open(file, false);

            Assert.Equal("2x2 hardware", opened);
            // The adapter timer is expected to switch on at open (true) and off at close (false).
            Assert.True(Take(adapterTimer));
            Assert.Equal(Bgr32(Luma(0, 4)), Take(presented));
            Assert.Equal(Bgr32(Luma(1, 4)), Take(presented));

            player.Close();
            WaitFor(GraphEventCode.StateChanged, (int)VideoPlayerState.Stopped);
            Assert.False(Take(adapterTimer));
            Assert.Null(player.ConnectedSource);
            Assert.Equal(TimeSpan.Zero, player.Duration);
        }

        [Fact]
        public void PausesSeeksStepsPlaysAndStops()
        {
            // One frame per second over ten frames, so positions in seconds equal frame indices.
            File.WriteAllBytes(file, Video(2, 2, "F1:1", 10));
            Open(file, true);
            WaitFor(GraphEventCode.StateChanged, (int)VideoPlayerState.Playing);

            player.Pause();
            WaitFor(GraphEventCode.StateChanged, (int)VideoPlayerState.Paused);
            player.Position = TimeSpan.FromSeconds(5);
            Assert.True(SpinWait.SpinUntil(() => player.Position == TimeSpan.FromSeconds(5), timeout));

            player.Step(2);
            WaitFor(GraphEventCode.StepComplete, 0);
            // Stepping two frames from five seconds is expected to land on seven seconds. The test
            // then expects the back buffer to hold the pattern Luma(6).
            Assert.Equal(TimeSpan.FromSeconds(7), player.Position);
            Assert.Equal(Bgr32(Luma(6, 4)), BackBuffer(4));

            // No frame lies five on from the eighth of ten.
            player.Step(5);
            // A param1 of 1 on StepComplete, with the position left at seven seconds, is what this
            // test expects for a step that cannot be made.
            WaitFor(GraphEventCode.StepComplete, 1);
            Assert.Equal(TimeSpan.FromSeconds(7), player.Position);

            player.SpeedRatio = 2;
            player.Play();
            WaitFor(GraphEventCode.StateChanged, (int)VideoPlayerState.Playing);
            Assert.Equal(2, player.SpeedRatio);
            player.Stop();
            WaitFor(GraphEventCode.StateChanged, (int)VideoPlayerState.Stopped);
        }

        [Fact]
        public async Task PlaysACameraAndConnectsAgainAfterAPosterFramePause()
        {
            var camera = new TcpListener(IPAddress.Loopback, 0);
            camera.Start();
            // Allows two connections: the first open, and the reconnect after the first
            // poster-frame pause.
            var served = Serve(camera, 2, Video(2, 2, "F25:1", 2));

            Open("rtsp://127.0.0.1:" + ((IPEndPoint)camera.LocalEndpoint).Port + "/axis-media/media.amp", true);
            Assert.Equal(TimeSpan.Zero, player.Duration);
            // Each connect is expected to report buffering starting (1) and then ending (0).
            WaitFor(GraphEventCode.BufferingChanged, 1);
            WaitFor(GraphEventCode.BufferingChanged, 0);
            Assert.True(SpinWait.SpinUntil(() => player.HasNewSoftwareFrame, timeout));

            player.PosterFramePause();
            WaitFor(GraphEventCode.StateChanged, (int)VideoPlayerState.Paused);
            player.Play();
            WaitFor(GraphEventCode.BufferingChanged, 1);
            WaitFor(GraphEventCode.BufferingChanged, 0);

            // A camera neither seeks nor steps.
            player.Position = TimeSpan.FromSeconds(1);
            // As with the file case, StepComplete with param1 1 is expected, and Position stays
            // zero despite the seek.
            player.Step(1);
            WaitFor(GraphEventCode.StepComplete, 1);
            Assert.Equal(TimeSpan.Zero, player.Position);

            player.PosterFramePause();
            // The second poster-frame pause must hang up the second connection. Serve then ends
            // and stops the listener, so the Play below is refused.
            Assert.Same(served, await Task.WhenAny(served, Task.Delay(timeout)));
            player.Play();
            WaitFor(GraphEventCode.ErrorConnectionFailed, (int)SocketError.ConnectionRefused);
        }

        [Theory]
        [InlineData("a missing file", typeof(FileNotFoundException))]
        [InlineData("a text file", typeof(InvalidDataException))]
        [InlineData("a 4:4:4 file", typeof(NotSupportedException))]
        [InlineData("a refused camera", typeof(SocketException))]
        public void FailsToOpen(string source, Type failure)
        {
            if (source == "a text file")
                File.WriteAllText(file, "not video\n");
            else if (source == "a 4:4:4 file")
                File.WriteAllBytes(file, Video(2, 2, "F25:1 C444", 1));
            // Adding ".y4m" gives a path that does not exist. The other cases use the temp file
            // with the content written above.
            var path = source == "a missing file" ? file + ".y4m" : file;
            if (source == "a refused camera")
                path = "http://127.0.0.1:" + FreePort() + "/";

            var ar = player.BeginOpen(path, null, null, new Point(), false, H264QualityMode.Dynamic, true, true);
            // EndOpen is expected to rethrow the open failure with its exact exception type, and
            // no source should stay connected.
            Assert.IsType(failure, Record.Exception(() => player.EndOpen(ar)));
            Assert.Null(player.ConnectedSource);
        }

        [Fact]
        public void FailsToOpenWhenTheSurfaceCannotBeMade()
        {
            File.WriteAllBytes(file, Video(2, 2, "F25:1", 1));
            var surfaceFailure = new InvalidOperationException("no surface");
            openSucceeded = (width, height, isUsingSoftware) => surfaceFailure;

            var ar = player.BeginOpen(file, null, null, new Point(), false, H264QualityMode.Dynamic, false, true);
            Assert.Same(surfaceFailure, Record.Exception(() => player.EndOpen(ar)));
            Assert.Null(player.ConnectedSource);
            Assert.Equal(VideoPlayerState.Stopped, player.State);
        }

        [Theory]
        [InlineData("hangs up", GraphEventCode.ErrorAborted)]
        [InlineData("drops a FRAME line", GraphEventCode.VideoCodecError)]
        public async Task ReportsAFaultyCamera(string fault, GraphEventCode error)
        {
            var camera = new TcpListener(IPAddress.Loopback, 0);
            camera.Start();
            var video = Video(2, 2, "F25:1", 1);
            if (fault == "drops a FRAME line")
                video = video.Concat(Encoding.ASCII.GetBytes("JUNK\n")).ToArray();
            // In the hang-up case the server writes one frame and closes at once, which the player
            // is expected to report as ErrorAborted.
            var served = Serve(camera, 1, video, fault != "hangs up");

            Open("rtsp://127.0.0.1:" + ((IPEndPoint)camera.LocalEndpoint).Port + "/", true);
            WaitFor(error, 0);
            player.Close();
            Assert.Same(served, await Task.WhenAny(served, Task.Delay(timeout)));
        }

        private void Open(string source, bool isUsingSoftware)
        {
            player.EndOpen(player.BeginOpen(source, null, null, new Point(), false, H264QualityMode.Dynamic, isUsingSoftware, true));
        }

        private void WaitFor(GraphEventCode code, int param1)
        {
            int[] ev;
            // Non-matching events are discarded, and each TryTake gets its own timeout. A later
            // WaitFor cannot see an event that an earlier one skipped, so the expected events must
            // be awaited in the order they occur.
            do
                Assert.True(events.TryTake(out ev, timeout), "No " + code + " " + param1);
            while (ev[0] != (int)code || ev[1] != param1);
        }

        private static T Take<T>(BlockingCollection<T> collection)
        {
            T item;
            Assert.True(collection.TryTake(out item, timeout));
            return item;
        }

        private byte[] BackBuffer(int pixels)
        {
            // Sized at four bytes per pixel for the BGR32 copy that RetreiveBackBuffer writes into
            // this unmanaged block, which is freed even when the call throws.
            var buffer = Marshal.AllocHGlobal(pixels * 4);
            try
            {
                player.RetreiveBackBuffer(buffer);
                var copy = new byte[pixels * 4];
                Marshal.Copy(buffer, copy, 0, copy.Length);
                return copy;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>Serves the video to each connection, then waits until the player hangs up, if asked.</summary>
        private static Task Serve(TcpListener camera, int connections, byte[] video, bool waitForHangUp = true)
        {
            return Task.Run(() =>
            {
                for (var connection = 0; connection < connections; connection++)
                {
                    using (var client = camera.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        stream.Write(video, 0, video.Length);
                        try
                        {
                            // Read returns 0 when the player closes its end. A reset surfaces as
                            // an IOException, which is swallowed the same way.
                            while (waitForHangUp && stream.Read(new byte[1], 0, 1) > 0)
                            {
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
                // Stopping the listener once every connection is served makes any later connect
                // attempt fail.
                camera.Stop();
            });
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for a free port, which is read back and released straight away.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A YUV4MPEG2 video whose frame n has the luma of Luma(n), and grey chroma.</summary>
        private static byte[] Video(int width, int height, string tags, int frames)
        {
            // The header follows YUV4MPEG2: W and H set the size, F25:1 sets 25 frames per second,
            // and an optional C tag picks the colour space (mono or 444 in these tests).
            var video = Encoding.ASCII.GetBytes("YUV4MPEG2 W" + width + " H" + height + " " + tags + "\n").AsEnumerable();
            // Mono has no chroma planes. Otherwise there are two planes of ceil(w/2)·ceil(h/2)
            // bytes each, as in 4:2:0. For 4x2 that is 2·2·1 = 4 bytes per frame, all set to 128.
            var chroma = tags.Contains("Cmono") ? 0 : 2 * ((width + 1) / 2) * ((height + 1) / 2);
            for (var n = 0; n < frames; n++)
                video = video.Concat(Encoding.ASCII.GetBytes("FRAME\n")).Concat(Luma(n, width * height)).Concat(Enumerable.Repeat((byte)128, chroma));
            return video.ToArray();
        }

        private static byte[] Luma(int frame, int pixels)
        {
            // Frame n covers values 16n up to 16n+pixels−1. With at most 16 pixels, no two frames
            // share a value; frame 2 of 8 pixels gives 32 to 39.
            return Enumerable.Range(0, pixels).Select(i => (byte)(16 * frame + i)).ToArray();
        }

        private static byte[] Bgr32(byte[] luma)
        {
            // Each luma byte becomes equal B, G and R with alpha 0xFF. The tests expect grey
            // chroma to leave luma copied straight into every channel.
            return luma.SelectMany(y => new byte[] { y, y, y, 0xFF }).ToArray();
        }
    }
}
