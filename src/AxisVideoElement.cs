using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LantaRia
{
    // Usings for logging
    using log4net;

    /// <summary>
    /// API for playback of video from ActiveX contols, IP cameras and local files.
    /// </summary>
    public class AxisVideoElement : Image
    {
        /// <summary>
        /// Delegate type for GraphError event.
        /// 
        /// </summary>
        /// <param name="sender">Object that has raise the event.</param>
        /// <param name="args">The event data.</param>
        public delegate void GraphErrorHandler(object sender, GraphErrorArgs args);


        #region Fields

        private static ILog log;

        private readonly D3DImage d3dImage;

        private DirectShowThread directShowHandler;

        private DirectShowThread.GraphEventDelegate graphEventCallback;
        private DirectShowThread.PresentImageDelegate presentCallback;
        private DirectShowThread.SetAdapterTimerStateDelegate adapterTimerCallback;
        private DirectShowThread.OpenSucceededDelegate openSucceededCallback;

        private bool mpeg4Deblocking;
        private H264QualityMode h264QualityMode;

        private static int tier;

        private IntPtr presentSurfacePtr;
        private TimeSpan lastRenderingTime;
        private DispatcherTimer adapterTimer;
        private EventHandler renderHardwareHandler;
        private int exceptionCounter;
        private bool forceSoftwareRendering;
        
        // Software rendering
        private EventHandler renderSoftwareHandler;
        private WriteableBitmap softwareFrameBuffer;
        private Int32Rect softwareDirtyRegion;

        private bool useAxisDecoders;
        private int currentVolume;
        private bool isMuted;
        private bool renderAudio;

        #endregion

        #region Events
        /// <summary>
        /// Delegate type for StateChanged event.
        /// </summary>
        /// <param name="sender">Object that has raise the event.</param>
        /// <param name="args">The arguments for the event.</param>
        public delegate void GraphStateChangedHandler(object sender, GraphStateChangedEventArgs args);

        /// <summary>
        /// Raised just after the graph entered another state.
        /// </summary>
        public event GraphStateChangedHandler StateChanged;

        /// <summary>
        /// Raised just after the graph entered another state.
        /// </summary>
        /// <param name="sender">Object that raises the event.</param>
        /// <param name="args">The event data.</param>
        [SpecialName]
        protected void raise_StateChanged(object sender, GraphStateChangedEventArgs args)
        {
            // Copy the delegate to a local first, so an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            GraphStateChangedHandler h = this.StateChanged;

            if (h != null)
                h(sender, args);
        }

        /// <summary>
        /// Raised when playback of current stream has ended.
        /// </summary>
        public event EventHandler MediaEnded;

        /// <summary>
        /// Raised when playback of current stream has ended.
        /// </summary>
        /// <param name="sender">Object that raises the event.</param>
        /// <param name="args">The event data.</param>
        [SpecialName]
        protected void raise_MediaEnded(object sender, EventArgs args)
        {
            EventHandler h = this.MediaEnded;

            if (h != null)
                h(sender, args);
        }

        /// <summary>
        /// Raised when playback of current stream has been aborted due to an error.
        /// </summary>
        public event GraphErrorHandler GraphError;

        /// <summary>
        /// Raised when playback of current stream has been aborted due to an error.
        /// </summary>
        /// <param name="sender">Object that raises the event.</param>
        /// <param name="args">The event data.</param>
        [SpecialName]
        protected void raise_GraphError(object sender, GraphErrorArgs args)
        {
            GraphErrorHandler h = this.GraphError;

            if (h != null)
                h(sender, args);
        }

        /// <summary>
        /// Delegate type for BufferingChanged event.
        /// </summary>
        /// <param name="sender">Object that has raise the event.</param>
        /// <param name="args">The arguments for the event.</param>
        public delegate void BufferingChangedHandler(object sender, BufferingChangedEventArgs args);

        /// <summary>
        /// Raised when buffering state changed.
        /// </summary>
        public event BufferingChangedHandler BufferingChanged;
        
        /// <summary>
        /// Raised when buffering state changed.
        /// </summary>
        /// <param name="sender">Object that raises the event.</param>
        /// <param name="args">The event data.</param>
        [SpecialName]
        protected void raise_BufferingChanged(object sender, BufferingChangedEventArgs args)
        {
            BufferingChangedHandler h = this.BufferingChanged;

            if (h != null)
                h(sender, args);
        }

        /// <summary>
        /// Raised when quality changed.
        /// </summary>
        public event EventHandler QualityChanged;
        
        /// <summary>
        /// Raised when quality changed.
        /// </summary>
        /// <param name="sender">Object that raises the event.</param>
        /// <param name="args">The event data.</param>
        [SpecialName]
        protected void raise_QualityChanged(object sender, EventArgs args)
        {
            EventHandler h = this.QualityChanged;

            if (h != null)
                h(sender, args);
        }

        /// <summary>
        /// Delegate type for StepCompleted event.
        /// </summary>
        /// <param name="sender">Object that has raise the event.</param>
        /// <param name="args">The arguments for the event.</param>
        public delegate void GraphStepCompletedHandler(object sender, GraphStepCompletedEventArgs args);
        
        /// <summary>
        /// Raised when the requested stepping is completed.
        /// </summary>
        public event GraphStepCompletedHandler StepCompleted;
        
        /// <summary>
        /// Raised when the requested stepping is completed.
        /// </summary>
        /// <param name="sender">Object that raises the event.</param>
        /// <param name="args">The event data.</param>
        [SpecialName]
        protected void raise_StepCompleted(object sender, GraphStepCompletedEventArgs args)
        {
            GraphStepCompletedHandler h = this.StepCompleted;

            if (h != null)
                h(sender, args);
        }

        /// <summary>
        /// Raised when there is failure in the playback, for example
        /// when FrontBufferAvailable is changed to false.
        /// </summary>
        public event EventHandler FailureOccured;

        /// <summary>
        /// Raised when there is failure in the playback, for example
        /// when FrontBufferAvailable is changed to false.
        /// </summary>
        /// <param name="sender">Object that raises the event.</param>
        /// <param name="args">The event data.</param>
        [SpecialName]
        protected void raise_FailureOccured(object sender, EventArgs args)
        {
            EventHandler h = this.FailureOccured;

            if (h != null)
                h(sender, args);
        }

        #endregion

        /// <summary>
        /// Handler of events from DirectShow.
        /// </summary>
        private void GraphEvent(int evCode, int param1, int param2)
        {
            try
            {
                // Graph events arrive on the DirectShow thread. Off the UI thread, the call is
                // re-queued onto the dispatcher through the same delegate, with evCode as the
                // first argument and param1 and param2 following. BeginInvoke does not block the
                // graph thread.
                if (Dispatcher.CheckAccess())
                {
                    var code = (GraphEventCode)evCode;

                    switch (code)
                    {
                        case GraphEventCode.VideoSizeChanged:
                            raise_QualityChanged(this, EventArgs.Empty);
                            break;
                        case GraphEventCode.MediaEnded:
                            raise_MediaEnded(this, EventArgs.Empty);
                            break;
                        case GraphEventCode.VideoCodecError:
                        case GraphEventCode.AudioCodecError:
                        case GraphEventCode.UnsupportedRtspTransport:
                        case GraphEventCode.StatusMessage:
                        case GraphEventCode.ErrorConnectionFailed:
                            raise_GraphError(this, new GraphErrorArgs(code, param1));
                            break;
                        case GraphEventCode.ErrorAborted:
                        case GraphEventCode.UnsupportedVideoCodec:
                        case GraphEventCode.UnsupportedAudioCodec:
                            // These codes carry no value, so 0 is always passed instead of param1.
                            raise_GraphError(this, new GraphErrorArgs(code, 0));
                            break;
                        case GraphEventCode.StateChanged:
                            // param1 carries the new VideoPlayerState value.
                            raise_StateChanged(this, new GraphStateChangedEventArgs((VideoPlayerState)param1));
                            break;
                        case GraphEventCode.BufferingChanged:
                            // Any nonzero param1 means buffering is active.
                            raise_BufferingChanged(this, new BufferingChangedEventArgs(param1 != 0));
                            break;
                        case GraphEventCode.StepComplete:
                            // Any nonzero param1 is reported as true.
                            raise_StepCompleted(this, new GraphStepCompletedEventArgs(param1 != 0));
                            break;
                    }
                }
                else
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, graphEventCallback, evCode, param1, param2);
            }
            catch (Exception e)
            {
                log.WarnFormat("Excetion in GraphEvent. Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Render the frame as soon as its ready.
        /// </summary>
        /// <param name="frame">Pointer to IDirect3DSurface9.</param>
        private void PresentImage(IntPtr frame)
        {
            // Called from the DirectShow thread, so it only stores the pointer and does no WPF
            // work. The last surface stored wins, and the UI thread picks it up on its next
            // rendering pass.
            Interlocked.Exchange(ref presentSurfacePtr, frame);
        }

        /// <summary>
        /// Render the hardware video image.
        /// </summary>
        private void RenderHardwareImage()
        {
            // Take the newest surface pointer and clear it in one atomic step. A frame is
            // presented at most once, and frames that PresentImage overwrote before this ran are
            // dropped. Zero means no frame is pending.
            IntPtr presentFrame = Interlocked.Exchange(ref presentSurfacePtr, IntPtr.Zero);
            if (presentFrame != IntPtr.Zero)
            {
                try
                {
                    // Waits at most 100 ms for the lock.
                    d3dImage.TryLock(TimeSpan.FromMilliseconds(100));
                    d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, presentFrame);
                    d3dImage.AddDirtyRect(new Int32Rect(0, 0, d3dImage.PixelWidth, d3dImage.PixelHeight));
                    // A success re-enables exception logging.
                    exceptionCounter = 0;
                }
                catch (Exception e)
                {
                    // Only the first five failures are logged. On the fifth the counter is bumped
                    // to 6 and one final notice is written, and after that nothing is logged until
                    // a successful update resets the counter to 0.
                    if (exceptionCounter < 5)
                    {
                        log.WarnFormat("D3DImage update exception: {0}", e);
                        exceptionCounter++;
                    }
                    if (exceptionCounter == 5)
                    {
                        log.Warn("D3DImage update exception: Not logging any more exceptions until successfull.");
                        exceptionCounter++; 
                    }
                }
                finally
                {
                    d3dImage.Unlock();
                }
            }
        }

        /// <summary>
        /// Event hook into UI renderer for sharing the video surface.
        /// 
        /// Prerequisites:
        /// Lock() has not been called previously - or with different arguments.
        /// SetBackBuffer() has been called with a back buffer.
        /// The back buffer must have been created as a D3D9Ex back buffer. In Direct3D, you call the CreateRenderTargetEx function to create such a back buffer.
        /// In addition, note that you must create the back buffer with the D3DFMT_A8R8G8B8 format.
        /// The Direct3D device that was used to create the back buffer surface has not been destroyed and must be switchable.
        /// </summary>
        private void RenderHardwareImage(object sender, EventArgs e)
        {
            var args = (RenderingEventArgs)e;

            // While the front buffer is lost, the pending pointer is kept and is not consumed.
            if (d3dImage.IsFrontBufferAvailable)
            {
                // CompositionTarget.Rendering can fire more than once for the same RenderingTime.
                // This check keeps it to one back buffer update per composed frame.
                if(lastRenderingTime != args.RenderingTime)
                {
                    RenderHardwareImage();
                    lastRenderingTime = args.RenderingTime;
                }
            }
        }

        /// <summary>
        /// Software rendering method, copy frame to source, if possible.
        /// </summary>
        private void RenderSoftwareImage(object sender, EventArgs e)
        {
            var args = (RenderingEventArgs)e;
            if (directShowHandler != null)
            {
                if(lastRenderingTime != args.RenderingTime)
                {
                    // Copy only when the decoder has a new frame, but still record the rendering
                    // time so the same pass is not repeated.
                    if (directShowHandler.HasNewSoftwareFrame)
                    {
                        softwareFrameBuffer.Lock();
                        directShowHandler.RetreiveBackBuffer(softwareFrameBuffer.BackBuffer);
                        // The dirty region covers the full frame set up in OpenSucceeded.
                        softwareFrameBuffer.AddDirtyRect(softwareDirtyRegion);
                        softwareFrameBuffer.Unlock();
                    }
                    lastRenderingTime = args.RenderingTime;
                }
            }
        }

        /// <summary>
        /// Changed d3d front buffer available state.
        /// </summary>
        private void HandleIsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (d3dImage.IsFrontBufferAvailable)
            {
                log.Info("FrontBufferAvailableChanged: Front buffer is available");
                // The front buffer is back, so present any frame that is still pending right away.
                RenderHardwareImage();
                return;
            }
            
            log.Info("FrontBufferAvailableChanged: Front buffer isn't available");
            // Stop the rendering and monitor updates before the surface is released and the
            // failure is reported.
            RemoveRenderingHook();
            
            if (adapterTimer != null)
            {
                adapterTimer.Tick -= AdapterTimerUpdate;
                adapterTimer.Stop();
            }

            // Clear any pending frame. The back buffer is only detached if a surface pointer was
            // still pending.
            if (Interlocked.Exchange(ref presentSurfacePtr, IntPtr.Zero) != IntPtr.Zero)
            {
                try
                {
                    d3dImage.TryLock(TimeSpan.FromMilliseconds(100));
                    d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                    d3dImage.Unlock();
                }
                catch (Exception exception)
                {
                    log.Warn("SetBackBuffer", exception);
                }
            }
            // Raised only after the hooks and the adapter timer have been stopped.
            raise_FailureOccured(this, new EventArgs());
        }

        /// <summary>
        /// Timer event to update monitor pick that's used when rendering.
        /// </summary>
        private void AdapterTimerUpdate(object sender, EventArgs args)
        {
            try
            {
                // PointToScreen throws InvalidOperationException when the element is not connected
                // to a presentation source. That exception is caught below.
                var p = PointToScreen(new Point(0, 0));
                // Copy to a local so the null check and the call use the same reference.
                var dsh = directShowHandler;
                if (dsh != null)
                    dsh.SetMonitorFromPoint(p);
            }
            catch (InvalidOperationException e)
            {
                log.WarnFormat("InvalidOperationException in AdapterTimerUpdate. Message: {0}", e.Message);
            }
        }

        /// <summary>
        /// Called when UI element is loaded and ready to handle input.
        /// </summary>
        private void HandleLoaded(object sender, RoutedEventArgs args)
        {
            log.Info("Control Loaded");

            CreateDirectShowHandler();
        }

        /// <summary>
        /// Called when UI element has been unloaded
        /// </summary>
        private void HandleUnloaded(object sender, RoutedEventArgs args)
        {
            log.Info("Unloading control");
            CleanUp();
        }

        /// <summary>
        /// Perform cleanup operations.
        /// </summary>
        private void CleanUp()
        {
            log.Info("Clean up");

            // Detach the rendering hooks before releasing the back buffer, so no rendering pass
            // uses a cleared surface.
            RemoveRenderingHook();

            if (adapterTimer != null)
            {
                adapterTimer.Tick -= AdapterTimerUpdate;
                adapterTimer.Stop();
            }

            if (Interlocked.Exchange(ref presentSurfacePtr, IntPtr.Zero) != IntPtr.Zero)
            {
                try
                {
                    d3dImage.TryLock(TimeSpan.FromMilliseconds(100));
                    d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                    d3dImage.Unlock();
                }
                catch (Exception exception)
                {
                    log.Warn("SetBackBuffer", exception);
                }
            }

            log.Info("Unloading - Closing current video, if any.");
            // The media is closed before the handler thread is shut down.
            Close();
            var dsh = directShowHandler;
            if (dsh != null)
                dsh.Shutdown();
            directShowHandler = null;
        }

        /// <summary>
        /// Add the event handler for rendering.
        /// 
        /// <seealso cref="RenderHardwareImage"/>
        /// <seealso cref="RenderSoftwareImage"/>
        /// </summary>
        private void AddRenderingHook()
        {
            var dsh = directShowHandler;
            if (dsh != null)
            {
                if (dsh.IsUsingSoftwareRendering)
                    CompositionTarget.Rendering += renderSoftwareHandler;
                else
                {
                    // A new hardware session starts with exception logging enabled.
                    exceptionCounter = 0;
                    CompositionTarget.Rendering += renderHardwareHandler;
                }
            }
            else
                log.Info("AddRenderingHook - No Rendering hook added.");
        }

        /// <summary>
        /// Remove the event handler for rendering.
        /// </summary>
        private void RemoveRenderingHook()
        {
            CompositionTarget.Rendering -= renderSoftwareHandler;
            CompositionTarget.Rendering -= renderHardwareHandler;
        }

        /// <summary>
        /// Change update state of adapter timer, on the UI thread.
        /// </summary>
        private void SetAdapterTimerState(bool isEnabled)
        {
            // Invoke is synchronous, so the timer state is set before the DirectShow thread
            // continues.
            if (!CheckAccess())
                Dispatcher.Invoke(DispatcherPriority.Render, adapterTimerCallback, isEnabled);
            else
                adapterTimer.IsEnabled = isEnabled;
        }
        
        /// <summary>
        /// Create the DirectShowThread object, if none does exists.
        /// </summary>
        private void CreateDirectShowHandler()
        {
            // Both the constructor and Loaded call this method, so only the first call creates the
            // handler.
            if (directShowHandler == null)
            {
                directShowHandler = new DirectShowThread(presentCallback,
                                                         graphEventCallback,
                                                         adapterTimerCallback,
                                                         openSucceededCallback);
                // Set runtime parameters that are needed.
                directShowHandler.UseAxisDecoders = useAxisDecoders;
                // Pass on the settings cached while no handler existed, so values set early are
                // not lost.
                directShowHandler.IsMuted = isMuted;
                directShowHandler.Volume = currentVolume;
            }
        }

        /// <summary>
        /// Called when open succeeded to either setup the rendering surface or an error occured and the Exception is returned.
        /// </summary>
        private Exception OpenSucceeded(int width, int height, bool isUsingSoftware)
        {
            // Invoke is synchronous here because the caller needs the result: null on success, or
            // the exception that stopped the surface setup.
            if (!CheckAccess())
                return (Exception)Dispatcher.Invoke(DispatcherPriority.Render, openSucceededCallback, width, height, isUsingSoftware);

            try
            {
                if (isUsingSoftware)
                {
                    // Bgr32 uses 4 bytes per pixel, so a 640x480 frame needs 1,228,800 bytes. At
                    // 96 dpi, Width and Height in device-independent units equal the pixel size,
                    // which NaturalWidth and NaturalHeight rely on.
                    softwareFrameBuffer = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                    softwareDirtyRegion = new Int32Rect(0, 0, width, height);

                    base.Source = softwareFrameBuffer;
                }
                else
                    base.Source = d3dImage;
                
                // Remove before adding so each handler is subscribed only once. A second += would
                // attach the handler again and render twice per frame.
                RemoveRenderingHook();
                AddRenderingHook();
                adapterTimer.Tick -= AdapterTimerUpdate;
                adapterTimer.Tick += AdapterTimerUpdate;
            }
            catch (Exception e)
            {
                return e;
            }
            return null;
        }

        /// <summary>
        /// Invoked at startup to query the current rendering tier and then is invoked
        /// any time rendering capabilities change.
        /// </summary>
        private static void TierChangedHandler(object sender, EventArgs arg)
        {
            // The rendering tier is in the high word of RenderCapability.Tier. For example,
            // 0x00020000 >> 16 gives tier 2. Tier 0 makes BeginOpen choose software rendering.
            tier = RenderCapability.Tier >> 16;
        }

        /// <summary>
        /// Initializes the static state of the class.
        /// </summary>
        static AxisVideoElement()
        {
            log = LogManager.GetLogger("LantaRia.AxisVideoElement");
            // Read the tier once at startup. The static TierChanged subscription keeps it current
            // for the life of the process.
            tier = RenderCapability.Tier >> 16;
            RenderCapability.TierChanged += TierChangedHandler;
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public AxisVideoElement()
        {
            mpeg4Deblocking = false;
            h264QualityMode = H264QualityMode.Dynamic;
            renderAudio = true;

            d3dImage = new D3DImage();
            // Hardware rendering is the default source until OpenSucceeded picks the software
            // path.
            base.Source = d3dImage;

            // This subscription is also made in design mode. Everything else in the constructor is
            // not.
            d3dImage.IsFrontBufferAvailableChanged += HandleIsFrontBufferAvailableChanged;

            // If in designmode, no event handlers, no DirectShowThread etc
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                presentCallback = PresentImage;
                graphEventCallback = GraphEvent;
                adapterTimerCallback = SetAdapterTimerState;
                openSucceededCallback = OpenSucceeded;

                renderHardwareHandler = RenderHardwareImage;
                renderSoftwareHandler = RenderSoftwareImage;

                adapterTimer = new DispatcherTimer();
                adapterTimer.Tick += AdapterTimerUpdate;

                // The monitor is polled every 500 ms while the timer is enabled. Only
                // SetAdapterTimerState enables it.
                adapterTimer.Interval = TimeSpan.FromMilliseconds(500);

                Loaded += HandleLoaded;
                Unloaded += HandleUnloaded;

                CreateDirectShowHandler();
            }
        }

        /// <summary>
        /// Starts the opening of a media file or stream.
        /// </summary>
        /// <param name="source">Media source, could be a local file, IP camera or ActiveX controls.</param>
        /// <param name="callback">Asynchronous callback when the operation is done.</param>
        /// <param name="userState">A user-defined object that can be retrieved from inside the callback.</param>
        public IAsyncResult BeginOpen(string source, AsyncCallback callback, object userState)
        {
            // No rendering handler runs while a new source is opening. OpenSucceeded adds the
            // right handler again once the surface type is known.
            RemoveRenderingHook();

            if (directShowHandler != null)
            {
                var p = PointToScreen(new Point(0, 0));
                // Software rendering is used when the tier is 0 or it is forced. For example, tier
                // 2 and not forced gives hardware rendering, and tier 0 always gives software.
                bool isUsingSoftware = tier <= 0 || forceSoftwareRendering;

                return directShowHandler.BeginOpen(source, callback, userState, p, mpeg4Deblocking, h264QualityMode, isUsingSoftware, renderAudio);
            }

            // The handler is null in design mode, so opening a source there always throws.
            throw new InvalidOperationException("AsyncDispatcher not instansiated, make sure control is loaded.");
        }

        /// <summary>
        /// This function is called after the asynchronous operation completes.
        /// </summary>
        /// <param name="ar">IAsyncResult returned from BeginOpen.</param>
        public void EndOpen(IAsyncResult ar)
        {
            var dsh = directShowHandler;
            if (dsh != null)
                dsh.EndOpen(ar);
            else
                throw new InvalidOperationException("AsyncDispatcher not instansiated, make sure control is loaded.");
        }

        /// <summary>
        /// Stop and close any media and cleanup allocated resources.
        /// </summary>
        public void Close()
        {
            RemoveRenderingHook();
            var dsh = directShowHandler;
            if (dsh != null)
                dsh.Close();
        }

        /// <summary>
        /// Gets the naturalWidth
        /// </summary>
        public int NaturalWidth
        {
            get
            {
                // The reference comparison tells which rendering path is active. Software
                // rendering replaces Source with the WriteableBitmap.
                if (base.Source == d3dImage)
                    return d3dImage.PixelWidth;
                
                // Returns 0 until a software frame buffer exists.
                var sfb = softwareFrameBuffer;
                if (sfb != null)
                    return (int)sfb.Width;

                return 0;
            }
        }

        /// <summary>
        /// Gets the naturalHeight
        /// </summary>
        public int NaturalHeight
        {
            get
            {
                if (base.Source == d3dImage)
                    return d3dImage.PixelHeight;
                
                var sfb = softwareFrameBuffer;
                if (sfb != null)
                    return (int)sfb.Height;

                return 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the video handler is available.
        /// </summary>
        public bool HasVideo
        {
            get { return directShowHandler != null; }
        }

        /// <summary>
        /// Gets a value indicating whether the loaded media has at least one audio track and any are loaded.
        /// </summary>
        public bool HasAudio
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.HasAudio;

                return false;
            }
        }

        /// <summary>
        /// Not to be used, use ConnectedSource instead.
        /// </summary>
        public new ImageSource Source
        {
            get
            {
                // Callers cannot set the image source. The control sets base.Source itself
                // depending on the rendering path.
                throw new InvalidOperationException("The source property should not be used, use ConnectedSource instead.");
            }
            set
            {
                throw new InvalidOperationException("The source property should not be used, use ConnectedSource instead.");
            }
        }

        /// <summary>
        /// Gets the connected source
        /// </summary>
        public string ConnectedSource
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.ConnectedSource;

                return null;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether useAxisDecoders
        /// </summary>
        public bool UseAxisDecoders
        {
            get
            {
                return useAxisDecoders;
            }
            set
            {
                useAxisDecoders = value;
                var dsh = directShowHandler;
                if (dsh != null)
                    dsh.UseAxisDecoders = value;
            }
        }

        /// <summary>
        /// Rendering audio on/off
        /// </summary>
        public bool RenderAudio
        {
            get
            {
                return renderAudio;
            }
            set
            {
                renderAudio = value;
            }
        }

        /// <summary>
        /// Force software rendering if set before opening new video
        /// </summary>
        public bool ForceSoftwareRendering
        {
            get
            {
                return forceSoftwareRendering;
            }
            set
            {
                forceSoftwareRendering = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether it's rendering in software. Software rendering is slow but can work where hardware rendering is disabled.
        /// </summary>
        public bool IsUsingSoftwareRendering
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.IsUsingSoftwareRendering;

                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether axisMpeg4Deblocking
        /// </summary>
        public bool AxisMpeg4Deblocking
        {
            get
            {
                return mpeg4Deblocking;
            }
            set
            {
                mpeg4Deblocking = value;
            }
        }

        /// <summary>
        /// Gets or sets the axisH264QualityMode
        /// </summary>
        public H264QualityMode AxisH264QualityMode
        {
            get
            {
                return h264QualityMode;
            }
            set
            {
                h264QualityMode = value;
            }
        }

        /// <summary>
        /// Gets just the playback state of the current stream.
        /// </summary>
        public VideoPlayerState State
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.State;

                // Without a handler, the state is reported as Stopped.
                return VideoPlayerState.Stopped;
            }
        }

        /// <summary>
        /// Gets the length of the media, may be none if playing live or stream data.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.Duration;

                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Gets or sets the position where the stream is to be played.
        /// </summary>
        public TimeSpan Position
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.Position;

                return TimeSpan.Zero;
            }
            set
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    dsh.Position = value;
            }
        }

        /// <summary>
        /// Gets or sets the speedRatio
        /// </summary>
        public double SpeedRatio
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.SpeedRatio;

                // 1.0 is normal speed and is reported when no handler exists.
                return 1.0;
            }
            set
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    dsh.SpeedRatio = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether isMuted
        /// </summary>
        public bool IsMuted
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.IsMuted;

                // Without a handler, the cached value is returned. That value is applied once a
                // handler is created.
                return isMuted;
            }
            set
            {
                isMuted = value;

                var dsh = directShowHandler;
                if (dsh != null)
                    dsh.IsMuted = value;
            }
        }

        /// <summary>
        /// Gets or sets the volume
        /// </summary>
        public int Volume
        {
            get
            {
                var dsh = directShowHandler;
                if (dsh != null)
                    return dsh.Volume;

                // Without a handler, the cached volume is returned. That value is applied once a
                // handler is created.
                return currentVolume;
            }
            set
            {
                currentVolume = value;
                var dsh = directShowHandler;
                if (dsh != null)
                    dsh.Volume = value;
            }
        }

        /// <summary>
        /// Resume a paused playback.
        /// </summary>
        public void Play()
        {
            var dsh = directShowHandler;
            if (dsh != null)
                dsh.Play();
        }

        /// <summary>
        /// Pause playback.
        /// </summary>
        public void Pause()
        {
            var dsh = directShowHandler;
            if (dsh != null)
                dsh.Pause();
        }

        /// <summary>
        /// Pause playback on live streams to avoid long buffering.
        /// </summary>
        public void PosterFramePause()
        {
            var dsh = directShowHandler;
            if (dsh != null)
                dsh.PosterFramePause();
        }

        /// <summary>
        /// Stop the playback.
        /// </summary>
        public void Stop()
        {
            var dsh = directShowHandler;
            if (dsh != null)
                dsh.Stop();
        }

        /// <summary>
        /// Step one or several frames forward, pauses the video if requested.
        /// </summary>
        public void Step(uint frames)
        {
            var dsh = directShowHandler;
            if (dsh != null)
                dsh.Step(frames);
        }
    }
}
