// STAND-IN for DirectShow, which is Windows': the filter graph and its source, decoder and
// renderer filters are not rebuilt here. This plain stand-in lets DirectShowThread run where
// DirectShow does not. It plays uncompressed YUV4MPEG2 video only (4:2:0 or mono), from a local
// file or from a TCP connection to an rtsp:// or http:// URL's host and port (it speaks neither
// RTSP nor HTTP), and shows each frame's luma as grey. It carries no audio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using LantaRia;

namespace DirectShow
{
    /// <summary>
    /// The filter graph: a source, a video decoder, a video renderer and, if given, an audio
    /// renderer. Frames are read and rendered on the graph's own streaming thread.
    /// </summary>
    public sealed class FilterGraph : IDisposable
    {
        private readonly object sync = new object();
        private readonly Queue<int[]> events = new Queue<int[]>();
        private readonly AutoResetEvent eventReady = new AutoResetEvent(false);
        private readonly VideoRenderer videoRenderer;
        private readonly Uri camera;
        private readonly List<long> frameOffsets = new List<long>();
        private readonly Thread streaming;
        private Stream stream;
        private VideoFormat format;
        private int next;
        private double rate = 1.0;
        private bool running;
        private bool ended;
        private bool buffering;
        private bool disposed;

        /// <summary>
        /// Builds the graph for a local file or a camera URL; a camera is connected at once.
        /// </summary>
        public FilterGraph(string source, VideoDecoder decoder, VideoRenderer videoRenderer, AudioRenderer audioRenderer)
        {
            Decoder = decoder;
            AudioRenderer = audioRenderer;
            this.videoRenderer = videoRenderer;

            if (source.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                camera = new Uri(source);
                Connect();
            }
            else
            {
                stream = File.OpenRead(source);
                try
                {
                    format = VideoFormat.Read(stream);
                    while (stream.Position < stream.Length)
                    {
                        frameOffsets.Add(stream.Position);
                        VideoFormat.ReadFrameLine(stream);
                        stream.Seek(format.FrameBytes, SeekOrigin.Current);
                    }
                    // A last frame that the file cuts short is not played.
                    if (stream.Position > stream.Length)
                        frameOffsets.RemoveAt(frameOffsets.Count - 1);
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }

            streaming = new Thread(StreamFrames) { IsBackground = true, Name = "Graph streaming" };
            streaming.Start();
        }

        /// <summary>Gets the video decoder, which keeps its settings.</summary>
        public VideoDecoder Decoder { get; }

        /// <summary>Gets the audio renderer, null if the graph has none.</summary>
        public AudioRenderer AudioRenderer { get; }

        /// <summary>Gets a value indicating whether the source has an audio track; YUV4MPEG2 has none.</summary>
        public bool HasAudio
        {
            get { return false; }
        }

        /// <summary>Gets a value indicating whether the source is a live camera.</summary>
        public bool IsLive
        {
            get { return camera != null; }
        }

        /// <summary>Gets the width of the video.</summary>
        public int VideoWidth
        {
            get { return format.Width; }
        }

        /// <summary>Gets the height of the video.</summary>
        public int VideoHeight
        {
            get { return format.Height; }
        }

        /// <summary>Gets the length of a file; zero for a camera.</summary>
        public TimeSpan Duration
        {
            get { return TimeSpan.FromTicks(frameOffsets.Count * format.FrameTime.Ticks); }
        }

        /// <summary>Gets or sets the position of the next frame in a file; a camera can't seek.</summary>
        public TimeSpan Position
        {
            get
            {
                lock (sync)
                    return TimeSpan.FromTicks(next * format.FrameTime.Ticks);
            }
            set
            {
                if (IsLive)
                    throw new NotSupportedException("A live stream can't seek.");
                lock (sync)
                {
                    next = (int)Math.Max(0, Math.Min(frameOffsets.Count, value.Ticks / format.FrameTime.Ticks));
                    ended = false;
                    Monitor.PulseAll(sync);
                }
            }
        }

        /// <summary>Sets the playback rate of a file, 1.0 being normal speed; a camera has none.</summary>
        public double Rate
        {
            set
            {
                if (IsLive)
                    throw new NotSupportedException("A live stream has no rate.");
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("value", value, "The rate must be positive.");
                lock (sync)
                {
                    rate = value;
                    Monitor.PulseAll(sync);
                }
            }
        }

        /// <summary>Gets the handle that is signalled when an event is posted.</summary>
        public WaitHandle EventHandle
        {
            get { return eventReady; }
        }

        /// <summary>Takes the oldest event posted, if any.</summary>
        public bool GetEvent(out int code, out int param1, out int param2)
        {
            lock (events)
            {
                var ev = events.Count > 0 ? events.Dequeue() : new int[3];
                code = ev[0];
                param1 = ev[1];
                param2 = ev[2];
                return code != 0;
            }
        }

        /// <summary>Starts streaming; a camera that was stopped is connected again.</summary>
        public void Run()
        {
            lock (sync)
            {
                if (running)
                    return;
                running = true;
                if (IsLive)
                {
                    buffering = true;
                    Post(GraphEventCode.BufferingChanged, 1);
                }
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>Stops rendering; a camera stays connected.</summary>
        public void Pause()
        {
            lock (sync)
                running = false;
        }

        /// <summary>Stops streaming; a camera is disconnected.</summary>
        public void Stop()
        {
            lock (sync)
            {
                running = false;
                if (IsLive)
                    Disconnect();
            }
        }

        /// <summary>
        /// Renders the frame the given number of frames on from a paused file. The step is
        /// reported cancelled on a camera or where the file has no such frame.
        /// </summary>
        public void Step(uint frames)
        {
            lock (sync)
            {
                var cancelled = IsLive || frames == 0 || next + frames > frameOffsets.Count;
                if (!cancelled)
                {
                    next += (int)frames;
                    videoRenderer.Render(format.ToBgr32(ReadFileFrame(next - 1)));
                }
                Post(GraphEventCode.StepComplete, cancelled ? 1 : 0);
            }
        }

        /// <summary>Stops the streaming thread and releases the source and the renderer.</summary>
        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                Disconnect();
                Monitor.PulseAll(sync);
            }
            streaming.Join();
            videoRenderer.Dispose();
            eventReady.Dispose();
        }

        private void Post(GraphEventCode code, int param1)
        {
            lock (events)
                events.Enqueue(new[] { (int)code, param1, 0 });
            eventReady.Set();
        }

        private void Connect()
        {
            var client = new TcpClient(camera.Host, camera.Port < 0 ? 554 : camera.Port);
            try
            {
                var s = client.GetStream();
                var f = VideoFormat.Read(s);
                lock (sync)
                {
                    stream = s;
                    format = f;
                }
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        private void Disconnect()
        {
            if (stream != null)
                stream.Dispose();
            stream = null;
        }

        private byte[] ReadFileFrame(int index)
        {
            stream.Position = frameOffsets[index];
            return VideoFormat.ReadFrame(stream, format);
        }

        private void StreamFrames()
        {
            while (true)
            {
                lock (sync)
                {
                    while (!disposed && (!running || ended))
                        Monitor.Wait(sync);
                    if (disposed)
                    {
                        // Drops a camera connection that was made while disposing.
                        Disconnect();
                        return;
                    }
                    if (!IsLive)
                    {
                        if (next == frameOffsets.Count)
                        {
                            ended = true;
                            Post(GraphEventCode.MediaEnded, 0);
                            continue;
                        }
                        videoRenderer.Render(format.ToBgr32(ReadFileFrame(next++)));
                        Monitor.Wait(sync, TimeSpan.FromTicks((long)(format.FrameTime.Ticks / rate)));
                        continue;
                    }
                }
                StreamLive();
            }
        }

        private void StreamLive()
        {
            Stream s = null;
            GraphEventCode error;
            int value = 0;
            try
            {
                if (stream == null)
                    Connect();
                s = stream;
                var frame = format.ToBgr32(VideoFormat.ReadFrame(s, format));
                lock (sync)
                {
                    // A frame read while pausing is still shown; one read while stopping is not.
                    if (s != stream)
                        return;
                    videoRenderer.Render(frame);
                    if (buffering)
                    {
                        buffering = false;
                        Post(GraphEventCode.BufferingChanged, 0);
                    }
                }
                return;
            }
            catch (SocketException e)
            {
                error = GraphEventCode.ErrorConnectionFailed;
                value = (int)e.SocketErrorCode;
            }
            catch (NotSupportedException)
            {
                error = GraphEventCode.UnsupportedVideoCodec;
            }
            catch (InvalidDataException)
            {
                error = GraphEventCode.VideoCodecError;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                error = GraphEventCode.ErrorAborted;
            }

            lock (sync)
            {
                // A connection that Stop or Dispose closed is no error.
                if (s != stream || !running)
                    return;
                Post(error, value);
                running = false;
                Disconnect();
            }
        }
    }

    /// <summary>
    /// Size, frame rate and layout of a YUV4MPEG2 stream, from its header line.
    /// </summary>
    internal sealed class VideoFormat
    {
        public int Width;
        public int Height;
        public TimeSpan FrameTime;
        public int FrameBytes;

        /// <summary>Reads the header line; an unknown colour space is an unsupported codec.</summary>
        public static VideoFormat Read(Stream stream)
        {
            var header = ReadLine(stream);
            if (header == null || !header.StartsWith("YUV4MPEG2 "))
                throw new InvalidDataException("The source is not YUV4MPEG2 video.");

            var format = new VideoFormat();
            long num = 0, den = 0;
            var colourSpace = "420";
            foreach (var tag in header.Substring(10).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var value = tag.Substring(1);
                switch (tag[0])
                {
                    case 'W':
                        int.TryParse(value, out format.Width);
                        break;
                    case 'H':
                        int.TryParse(value, out format.Height);
                        break;
                    case 'F':
                        var rate = value.Split(':');
                        if (rate.Length == 2 && long.TryParse(rate[0], out num))
                            long.TryParse(rate[1], out den);
                        break;
                    case 'C':
                        colourSpace = value;
                        break;
                }
            }
            if (format.Width <= 0 || format.Height <= 0 || num <= 0 || den <= 0)
                throw new InvalidDataException("The YUV4MPEG2 header lacks its size or frame rate.");

            format.FrameTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond * den / num);
            format.FrameBytes = format.Width * format.Height;
            if (colourSpace.StartsWith("420"))
                format.FrameBytes += 2 * ((format.Width + 1) / 2) * ((format.Height + 1) / 2);
            else if (colourSpace != "mono")
                throw new NotSupportedException("Unsupported video codec: YUV4MPEG2 C" + colourSpace + ".");
            return format;
        }

        /// <summary>Reads a frame's FRAME line and its planes.</summary>
        public static byte[] ReadFrame(Stream stream, VideoFormat format)
        {
            ReadFrameLine(stream);
            var planes = new byte[format.FrameBytes];
            for (int read = 0, n; read < planes.Length; read += n)
            {
                n = stream.Read(planes, read, planes.Length - read);
                if (n == 0)
                    throw new EndOfStreamException("The stream ended inside a frame.");
            }
            return planes;
        }

        /// <summary>Reads the line that starts a frame.</summary>
        public static void ReadFrameLine(Stream stream)
        {
            var line = ReadLine(stream);
            if (line == null)
                throw new EndOfStreamException("The stream ended.");
            if (!line.StartsWith("FRAME"))
                throw new InvalidDataException("A frame lacks its FRAME line.");
        }

        /// <summary>Shows a frame's luma as grey, in Bgr32, Width × 4 bytes a row.</summary>
        public byte[] ToBgr32(byte[] planes)
        {
            var bgr32 = new byte[Width * Height * 4];
            for (int i = 0; i < Width * Height; i++)
            {
                bgr32[4 * i] = bgr32[4 * i + 1] = bgr32[4 * i + 2] = planes[i];
                bgr32[4 * i + 3] = 0xFF;
            }
            return bgr32;
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                    return line.Length > 0 ? line.ToString() : null;
                line.Append((char)b);
            }
            return line.ToString();
        }
    }

