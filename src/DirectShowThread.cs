using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DirectShow;

namespace LantaRia
{
    // Usings for logging
    using log4net;

    /// <summary>
    /// Owns the DirectShow graph on a thread of its own. Every command is queued to that thread and
    /// runs there in the order in which it was given; getters return what the thread last set and
    /// never wait for it.
    /// </summary>
    internal class DirectShowThread
    {
        /// <summary>
        /// Delegate type for the events that the graph reports.
        /// </summary>
        public delegate void GraphEventDelegate(int evCode, int param1, int param2);

        /// <summary>
        /// Delegate type for handing on a new hardware frame.
        /// </summary>
        public delegate void PresentImageDelegate(IntPtr frame);

        /// <summary>
        /// Delegate type for turning the adapter timer on or off.
        /// </summary>
        public delegate void SetAdapterTimerStateDelegate(bool isEnabled);

        /// <summary>
        /// Delegate type for setting up the rendering surface; returns the exception that stopped
        /// it, or null.
        /// </summary>
        public delegate Exception OpenSucceededDelegate(int width, int height, bool isUsingSoftware);

        #region Fields

        private static readonly ILog log = LogManager.GetLogger("LantaRia.DirectShowThread");

        // The position moves on while playing: the thread reads it from the graph this often
        // while a graph is open.
        private static readonly TimeSpan statusInterval = TimeSpan.FromMilliseconds(100);

        private readonly PresentImageDelegate present;
        private readonly GraphEventDelegate graphEvent;
        private readonly SetAdapterTimerStateDelegate adapterTimer;
        private readonly OpenSucceededDelegate openSucceeded;

        private readonly Queue<Action> commands = new Queue<Action>();
        private readonly AutoResetEvent commandReady = new AutoResetEvent(false);
        private bool isShutDown;

        // Used on the DirectShow thread only.
        private FilterGraph graph;
        private HardwareRenderer hardwareRenderer;

        // Read on the UI thread while the DirectShow thread renders.
        private volatile SoftwareRenderer softwareRenderer;

        // What the thread last set; 64-bit values are guarded by statusLock.
        private readonly object statusLock = new object();
        private TimeSpan position;
        private TimeSpan duration;
        private double speedRatio = 1.0;
        private volatile VideoPlayerState state;
        private volatile string connectedSource;
        private volatile bool hasAudio;
        private volatile bool isUsingSoftwareRendering;
        private volatile bool useAxisDecoders;
        private volatile bool isMuted;
        private volatile int volume;

        #endregion

        /// <summary>
        /// Initializes a new instance of the class and starts the DirectShow thread.
        /// </summary>
        public DirectShowThread(PresentImageDelegate present, GraphEventDelegate graphEvent, SetAdapterTimerStateDelegate adapterTimer, OpenSucceededDelegate openSucceeded)
        {
            this.present = present;
            this.graphEvent = graphEvent;
            this.adapterTimer = adapterTimer;
            this.openSucceeded = openSucceeded;

            var thread = new Thread(ThreadMain) { IsBackground = true, Name = "DirectShow" };
            thread.Start();
        }

        /// <summary>
        /// Starts opening a media file or stream, and playing it once it is open.
        /// </summary>
        /// <returns>The asynchronous operation, whose AsyncState is userState.</returns>
        public IAsyncResult BeginOpen(string source, AsyncCallback callback, object userState, Point point, bool mpeg4Deblocking, H264QualityMode h264QualityMode, bool isUsingSoftware, bool renderAudio)
        {
            var open = new TaskCompletionSource<object>(userState);
            Enqueue(() =>
            {
                Exception error;
                try
                {
                    CloseGraph();
                    var software = isUsingSoftware ? new SoftwareRenderer() : null;
                    var hardware = isUsingSoftware ? null : new HardwareRenderer(present.Invoke, point);
                    var decoder = new VideoDecoder { Mpeg4Deblocking = mpeg4Deblocking, H264QualityMode = h264QualityMode, UseAxisDecoders = useAxisDecoders };
                    graph = new FilterGraph(source, decoder, (VideoRenderer)software ?? hardware, renderAudio ? new AudioRenderer() : null);
                    softwareRenderer = software;
                    hardwareRenderer = hardware;
                    ApplyVolume();

                    connectedSource = source;
                    hasAudio = graph.HasAudio;
                    isUsingSoftwareRendering = isUsingSoftware;
                    lock (statusLock)
                    {
                        duration = graph.Duration;
                        speedRatio = 1.0;
                    }
                    error = openSucceeded(graph.VideoWidth, graph.VideoHeight, isUsingSoftware);
                }
                catch (Exception e)
                {
                    error = e;
                }

                if (error == null)
                {
                    graph.Run();
                    SetState(VideoPlayerState.Playing);
                    if (!isUsingSoftware)
                        adapterTimer(true);
                    open.SetResult(null);
                }
                else
                {
                    log.WarnFormat("Open of {0} failed: {1}", source, error.Message);
                    CloseGraph();
                    open.SetException(error);
                }

                if (callback != null)
                    callback(open.Task);
            });
            return open.Task;
        }

