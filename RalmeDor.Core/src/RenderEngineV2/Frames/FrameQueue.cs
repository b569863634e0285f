using System;
using System.Collections.Generic;

namespace RalmeDor.Core.RenderEngineV2.Frames
{
    /// <summary>
    /// Thread-safe FIFO queue for managing frame objects.
    /// </summary>
    public class FrameQueue
    {
        /// <summary>
        /// Every access to the queue goes through the _sync lock because Queue&lt;T&gt; itself is
        /// not safe for concurrent use.
        /// </summary>
        private readonly Queue<FrameContainer> _queue = new();
        private readonly object _sync = new();

        /// <summary>
        /// Adds a frame to the end of the queue (thread-safe).
        /// </summary>
        public void Enqueue(FrameContainer frame)
        {
            // Null frames are rejected on the way in, so a successful TryDequeue never hands out
            // null.
            if (frame == null)
                throw new ArgumentNullException(nameof(frame));

            lock (_sync)
            {
                _queue.Enqueue(frame);
            }
        }

        /// <summary>
        /// Attempts to remove and return the next frame in the queue.
        /// Returns true if a frame was dequeued; false if the queue is empty.
        /// </summary>
        public bool TryDequeue(out FrameContainer frame)
        {
            lock (_sync)
            {
                if (_queue.Count > 0)
                {
                    frame = _queue.Dequeue();
                    return true;
                }
            }

            // The out parameter is assigned outside the lock only on the empty path; the success
            // path has already returned.
            frame = null;
            return false;
        }

        /// <summary>
        /// Indicates whether the queue is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // The result can be stale as soon as the lock is released, so use TryDequeue
                // rather than IsEmpty followed by a dequeue.
                lock (_sync)
                {
                    return _queue.Count == 0;
                }
            }
        }
    }

    /// <summary>
    /// Represents a raw video frame containing pixel data prior to encoding or color conversion.
    /// Includes dimensions, memory buffer, and timestamp.
    /// </summary>
    public class RawFrame
    {
        /// <summary>
        /// Raw frame pixel data. Initialized to empty array to prevent null references.
        /// </summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Full constructor to create a raw frame with pixel data and metadata.
        /// </summary>
        public RawFrame(byte[] data, int width, int height, string pixelFormat, TimeSpan timestamp)
        {
            // Validation runs in argument order, so a null data array is reported before any bad
            // dimension.
            Data = data ?? throw new ArgumentNullException(nameof(data));
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Width must be greater than zero.");
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), "Height must be greater than zero.");
            PixelFormat = pixelFormat ?? throw new ArgumentNullException(nameof(pixelFormat));

            Width = width;
            Height = height;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Default parameterless constructor.
        /// Leaves all fields at defaults, to be set via object initializer.
        /// </summary>
        public RawFrame() { }

        /// <summary>
        /// Frame width in pixels.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Frame height in pixels.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Timestamp of the frame in time from start (TimeSpan, not ms/sec).
        /// </summary>
        public TimeSpan Timestamp { get; set; }

        /// <summary>
        /// Pixel format as string (e.g., "RGBA").
        /// </summary>
        public string PixelFormat { get; set; } = string.Empty;
    }

    /// <summary>
    /// Fixed-size ring of preallocated RGBA frame copies, used to look back at recently written
    /// frames. It holds no lock, so callers must serialise Write and reads.
    /// </summary>
    public sealed class TemporalRgbaRingBuffer
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<TemporalRgbaRingBuffer>();

        private readonly byte[][] _slots;
        private readonly int _frameSize;
        private int _writeIndex;
        private long _framesWritten;

        public int Capacity => _slots.Length;
        public int FrameSize => _frameSize;
        public long FramesWritten => _framesWritten;

        public TemporalRgbaRingBuffer(int capacity, int frameSize)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
            // Four bytes is the minimum, enough for a single RGBA pixel.
            if (frameSize < 4) throw new ArgumentOutOfRangeException(nameof(frameSize));

            _frameSize = frameSize;
            _slots = new byte[capacity][];

            for (int i = 0; i < capacity; i++)
            {
                _slots[i] = new byte[frameSize];
            }

            _writeIndex = 0;
            _framesWritten = 0;

            Log.Information("[TEMPORAL_RING_INIT] Capacity={Cap} FrameSize={Size}", capacity, frameSize);
        }

        public void Write(byte[] rgba)
        {
            if (rgba == null) throw new ArgumentNullException(nameof(rgba));
            if (rgba.Length != _frameSize)
            {
                throw new InvalidOperationException($"[TEMPORAL_RING_BAD_SIZE] Expected {_frameSize} bytes, got {rgba.Length}.");
            }

            // The incoming frame is copied into the slot, so the caller may reuse its array. Older
            // frames are overwritten once Capacity frames have been written.
            Buffer.BlockCopy(rgba, 0, _slots[_writeIndex], 0, _frameSize);

            _writeIndex++;
            if (_writeIndex >= _slots.Length) _writeIndex = 0;

            _framesWritten++;
        }

        /// <summary>
        /// Zero or negative values are treated as 1, meaning the most recent write. For example,
        /// with capacity 4, writeIndex 1 and framesAgo 2, the index is -1 + 4 = 3.
        /// </summary>
        public bool TryGetFramesAgo(int framesAgo, out byte[] rgba)
        {
            rgba = Array.Empty<byte>();

            if (framesAgo < 0) framesAgo = 0;
            if (framesAgo == 0) framesAgo = 1;

            // Prevents reading slots that were never written; requests older than Capacity are not
            // rejected and wrap onto newer data.
            if (_framesWritten < framesAgo) return false;

            int idx = _writeIndex - framesAgo;
            while (idx < 0) idx += _slots.Length;
            idx %= _slots.Length;

            // The internal slot array is returned without copying, so a later Write can change its
            // contents.
            rgba = _slots[idx];
            return rgba != null && rgba.Length == _frameSize;
        }
    }
}