    /// <summary>
    /// Uncompressed video needs no decoder: this one only takes and keeps the decoder settings.
    /// </summary>
    public sealed class VideoDecoder
    {
        /// <summary>Gets or sets a value indicating whether MPEG-4 deblocking is on.</summary>
        public bool Mpeg4Deblocking { get; set; }

        /// <summary>Gets or sets the quality mode of H.264 decoding.</summary>
        public H264QualityMode H264QualityMode { get; set; }

        /// <summary>Gets or sets a value indicating whether Axis' decoders are preferred.</summary>
        public bool UseAxisDecoders { get; set; }
    }

    /// <summary>
    /// The audio renderer; it keeps its volume, in hundredths of a decibel (-10000 is silent, 0 full).
    /// </summary>
    public sealed class AudioRenderer
    {
        /// <summary>Gets or sets the volume.</summary>
        public int Volume { get; set; }
    }

    /// <summary>
    /// A video renderer, which receives each frame in Bgr32.
    /// </summary>
    public abstract class VideoRenderer : IDisposable
    {
        /// <summary>Takes a frame, on the graph's thread.</summary>
        internal abstract void Render(byte[] bgr32);

        /// <summary>Releases what the renderer holds.</summary>
        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// The software renderer keeps the newest frame until it is copied out.
    /// </summary>
    public sealed class SoftwareRenderer : VideoRenderer
    {
        private readonly object frameLock = new object();
        private byte[] frame;
        private bool hasNewFrame;

