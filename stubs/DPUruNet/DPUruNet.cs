// Stand-in for the DPUruNet assembly of the fingerprint SDK and for its reader, a device that can't be
// had here. It holds only the members that src/ calls. The environment variable DPURUNET_FINGER plays
// the reader and the finger on it: unset or empty, no reader is connected; set, one reader is, and
// each capture reads the PNG or BMP image it names. A missing image means no finger on the reader.
// DPURUNET_NEEDS_CALIBRATION set makes the reader report that it needs calibration until Calibrate.
// Templates are the mean grey of each cell of a fixed grid laid over the image.
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;

namespace DPUruNet;

public static class Constants
{
    public enum ResultCode { DP_SUCCESS, DP_INVALID_PARAMETER, DP_INVALID_FID }

    public static class Formats
    {
        public enum Fmd { ANSI }

        public enum Fid { ANSI }
    }

    public enum CaptureProcessing { DP_IMG_PROC_DEFAULT }

    public enum CapturePriority { DP_PRIORITY_COOPERATIVE }

    public enum CaptureQuality { DP_QUALITY_GOOD, DP_QUALITY_TIMED_OUT }

    public enum ReaderStatuses { DP_STATUS_READY, DP_STATUS_BUSY, DP_STATUS_NEED_CALIBRATION }
}

public sealed class ReaderCollection : IDisposable
{
    private readonly List<Reader> _readers = new();

    public static ReaderCollection GetReaders()
    {
        var collection = new ReaderCollection();
        var finger = Environment.GetEnvironmentVariable("DPURUNET_FINGER");
        if (!string.IsNullOrEmpty(finger))
        {
            collection._readers.Add(new Reader(finger));
        }
        return collection;
    }

    public int Count => _readers.Count;

    public Reader this[int index] => _readers[index];

    public void Dispose()
    {
        foreach (var reader in _readers)
        {
            reader.Dispose();
        }
    }
}

public sealed class ReaderId
{
    public string VendorName { get; } = "Stand-in";
    public string ProductName { get; } = "Finger image reader";
}

public sealed class ReaderDescription
{
    public string Name { get; } = "DPUruNet stand-in";
    public string SerialNumber { get; } = "0";
    public ReaderId Id { get; } = new();
}

public sealed class ReaderCapabilities
{
    public int[] Resolutions { get; } = { 500 };
}

public sealed class ReaderStatus
{
    public Constants.ReaderStatuses Status { get; internal set; } = Constants.ReaderStatuses.DP_STATUS_READY;
}

public sealed class CaptureResult
{
    public Constants.ResultCode ResultCode { get; internal set; }
    public Constants.CaptureQuality Quality { get; internal set; }
    public Fid? Data { get; internal set; }
}

public sealed class Reader : IDisposable
{
    private readonly string _fingerFile;
    private int _captureGeneration;
    private bool _needsCalibration = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DPURUNET_NEEDS_CALIBRATION"));

    internal Reader(string fingerFile)
    {
        _fingerFile = fingerFile;
    }

    public delegate void CaptureCallback(CaptureResult result);

    public event CaptureCallback? On_Captured;

    public ReaderDescription Description { get; } = new();
    public ReaderCapabilities Capabilities { get; } = new();
    public ReaderStatus Status { get; } = new();

    public Constants.ResultCode Open(Constants.CapturePriority priority) => Constants.ResultCode.DP_SUCCESS;

    /// <summary>Refreshes Status.</summary>
    public Constants.ResultCode GetStatus()
    {
        Status.Status = _needsCalibration ? Constants.ReaderStatuses.DP_STATUS_NEED_CALIBRATION : Constants.ReaderStatuses.DP_STATUS_READY;
        return Constants.ResultCode.DP_SUCCESS;
    }

    public Constants.ResultCode Calibrate()
    {
        _needsCalibration = false;
        return Constants.ResultCode.DP_SUCCESS;
    }

    /// <summary>Waits the whole timeout when no finger is on the reader.</summary>
    public CaptureResult Capture(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int timeout, int resolution)
    {
        if (Array.IndexOf(Capabilities.Resolutions, resolution) < 0)
        {
            return new CaptureResult { ResultCode = Constants.ResultCode.DP_INVALID_PARAMETER };
        }
        if (!File.Exists(_fingerFile))
        {
            Thread.Sleep(Math.Max(timeout, 0));
            return new CaptureResult { Quality = Constants.CaptureQuality.DP_QUALITY_TIMED_OUT };
        }
        return new CaptureResult { Data = Fid.FromImage(_fingerFile) };
    }

