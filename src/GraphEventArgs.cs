using System;

namespace LantaRia
{
    /// <summary>
    /// The event data of GraphError.
    /// </summary>
    public class GraphErrorArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="errorCode">The code of the error.</param>
        /// <param name="value">The value that the error carries, 0 if none.</param>
        public GraphErrorArgs(GraphEventCode errorCode, int value)
        {
            ErrorCode = errorCode;
            Value = value;
        }

        /// <summary>
        /// Gets the code of the error.
        /// </summary>
        public GraphEventCode ErrorCode { get; }

        /// <summary>
        /// Gets the value that the error carries, 0 if none.
        /// </summary>
        public int Value { get; }
    }

    /// <summary>
    /// The event data of StateChanged.
    /// </summary>
    public class GraphStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="state">The state that the graph entered.</param>
        public GraphStateChangedEventArgs(VideoPlayerState state)
        {
            State = state;
        }

        /// <summary>
        /// Gets the state that the graph entered.
        /// </summary>
        public VideoPlayerState State { get; }
    }

    /// <summary>
    /// The event data of BufferingChanged.
    /// </summary>
    public class BufferingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="isBuffering">Whether buffering is on.</param>
        public BufferingChangedEventArgs(bool isBuffering)
        {
            IsBuffering = isBuffering;
        }

        /// <summary>
        /// Gets a value indicating whether buffering is on.
        /// </summary>
        public bool IsBuffering { get; }
    }

    /// <summary>
    /// The event data of StepCompleted.
    /// </summary>
    public class GraphStepCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="isCancelled">Whether the step was cancelled.</param>
        public GraphStepCompletedEventArgs(bool isCancelled)
        {
            IsCancelled = isCancelled;
        }

        /// <summary>
        /// Gets a value indicating whether the step was cancelled.
        /// </summary>
        public bool IsCancelled { get; }
    }
}
