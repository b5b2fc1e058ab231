namespace LantaRia
{
    /// <summary>
    /// Codes of the events that the graph reports. Where DirectShow has the code, it keeps its
    /// value; the others are the graph's own, from EC_USER (0x8000) on.
    /// </summary>
    public enum GraphEventCode
    {
        /// <summary>The stream has played to its end (EC_COMPLETE).</summary>
        MediaEnded = 0x01,

        /// <summary>Playback was aborted, for example when a camera hung up (EC_ERRORABORT).</summary>
        ErrorAborted = 0x03,

        /// <summary>The native size of the video changed (EC_VIDEO_SIZE_CHANGED).</summary>
        VideoSizeChanged = 0x0A,

        /// <summary>A frame step is done; param1 is nonzero when it was cancelled (EC_STEP_COMPLETE).</summary>
        StepComplete = 0x24,

        /// <summary>The graph entered another state; param1 is the new VideoPlayerState.</summary>
        StateChanged = 0x8000,

        /// <summary>Buffering started (param1 nonzero) or ended (param1 zero).</summary>
        BufferingChanged,

        /// <summary>The source has a status message.</summary>
        StatusMessage,

        /// <summary>The connection to the source failed.</summary>
        ErrorConnectionFailed,

        /// <summary>The video decoder could not decode the stream.</summary>
        VideoCodecError,

        /// <summary>The audio decoder could not decode the stream.</summary>
        AudioCodecError,

        /// <summary>The video is in a format that no decoder handles.</summary>
        UnsupportedVideoCodec,

        /// <summary>The audio is in a format that no decoder handles.</summary>
        UnsupportedAudioCodec,

        /// <summary>The camera offers no RTSP transport that the source can use.</summary>
        UnsupportedRtspTransport
    }

    /// <summary>
    /// Playback state of the graph.
    /// </summary>
    public enum VideoPlayerState
    {
        /// <summary>Nothing plays.</summary>
        Stopped,

        /// <summary>Playback is paused.</summary>
        Paused,

        /// <summary>Playback is running.</summary>
        Playing
    }

    /// <summary>
    /// Quality mode of the H.264 decoder.
    /// </summary>
    public enum H264QualityMode
    {
        /// <summary>The decoder lowers its quality when it falls behind, and raises it again.</summary>
        Dynamic,

        /// <summary>Always decode at full quality.</summary>
        Quality,

        /// <summary>Always decode at the lowest cost.</summary>
        Performance
    }
}
