/*
 * Copies the latest RGB24 preview frame that the vision agent publishes in a named shared memory
 * section, holding a named mutex shared with the writer while it reads the header and pixels. Read
 * opens the section and the mutex on first use and keeps them open. A size, lookup or I/O failure,
 * or Dispose, closes them, and the next Read reopens them. Each Read takes the instance lock,
 * waits briefly for the mutex, validates a 64-byte header and copies the payload into one reusable
 * buffer that the returned frame exposes directly. Failures are returned as unsuccessful frames
 * with local: reason codes, not as exceptions.
 */
using System.IO;
using System.IO.MemoryMappedFiles;

namespace SuperWatchDog.UI.Services;

/// <summary>读取 VisionAgent 命名共享内存中的最新 RGB24 预览帧副本。</summary>
internal sealed class VisionPreviewSharedMemoryReader : IDisposable
{
    private const string PreviewSharedMemoryName = "Local\\SuperWatchDog.VisionAgent.PreviewFrame";
    private const string PreviewSharedMutexName = "Local\\SuperWatchDog.VisionAgent.PreviewFrameMutex";
    private const int PreviewSharedHeaderSize = 64;
    /// <summary>
    /// Upper bound on the payload: the view is mapped at header size plus this size, and a header
    /// claiming more is rejected.
    /// </summary>
    private const int PreviewSharedMaxBytes = 691200;
    /// <summary>
    /// The 5 ms wait keeps Read from blocking on a busy writer; on timeout Read reports BUSY and
    /// keeps its handles open.
    /// </summary>
    private const int PreviewSharedMutexTimeoutMs = 5;
    /// <summary>
    /// Header fields must match these values exactly; anything else is reported as INVALID_HEADER.
    /// </summary>
    private const uint PreviewSharedMagic = 1346656083u;
    private const uint PreviewSharedVersion = 3u;
    private const int PreviewSharedPixelFormatRgb24 = 1;

    private readonly object _sync = new();
    private MemoryMappedFile? _memory;
    private MemoryMappedViewAccessor? _accessor;
    private Mutex? _frameMutex;
    /// <summary>
    /// A single buffer, reallocated only when the frame length changes. Every successful frame's
    /// Data points at it, so a later Read overwrites data returned earlier.
    /// </summary>
    private byte[] _buffer = Array.Empty<byte>();
    /// <summary>
    /// Index of the last copied frame; Close resets it to null, so the first read after reopening
    /// always copies.
    /// </summary>
    private ulong? _lastCopiedFrameIndex;

    public VisionPreviewFrame Read()
    {
        lock (_sync)
        {
            return TryRead();
        }
    }

    public void Dispose()
    {
        Close();
    }