        /// <summary>
        /// Waits for the open to complete, and throws its failure.
        /// </summary>
        public void EndOpen(IAsyncResult ar)
        {
            ((Task)ar).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Resume a paused playback; a live stream that PosterFramePause stopped connects again.
        /// </summary>
        public void Play()
        {
            EnqueueGraph(g =>
            {
                g.Run();
                SetState(VideoPlayerState.Playing);
            });
        }

        /// <summary>
        /// Pause playback.
        /// </summary>
        public void Pause()
        {
            EnqueueGraph(g =>
            {
                g.Pause();
                SetState(VideoPlayerState.Paused);
            });
        }

        /// <summary>
        /// Pause playback; a live stream stops receiving, so that nothing piles up, and keeps its
        /// last frame shown.
        /// </summary>
        public void PosterFramePause()
        {
            EnqueueGraph(g =>
            {
                if (g.IsLive)
                    g.Stop();
                else
                    g.Pause();
                SetState(VideoPlayerState.Paused);
            });
        }

        /// <summary>
        /// Stop the playback.
        /// </summary>
        public void Stop()
        {
            EnqueueGraph(g =>
            {
                g.Stop();
                SetState(VideoPlayerState.Stopped);
            });
        }

        /// <summary>
        /// Pause and step the given number of frames on; StepComplete follows.
        /// </summary>
        public void Step(uint frames)
        {
            EnqueueGraph(g =>
            {
                g.Pause();
                SetState(VideoPlayerState.Paused);
                g.Step(frames);
            });
        }

        /// <summary>
        /// Stop and release the graph.
        /// </summary>
        public void Close()
        {
            Enqueue(CloseGraph);
        }

        /// <summary>
        /// Close and end the thread, without waiting for it.
        /// </summary>
        public void Shutdown()
        {
            Enqueue(() =>
            {
                CloseGraph();
                isShutDown = true;
            });
        }

        /// <summary>
        /// Move the hardware renderer to the monitor at the point.
        /// </summary>
        public void SetMonitorFromPoint(Point point)
        {
            Enqueue(() =>
            {
                if (hardwareRenderer != null)
                    hardwareRenderer.Monitor = point;
            });
        }

        /// <summary>
        /// Gets a value indicating whether the software renderer has a frame not yet retrieved.
        /// </summary>
        public bool HasNewSoftwareFrame
        {
            get
            {
                var renderer = softwareRenderer;
                return renderer != null && renderer.HasNewFrame;
            }
        }

        /// <summary>
        /// Copies the newest software frame, in Bgr32, into the back buffer.
        /// </summary>
        public void RetreiveBackBuffer(IntPtr backBuffer)
        {
            var renderer = softwareRenderer;
            if (renderer != null)
                renderer.CopyFrame(backBuffer);
        }

        /// <summary>
        /// Gets or sets the position in the stream.
        /// </summary>
        public TimeSpan Position
        {
            get
            {
                lock (statusLock)
                    return position;
            }
            set
            {
                EnqueueGraph(g => g.Position = value);
            }
        }

        /// <summary>
        /// Gets or sets the speed, 1.0 being normal speed.
        /// </summary>
        public double SpeedRatio
        {
            get
            {
                lock (statusLock)
                    return speedRatio;
            }
            set
            {
                EnqueueGraph(g =>
                {
                    g.Rate = value;
                    lock (statusLock)
                        speedRatio = value;
                });
            }
        }

        /// <summary>
        /// Gets or sets the volume, in hundredths of a decibel (-10000 is silent, 0 full).
        /// </summary>
        public int Volume
        {
            get { return volume; }
            set
            {
                Enqueue(() =>
                {
                    volume = value;
                    ApplyVolume();
                });
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the audio is muted.
        /// </summary>
        public bool IsMuted
        {
            get { return isMuted; }
            set
            {
                Enqueue(() =>
                {
                    isMuted = value;
                    ApplyVolume();
                });
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Axis' decoders are used.
        /// </summary>
        public bool UseAxisDecoders
        {
            get { return useAxisDecoders; }
            set
            {
                Enqueue(() =>
                {
                    useAxisDecoders = value;
                    if (graph != null)
                        graph.Decoder.UseAxisDecoders = value;
                });
            }
        }

        /// <summary>
        /// Gets the length of the media; zero for a live stream.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                lock (statusLock)
                    return duration;
            }
        }

        /// <summary>
        /// Gets the playback state.
        /// </summary>
        public VideoPlayerState State
        {
            get { return state; }
        }

        /// <summary>
        /// Gets the source that is open, null if none.
        /// </summary>
        public string ConnectedSource
        {
            get { return connectedSource; }
        }

        /// <summary>
        /// Gets a value indicating whether the media has an audio track.
        /// </summary>
        public bool HasAudio
        {
            get { return hasAudio; }
        }

        /// <summary>
        /// Gets a value indicating whether the open media renders in software.
        /// </summary>
        public bool IsUsingSoftwareRendering
        {
            get { return isUsingSoftwareRendering; }
        }

        /// <summary>
        /// Queue a command to the DirectShow thread.
        /// </summary>
        private void Enqueue(Action command)
        {
            lock (commands)
                commands.Enqueue(command);
            commandReady.Set();
        }

        /// <summary>
        /// Queue a command that needs an open graph; it is dropped when none is open.
        /// </summary>
        private void EnqueueGraph(Action<FilterGraph> command)
        {
            Enqueue(() =>
            {
                if (graph != null)
                    command(graph);
            });
        }

        /// <summary>
        /// The DirectShow thread: runs the commands and hands on the graph's events.
        /// </summary>
        private void ThreadMain()
        {
            while (!isShutDown)
            {
                var g = graph;
                if (g == null)
                    commandReady.WaitOne();
                else
                    WaitHandle.WaitAny(new[] { commandReady, g.EventHandle }, statusInterval);

                while (!isShutDown)
                {
                    Action command;
                    lock (commands)
                        command = commands.Count > 0 ? commands.Dequeue() : null;
                    if (command == null)
                        break;
                    try
                    {
                        command();
                    }
                    catch (Exception e)
                    {
                        log.WarnFormat("Exception in DirectShow command. Exception: {0}", e.Message);
                    }
                }

                g = graph;
                if (g != null)
                {
                    lock (statusLock)
                        position = g.Position;
                    int evCode, param1, param2;
                    while (g.GetEvent(out evCode, out param1, out param2))
                        graphEvent(evCode, param1, param2);
                }
            }
        }

        /// <summary>
        /// Stop and release the graph, if one is open, and report Stopped.
        /// </summary>
        private void CloseGraph()
        {
            var g = graph;
            if (g == null)
                return;

            graph = null;
            g.Stop();
            g.Dispose();
            softwareRenderer = null;
            hardwareRenderer = null;
            connectedSource = null;
            hasAudio = false;
            lock (statusLock)
            {
                position = TimeSpan.Zero;
                duration = TimeSpan.Zero;
            }
            adapterTimer(false);
            SetState(VideoPlayerState.Stopped);
        }

        /// <summary>
        /// Set the audio renderer's volume, silent while muted.
        /// </summary>
        private void ApplyVolume()
        {
            if (graph != null && graph.AudioRenderer != null)
                graph.AudioRenderer.Volume = isMuted ? -10000 : volume;
        }

        /// <summary>
        /// Report a change of state.
        /// </summary>
        private void SetState(VideoPlayerState newState)
        {
            if (state == newState)
                return;
            state = newState;
            graphEvent((int)GraphEventCode.StateChanged, (int)newState, 0);
        }
    }
}
