/*
 * Runs camera capture on a background task and hands frames to other threads. The worker reads
 * each frame and applies Rotation. It then builds a 24-bit bitmap for snapshots and a possibly
 * mirrored one for preview, and swaps both into fields guarded by gate, disposing the ones they
 * replace. TakePreview hands over the latest preview once, and Snapshot returns a copy of the
 * latest full frame. Start stops any earlier worker before launching a new one, and any capture
 * error ends the worker and is reported through Error.
 */
using System.Drawing;
using System.Drawing.Imaging;
using OpenCvSharp;

namespace LedMirror;

public sealed class CameraFeed : IDisposable
{
    private readonly object gate = new();
    private Bitmap? frame;
    private Bitmap? preview;
    private DateTime lastFrame;
    private CancellationTokenSource? cancel;
    private Task? worker;
    /// <summary>
    /// The worker reads these once per frame, so changes apply from the next frame; a Rotation
    /// other than 90, 180 or 270 means no rotation.
    /// </summary>
    public volatile int Rotation;
    public volatile bool Mirror;

    public string? Error { get; private set; }

    public async Task Start(CameraDevice device)
    {
        await Stop();
        Error = null;
        cancel = new CancellationTokenSource();
        var token = cancel.Token;
        worker = Task.Run(() => Capture(device, token));
    }

    public Bitmap Snapshot()
    {
        lock (gate)
        {
            // Refuses when no frame exists, when the newest frame is over 3 s old, or when the
            // worker has stopped with an error.
            if (frame == null || DateTime.UtcNow - lastFrame > TimeSpan.FromSeconds(3) || Error != null)
                throw new IOException(Error ?? "Aguardando a câmera. Tente novamente.");
            // Returns a copy because the worker disposes frame when the next one arrives.
            return Copy(frame);
        }
    }

    public Bitmap? TakePreview()
    {
        lock (gate)
        {
            // Ownership moves to the caller, who must dispose it. The field stays null until a new
            // frame lands, so each preview is returned once.
            var image = preview;
            preview = null;
            return image;
        }
    }

    public async Task Stop()
    {
        cancel?.Cancel();
        // Waits up to 3 s for the worker; if it is still running, Stop throws before freeing
        // anything the worker may still write.
        if (worker != null && await Task.WhenAny(worker, Task.Delay(3000)) != worker)
            throw new IOException("A câmera não respondeu. Feche o aplicativo antes de reconectá-la.");
        cancel?.Dispose();
        cancel = null;
        worker = null;
        lock (gate)
        {
            frame?.Dispose();
            frame = null;
            preview?.Dispose();
            preview = null;
        }
    }

    public void Dispose()
    {
        cancel?.Cancel();
        cancel?.Dispose();
        cancel = null;
        lock (gate)
        {
            frame?.Dispose();
            frame = null;
            preview?.Dispose();
            preview = null;
        }
    }

    private void Capture(CameraDevice device, CancellationToken token)
    {
        try
        {
            using var capture = new VideoCapture(device.Index, VideoCaptureAPIs.DSHOW);
            if (!capture.IsOpened())
                throw new IOException("Não foi possível abrir a câmera. Feche outros aplicativos que a utilizam e confira a permissão de câmera do Windows.");
            // These are requests to the driver; later code uses whatever size Read delivers.
            capture.Set(VideoCaptureProperties.FourCC, VideoWriter.FourCC('M', 'J', 'P', 'G'));
            capture.Set(VideoCaptureProperties.FrameWidth, 1920);
            capture.Set(VideoCaptureProperties.FrameHeight, 1080);
            capture.Set(VideoCaptureProperties.Fps, 30);
            using var raw = new Mat();
            using var rotated = new Mat();
            using var mirrored = new Mat();
            while (!token.IsCancellationRequested)
            {
                // A failed or empty read ends the loop through the catch below, setting Error.
                if (!capture.Read(raw) || raw.Empty())
                    throw new IOException("A câmera foi desconectada. Reconecte e selecione-a novamente.");
                RotateFlags? rotation = Rotation switch
                {
                    90 => RotateFlags.Rotate90Clockwise,
                    180 => RotateFlags.Rotate180,
                    270 => RotateFlags.Rotate90Counterclockwise,
                    _ => null
                };
                if (rotation is { } flags) Cv2.Rotate(raw, rotated, flags);
                var source = rotation.HasValue ? rotated : raw;
                // full is built from the unmirrored image, so snapshots keep their true
                // orientation and only the preview is mirrored.
                var full = ToBitmap(source);
                Bitmap view;
                try
                {
                    if (Mirror)
                    {
                        Cv2.Flip(source, mirrored, FlipMode.Y);
                        view = ToBitmap(mirrored);
                    }
                    else
                        view = ToBitmap(source);
                }
                catch
                {
                    // Frees full if building the preview fails, since full isn't stored anywhere
                    // yet.
                    full.Dispose();
                    throw;
                }
                lock (gate)
                {
                    frame?.Dispose();
                    frame = full;
                    preview?.Dispose();
                    preview = view;
                    lastFrame = DateTime.UtcNow;
                }
            }
        }
        catch (Exception error)
        {
            // A missing native library gets its own message; any other exception's text becomes
            // Error, which Snapshot then reports.
            Error = error is DllNotFoundException
                ? "Instale o Microsoft Visual C++ Redistributable x64 e abra o aplicativo novamente."
                : error.Message;
        }
    }

    private static Bitmap ToBitmap(Mat mat)
    {
        // Mats that aren't 8-bit with 3 channels are converted: 4 channels from BGRA, anything
        // else as grayscale. BGR byte order matches the 24-bit bitmap layout, so rows copy
        // unchanged.
        using var converted = mat.Type() == MatType.CV_8UC3 ? null : new Mat();
        if (converted != null)
            Cv2.CvtColor(mat, converted, mat.Channels() == 4 ? ColorConversionCodes.BGRA2BGR : ColorConversionCodes.GRAY2BGR);
        var source = converted ?? mat;
        return Rows(source.Data, source.Step(), source.Width, source.Height);
    }

    private static Bitmap Copy(Bitmap input)
    {
        // Reads the source through LockBits and copies its rows into a new bitmap the caller owns.
        var data = input.LockBits(new Rectangle(0, 0, input.Width, input.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            return Rows(data.Scan0, data.Stride, input.Width, input.Height);
        }
        finally
        {
            input.UnlockBits(data);
        }
    }

    private static unsafe Bitmap Rows(nint source, long stride, int width, int height)
    {
        var image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Copies width × 3 bytes per row because either stride may include padding. Example:
            // width 1918 gives 5754 bytes, while the bitmap stride rounds up to 5756.
            var rowBytes = width * 3L;
            for (var row = 0; row < height; row++)
                Buffer.MemoryCopy((void*)(source + (nint)(row * stride)), (void*)(data.Scan0 + (nint)((long)row * data.Stride)), data.Stride, rowBytes);
        }
        catch
        {
            image.UnlockBits(data);
            image.Dispose();
            throw;
        }
        image.UnlockBits(data);
        return image;
    }
}