    private VisionPreviewFrame TryRead()
    {
        Mutex? mutex = null;
        var mutexHeld = false;
        var closeAfterRead = false;
        try
        {
            EnsureOpen();
            mutex = _frameMutex;
            try
            {
                // On AbandonedMutexException the wait still gives this thread ownership, so the
                // read continues and the finally block releases the mutex.
                mutexHeld = mutex!.WaitOne(PreviewSharedMutexTimeoutMs);
            }
            catch (AbandonedMutexException)
            {
                mutexHeld = true;
            }

            if (!mutexHeld)
            {
                return PreviewFrameFailure(
                    "SWD_PREVIEW_SHARED_MEMORY_BUSY",
                    $"mutexTimeoutMs={PreviewSharedMutexTimeoutMs}");
            }

            var accessor = _accessor!;
            // A section smaller than the header closes all handles, so the next Read opens the
            // section again.
            if (accessor.Capacity < PreviewSharedHeaderSize)
            {
                closeAfterRead = true;
                return PreviewFrameFailure(
                    "SWD_PREVIEW_SHARED_MEMORY_TOO_SMALL",
                    $"capacity={accessor.Capacity}; requiredHeader={PreviewSharedHeaderSize}");
            }

            // Layout: uint32 magic at 0 and version at 4; int32 width, height, stride, length and
            // pixel format at 8 through 24; uint64 frame index at 32 and sequence at 40. Bytes 28
            // to 31 and 48 to 63 are not read.
            var magic = accessor.ReadUInt32(0);
            var version = accessor.ReadUInt32(4);
            var width = accessor.ReadInt32(8);
            var height = accessor.ReadInt32(12);
            var stride = accessor.ReadInt32(16);
            var length = accessor.ReadInt32(20);
            var pixelFormat = accessor.ReadInt32(24);
            var frameIndex = accessor.ReadUInt64(32);
            var sequence = accessor.ReadUInt64(40);
            // An invalid header leaves the handles open, unlike the two capacity failures.
            if (magic != PreviewSharedMagic
                || version != PreviewSharedVersion
                || pixelFormat != PreviewSharedPixelFormatRgb24
                || width <= 0
                || height <= 0
                || stride <= 0
                || length <= 0
                || length > PreviewSharedMaxBytes)
            {
                return PreviewFrameFailure(
                    "SWD_PREVIEW_SHARED_MEMORY_INVALID_HEADER",
                    $"magic={magic}; version={version}; width={width}; height={height}; stride={stride}; length={length}; pixelFormat={pixelFormat}; frameIndex={frameIndex}; sequence={sequence}");
            }

            if (_buffer.Length != length)
            {
                _buffer = new byte[length];
            }

            // For example, a length of 691200 needs a capacity of 691264; a smaller section closes
            // the handles.
            var requiredCapacity = PreviewSharedHeaderSize + length;
            if (accessor.Capacity < requiredCapacity)
            {
                closeAfterRead = true;
                return PreviewFrameFailure(
                    "SWD_PREVIEW_SHARED_MEMORY_FRAME_TOO_SMALL",
                    $"capacity={accessor.Capacity}; requiredLength={requiredCapacity}; dataLength={length}");
            }

            // If the writer's frame index has not changed since the last copy, the payload is not
            // copied again.
            if (_lastCopiedFrameIndex == frameIndex)
            {
                return null!;
            }

            // The copy is made while the mutex is still held, which is what keeps header and
            // pixels from the same write.
            accessor.ReadArray(PreviewSharedHeaderSize, _buffer, 0, length);
            _lastCopiedFrameIndex = frameIndex;
            return new VisionPreviewFrame
            {
                Success = true,
                Code = "SWD_PREVIEW_SHARED_MEMORY_FRAME_READY",
                ReasonCode = "local",
                TechnicalDetail = $"source=local; version={version}; synchronization=mutex; width={width}; height={height}; stride={stride}; length={length}; frameIndex={frameIndex}; sequence={sequence}",
                Width = width,
                Height = height,
                Stride = stride,
                PixelFormat = "RGB24",
                FrameIndex = frameIndex.ToString(),
                Data = _buffer
            };
        }
        catch (FileNotFoundException ex)
        {
            // Not-found, access and read errors all close the handles, so the next Read starts
            // again from EnsureOpen.
            closeAfterRead = true;
            return PreviewFrameFailure("SWD_PREVIEW_SHARED_MEMORY_NOT_FOUND", ex.GetType().Name);
        }
        catch (WaitHandleCannotBeOpenedException ex)
        {
            closeAfterRead = true;
            return PreviewFrameFailure("SWD_PREVIEW_SHARED_MEMORY_NOT_FOUND", ex.GetType().Name);
        }
        catch (UnauthorizedAccessException ex)
        {
            closeAfterRead = true;
            return PreviewFrameFailure("SWD_PREVIEW_SHARED_MEMORY_ACCESS_DENIED", ex.GetType().Name + ": " + ex.Message);
        }
        catch (IOException ex)
        {
            closeAfterRead = true;
            return PreviewFrameFailure("SWD_PREVIEW_SHARED_MEMORY_IO_FAILED", ex.GetType().Name + ": " + ex.Message);
        }
        catch (ArgumentException ex)
        {
            closeAfterRead = true;
            return PreviewFrameFailure("SWD_PREVIEW_SHARED_MEMORY_READ_FAILED", ex.GetType().Name + ": " + ex.Message);
        }
        catch (ObjectDisposedException ex)
        {
            closeAfterRead = true;
            return PreviewFrameFailure("SWD_PREVIEW_SHARED_MEMORY_READ_FAILED", ex.GetType().Name + ": " + ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            closeAfterRead = true;
            return PreviewFrameFailure("SWD_PREVIEW_SHARED_MEMORY_READ_FAILED", ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // The release runs before Close because Close disposes the mutex handle; release
            // errors are ignored so the result is still returned.
            if (mutexHeld)
            {
                try
                {
                    mutex?.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
            if (closeAfterRead)
            {
                Close();
            }
        }
    }

    private void EnsureOpen()
    {
        // Both handles present means an earlier open succeeded; otherwise Close first clears any
        // partial state left by a failed open.
        if (_accessor is not null && _frameMutex is not null)
        {
            return;
        }

        Close();
        // Opened read-only. OpenExisting throws FileNotFoundException when the section does not
        // exist, which TryRead reports as NOT_FOUND.
        _memory = MemoryMappedFile.OpenExisting(PreviewSharedMemoryName, MemoryMappedFileRights.Read);
        _accessor = _memory.CreateViewAccessor(0, PreviewSharedHeaderSize + PreviewSharedMaxBytes, MemoryMappedFileAccess.Read);
        _frameMutex = Mutex.OpenExisting(PreviewSharedMutexName);
    }

    private void Close()
    {
        // Monitor locks are reentrant, so Close works both inside Read's lock and when called from
        // Dispose.
        lock (_sync)
        {
            _frameMutex?.Dispose();
            _accessor?.Dispose();
            _memory?.Dispose();
            _frameMutex = null;
            _accessor = null;
            _memory = null;
            _lastCopiedFrameIndex = null;
        }
    }

    /// <summary>
    /// ReasonCode gets a local: prefix, e.g. local:SWD_PREVIEW_SHARED_MEMORY_BUSY, while Code keeps
    /// the bare code.
    /// </summary>
    private static VisionPreviewFrame PreviewFrameFailure(string reasonCode, string detail)
    {
        return new VisionPreviewFrame
        {
            Success = false,
            Code = reasonCode,
            ReasonCode = "local:" + reasonCode,
            TechnicalDetail = $"source=local; {detail}"
        };
    }
}