        /// <summary>Gets a value indicating whether a frame came since the last copy.</summary>
        public bool HasNewFrame
        {
            get
            {
                lock (frameLock)
                    return hasNewFrame;
            }
        }

        /// <summary>Copies the newest frame to the buffer.</summary>
        public void CopyFrame(IntPtr buffer)
        {
            lock (frameLock)
            {
                if (frame != null)
                    Marshal.Copy(frame, 0, buffer, frame.Length);
                hasNewFrame = false;
            }
        }

        internal override void Render(byte[] bgr32)
        {
            lock (frameLock)
            {
                frame = bgr32;
                hasNewFrame = true;
            }
        }
    }

    /// <summary>
    /// The hardware renderer hands each frame on as an unmanaged buffer holding the Bgr32 frame,
    /// in place of a Direct3D surface, on the monitor that it was last moved to.
    /// </summary>
    public sealed class HardwareRenderer : VideoRenderer
    {
        private readonly Action<IntPtr> present;
        private IntPtr surface;

        /// <summary>Makes the renderer on the monitor at the point.</summary>
        public HardwareRenderer(Action<IntPtr> present, Point monitor)
        {
            this.present = present;
            Monitor = monitor;
        }

        /// <summary>Gets or sets a point on the monitor that the renderer renders on.</summary>
        public Point Monitor { get; set; }

        /// <summary>Frees the surface.</summary>
        public override void Dispose()
        {
            Marshal.FreeHGlobal(surface);
            surface = IntPtr.Zero;
        }

        internal override void Render(byte[] bgr32)
        {
            if (surface == IntPtr.Zero)
                surface = Marshal.AllocHGlobal(bgr32.Length);
            Marshal.Copy(bgr32, 0, surface, bgr32.Length);
            present(surface);
        }
    }
}