    /// <summary>Returns at once; the result comes through On_Captured from another thread, and never while no
    /// finger is on the reader or once CancelCapture was called.</summary>
    public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution)
    {
        if (Array.IndexOf(Capabilities.Resolutions, resolution) < 0)
        {
            return Constants.ResultCode.DP_INVALID_PARAMETER;
        }
        var generation = _captureGeneration;
        if (File.Exists(_fingerFile))
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = Capture(format, processing, 0, resolution);
                if (generation == _captureGeneration)
                {
                    On_Captured?.Invoke(result);
                }
            });
        }
        return Constants.ResultCode.DP_SUCCESS;
    }

    public void CancelCapture() => Interlocked.Increment(ref _captureGeneration);

    public void Dispose() => CancelCapture();
}

public sealed class Fid
{
    public sealed class View
    {
        public byte[] RawImage { get; internal set; } = Array.Empty<byte>();
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }

    public List<View> Views { get; } = new();

    /// <summary>One view, one grey byte per pixel, the mean of the pixel's three channels.</summary>
    internal static Fid FromImage(string file)
    {
        using var bitmap = new Bitmap(file);
        var view = new View { Width = bitmap.Width, Height = bitmap.Height, RawImage = new byte[bitmap.Width * bitmap.Height] };
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                view.RawImage[y * bitmap.Width + x] = (byte)((pixel.R + pixel.G + pixel.B) / 3);
            }
        }
        var fid = new Fid();
        fid.Views.Add(view);
        return fid;
    }
}

public sealed class Fmd
{
    internal Fmd(double[] cells)
    {
        Cells = cells;
    }

    internal double[] Cells { get; }

    public static string SerializeXml(Fmd fmd) =>
        new XElement("Fmd", string.Join(" ", fmd.Cells.Select(cell => cell.ToString("R", CultureInfo.InvariantCulture)))).ToString();

    /// <summary>Throws on malformed XML or cell values.</summary>
    public static Fmd DeserializeXml(string xml) =>
        new(XElement.Parse(xml).Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(cell => double.Parse(cell, CultureInfo.InvariantCulture)).ToArray());
}

public sealed class DataResult<T>
{
    public Constants.ResultCode ResultCode { get; internal set; }
    public T Data { get; internal set; } = default!;
}

public sealed class CompareResult
{
    public Constants.ResultCode ResultCode { get; internal set; }
    public int Score { get; internal set; }
}

public static class FeatureExtraction
{
    internal const int GridSize = 8;

    /// <summary>The mean grey of each cell of a GridSize by GridSize grid over the first view; a view with
    /// every pixel equal holds no features.</summary>
    public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
    {
        var view = fid.Views[0];
        if (view.RawImage.Length == 0 || view.RawImage.All(pixel => pixel == view.RawImage[0]))
        {
            return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_INVALID_FID };
        }

        var sums = new double[GridSize * GridSize];
        var counts = new int[GridSize * GridSize];
        for (var y = 0; y < view.Height; y++)
        {
            for (var x = 0; x < view.Width; x++)
            {
                var cell = y * GridSize / view.Height * GridSize + x * GridSize / view.Width;
                sums[cell] += view.RawImage[y * view.Width + x];
                counts[cell]++;
            }
        }
        return new DataResult<Fmd> { Data = new Fmd(sums.Select((sum, cell) => sum / Math.Max(counts[cell], 1)).ToArray()) };
    }
}

public static class Enrollment
{
    /// <summary>The cell-wise mean of at least two FMDs.</summary>
    public static DataResult<Fmd> CreateEnrollmentFmd(Constants.Formats.Fmd format, IEnumerable<Fmd> fmds)
    {
        var list = fmds.ToList();
        if (list.Count < 2)
        {
            return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_INVALID_PARAMETER };
        }
        var cells = Enumerable.Range(0, list[0].Cells.Length).Select(cell => list.Average(fmd => fmd.Cells[cell])).ToArray();
        return new DataResult<Fmd> { Data = new Fmd(cells) };
    }
}

public static class Comparison
{
    /// <summary>Score is a dissimilarity: 0 for equal features, growing with their mean absolute difference
    /// in grey towards int.MaxValue at the full 255.</summary>
    public static CompareResult Compare(Fmd probe, int probeView, Fmd candidate, int candidateView)
    {
        if (probe.Cells.Length != candidate.Cells.Length)
        {
            return new CompareResult { ResultCode = Constants.ResultCode.DP_INVALID_PARAMETER };
        }
        var meanDifference = probe.Cells.Zip(candidate.Cells, (a, b) => Math.Abs(a - b)).Average();
        return new CompareResult { Score = (int)(meanDifference / 255 * int.MaxValue) };
    }
}
