/*
 * Command-line tool that drives a fingerprint reader through the DPUruNet SDK and reports results
 * as one JSON document, either on stdout or in the file named by --output. The first argument
 * picks the command, and the remaining arguments are parsed into case-insensitive --name value
 * options. Live captures go through CaptureOnStaThread, which opens the first reader on an STA
 * thread. There, CaptureFingerprint retries CaptureWithPreview until a feature set is extracted or
 * its deadline passes. Templates travel as base64 of the SDK's XML serialization, which is the
 * same encoding ReadTemplateFmds decodes for enroll-from-file and verify. Success exits with 0 and
 * a {success, payload} body; errors exit with 1 or 2 and a {success:false, error} body.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using DPUruNet;
using WinFormsApp = System.Windows.Forms.Application;

// Declared outside the try so the catch block can still send the error to the --output file; a
// failure before that option is read goes to stdout.
var outputFile = string.Empty;
try
{
    // With no arguments the command defaults to health, which behaves exactly like list; matching
    // ignores case and surrounding spaces, so " Verify " runs verify.
    var command = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "health";
    var options = ParseOptions(args.Skip(1).ToArray());
    outputFile = options.TryGetValue("output", out var output) ? output.Trim() : string.Empty;
    switch (command)
    {
        case "health":
        case "list":
            WriteOutput(ListReaders(), outputFile);
            return 0;
        case "enroll":
            // --captures is clamped to 2..8 with a default of 4, and --timeout is in milliseconds
            // for each single capture, with a default of 15000.
            WriteOutput(Enroll(ReadCaptureCount(options, "captures", 4), ReadInt(options, "timeout", 15000)), outputFile);
            return 0;
        case "capture":
            WriteOutput(CaptureOne(ReadInt(options, "timeout", 15000)), outputFile);
            return 0;
        case "capture-probe":
            WriteOutput(CaptureProbe(ReadInt(options, "timeout", 15000)), outputFile);
            return 0;
        case "enroll-from-file":
            WriteOutput(EnrollFromFile(RequireOption(options, "templates-file")), outputFile);
            return 0;
        case "verify":
            WriteOutput(Verify(
                RequireOption(options, "templates-file"),
                ReadInt(options, "timeout", 10000),
                ReadInt(options, "threshold", 21474)), outputFile);
            return 0;
        default:
            WriteError("Comando invalido. Use health, enroll ou verify.", "invalid_command", outputFile);
            // Exit code 2 separates an unknown command from failures while running a known one,
            // which exit with 1.
            return 2;
    }
}
catch (Exception ex)
{
    // The exception's type name becomes the error code, for example TimeoutException when no
    // fingerprint was read in time.
    WriteError(ex.Message, ex.GetType().Name, outputFile);
    return 1;
}

// Lists attached readers with their position in the collection, where OpenReader always takes
// position 0. Missing descriptive strings become empty, so every field serializes as a string. The
// collection is disposed on return, so only plain values leave this method.
static IReadOnlyList<object> ListReaders()
{
    using var collection = ReaderCollection.GetReaders();
    var readers = new List<object>();
    for (var index = 0; index < collection.Count; index++)
    {
        var reader = collection[index];
        readers.Add(new
        {
            index,
            name = reader.Description.Name ?? string.Empty,
            serialNumber = reader.Description.SerialNumber ?? string.Empty,
            vendorName = reader.Description.Id.VendorName ?? string.Empty,
            productName = reader.Description.Id.ProductName ?? string.Empty
        });
    }
    return readers;
}

// Captures captureCount fingerprints, each on its own STA thread with a freshly opened reader, and
// merges them into one ANSI enrollment template. Counts below 2 are replaced by 4, although from
// the command line the count is already clamped to 2..8. Any single failed capture aborts the
// whole enrollment by exception.
static object Enroll(int captureCount, int timeoutMs)
{
    if (captureCount < 2)
    {
        captureCount = 4;
    }

    var captures = new List<Fmd>();
    for (var index = 0; index < captureCount; index++)
    {
        captures.Add(CaptureOnStaThread(timeoutMs).Fmd);
    }

    // A non-success code is turned into an exception, so the top-level handler reports it as an
    // error with exit code 1.
    var result = Enrollment.CreateEnrollmentFmd(Constants.Formats.Fmd.ANSI, captures);
    if (result.ResultCode != Constants.ResultCode.DP_SUCCESS)
    {
        throw new InvalidOperationException($"Cadastro biometrico invalido: {result.ResultCode}");
    }

    var xml = Fmd.SerializeXml(result.Data);
    // The XML is UTF-8 encoded and then base64 encoded so it fits in a JSON string;
    // ReadTemplateFmds reverses exactly these two steps.
    var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
    return new
    {
        template = new
        {
            format = "dp_ansi_fmd_xml",
            data = base64,
            captureCount
        }
    };
}

// Captures a single, unmerged feature set and returns it with a PNG preview, in the same encoding
// enroll-from-file accepts, so several such captures can later be merged there.
static object CaptureOne(int timeoutMs)
{
    var capture = CaptureOnStaThread(timeoutMs);
    var xml = Fmd.SerializeXml(capture.Fmd);
    var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
    return new
    {
        template = new
        {
            format = "dp_ansi_fmd_xml",
            data = base64,
            preview = capture.PreviewPngBase64
        }
    };
}

// Diagnostic command that runs two blocking Capture calls on one open reader, passing the timeout
// and resolution in each of the two argument orders, and reports how each attempt behaved instead
// of failing. Unlike the other capture paths, it runs on the calling thread, shows no window and
// does not retry.
static object CaptureProbe(int timeoutMs)
{
    using var lease = OpenReader();
    var reader = lease.Reader;
    EnsureReaderReady(reader);
    // Uses the first reported resolution, or 500 when the reader lists none; the value is echoed
    // back as resolutionUsed.
    var resolution = reader.Capabilities.Resolutions.Length > 0 ? reader.Capabilities.Resolutions[0] : 500;
    var attempts = new List<object>();

    attempts.Add(ProbeCapture("sync_timeout_resolution", () => reader.Capture(
        Constants.Formats.Fid.ANSI,
        Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
        timeoutMs,
        resolution)));

    attempts.Add(ProbeCapture("sync_resolution_timeout", () => reader.Capture(
        Constants.Formats.Fid.ANSI,
        Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
        resolution,
        timeoutMs)));

    return new
    {
        resolutionUsed = resolution,
        attempts
    };
}

// Runs one capture attempt and turns its outcome into a summary instead of letting an exception
// escape. On success it reports the result code, quality, whether an image came back, the view
// count and the extraction outcome; on exception it reports the type and message. elapsedMs is
// measured from UtcNow in both cases.
static object ProbeCapture(string name, Func<CaptureResult> capture)
{
    var startedAt = DateTime.UtcNow;
    try
    {
        var result = capture();
        // Extraction is attempted only when image data came back, so fmdResultCode is null in the
        // JSON when there was none.
        var fmdResult = result.Data == null
            ? null
            : FeatureExtraction.CreateFmdFromFid(result.Data, Constants.Formats.Fmd.ANSI);

        return new
        {
            name,
            elapsedMs = (int)(DateTime.UtcNow - startedAt).TotalMilliseconds,
            resultCode = result.ResultCode.ToString(),
            quality = result.Quality.ToString(),
            hasFid = result.Data != null,
            viewCount = result.Data?.Views.Count ?? 0,
            fmdResultCode = fmdResult?.ResultCode.ToString()
        };
    }
    catch (Exception ex)
    {
        return new
        {
            name,
            elapsedMs = (int)(DateTime.UtcNow - startedAt).TotalMilliseconds,
            error = ex.GetType().Name,
            message = ex.Message
        };
    }
}

// Builds an enrollment template from captures stored in a JSON file instead of from the live
// reader. Blank entries are skipped while reading, so the two-capture minimum counts only decoded
// templates. The output has the same shape as the enroll output.
static object EnrollFromFile(string templatesFile)
{
    var captures = ReadTemplateFmds(templatesFile);
    if (captures.Count < 2)
    {
        throw new InvalidOperationException("Capture pelo menos 2 leituras para cadastrar a biometria.");
    }

    var result = Enrollment.CreateEnrollmentFmd(Constants.Formats.Fmd.ANSI, captures);
    if (result.ResultCode != Constants.ResultCode.DP_SUCCESS)
    {
        throw new InvalidOperationException($"Cadastro biometrico invalido: {result.ResultCode}");
    }

    var xml = Fmd.SerializeXml(result.Data);
    var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
    return new
    {
        template = new
        {
            format = "dp_ansi_fmd_xml",
            data = base64,
            captureCount = captures.Count
        }
    };
}

// Captures one live fingerprint, compares it with each stored template and keeps the lowest
// successful score, since the code treats lower scores as closer. Example: scores of 900, a failed
// comparison, then 120 give templateIndex 2 and score 120, which matches if 120 < threshold. If
// every comparison fails, score is null, templateIndex is -1 and matched is false, because
// int.MaxValue is never below an int threshold.
static object Verify(string templatesFile, int timeoutMs, int threshold)
{
    var templates = ReadTemplateFmds(templatesFile);
    if (templates.Count == 0)
    {
        throw new InvalidOperationException("Nenhum template biometrico informado.");
    }

    var probe = CaptureOnStaThread(timeoutMs).Fmd;
    var bestScore = int.MaxValue;
    var bestIndex = -1;

    for (var index = 0; index < templates.Count; index++)
    {
        var compare = Comparison.Compare(probe, 0, templates[index], 0);
        // Ties keep the earlier template, because only a strictly smaller score replaces the
        // current best.
        if (compare.ResultCode != Constants.ResultCode.DP_SUCCESS || compare.Score >= bestScore)
        {
            continue;
        }

        bestScore = compare.Score;
        bestIndex = index;
    }

    var matched = bestScore < threshold;
    return new
    {
        matched,
        templateIndex = bestIndex,
        score = bestScore == int.MaxValue ? (int?)null : bestScore,
        threshold
    };
}

// Opens the first reader in the collection with cooperative priority. On either failure, the
// collection is disposed before throwing. On success, ownership of both the reader and the
// collection passes to the returned lease, which the caller must dispose.
static ReaderLease OpenReader()
{
    var readers = ReaderCollection.GetReaders();
    if (readers.Count == 0)
    {
        readers.Dispose();
        throw new InvalidOperationException("Leitor DigitalPersona nao encontrado.");
    }

    var reader = readers[0];
    var result = reader.Open(Constants.CapturePriority.DP_PRIORITY_COOPERATIVE);
    if (result != Constants.ResultCode.DP_SUCCESS)
    {
        readers.Dispose();
        throw new InvalidOperationException($"Nao foi possivel abrir o leitor: {result}");
    }

    return new ReaderLease(reader, readers);
}

// Runs the whole open-capture-close cycle on a new STA thread, because CaptureWithPreview shows a
// Windows Forms window and runs its message loop there. The result or exception is handed back
// through captured locals after Join. The wait is the capture deadline (at least 5000 ms) plus
// 5000 ms of slack: a timeout of 15000 gives 20000, and 2000 gives 10000.
static BiometricCapture CaptureOnStaThread(int timeoutMs)
{
    BiometricCapture? capture = null;
    Exception? error = null;

    var thread = new Thread(() =>
    {
        try
        {
            using var lease = OpenReader();
            capture = CaptureFingerprint(lease.Reader, timeoutMs);
        }
        catch (Exception ex)
        {
            error = ex;
        }
    });
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();

    if (!thread.Join(Math.Max(timeoutMs, 5000) + 5000))
    {
        throw new TimeoutException();
    }

    if (error != null)
    {
        throw error;
    }

    return capture ?? throw new TimeoutException();
}

// Retries until a capture yields a usable feature set or the deadline passes; the deadline is
// always at least 5000 ms away. Each pass re-checks the reader and captures with a visible prompt.
// A bad result code, a timed-out or empty image, or a failed extraction records the reason and
// pauses briefly before the next try. The last reason is appended to the final error message.
static BiometricCapture CaptureFingerprint(Reader reader, int timeoutMs)
{
    var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(timeoutMs, 5000));
    var lastRejectReason = string.Empty;

    while (DateTime.UtcNow < deadline)
    {
        EnsureReaderReady(reader);

        var captureResolution = reader.Capabilities.Resolutions.Length > 0
            ? reader.Capabilities.Resolutions[0]
            : 500;

        // Each attempt gets the time left, clamped to between 1200 and 5000 ms: with 12000 ms left
        // it waits 5000, and with 300 ms left it still waits 1200, so the final attempt can run
        // past the deadline.
        var remaining = (int)Math.Max(1200, (deadline - DateTime.UtcNow).TotalMilliseconds);
        var captureTimeoutMs = Math.Min(remaining, 5000);
        var captureResult = CaptureWithPreview(reader, captureResolution, captureTimeoutMs);
        if (captureResult.ResultCode != Constants.ResultCode.DP_SUCCESS)
        {
            lastRejectReason = captureResult.ResultCode.ToString();
            Thread.Sleep(250);
            continue;
        }
        if (captureResult.Quality == Constants.CaptureQuality.DP_QUALITY_TIMED_OUT ||
            captureResult.Data == null ||
            captureResult.Data.Views.Count == 0)
        {
            lastRejectReason = $"Qualidade: {captureResult.Quality}";
            Thread.Sleep(250);
            continue;
        }

        var fmdResult = FeatureExtraction.CreateFmdFromFid(captureResult.Data, Constants.Formats.Fmd.ANSI);
        if (fmdResult.ResultCode == Constants.ResultCode.DP_SUCCESS)
        {
            // The preview is built only after extraction succeeds, so rejected images never reach
            // the output.
            var preview = BuildPreviewPngBase64(captureResult.Data);
            return new BiometricCapture(fmdResult.Data, preview);
        }

        lastRejectReason = fmdResult.ResultCode.ToString();
        Thread.Sleep(300);
    }

    throw new InvalidOperationException(
        "Nao foi possivel ler uma digital valida. Posicione o dedo inteiro no centro do leitor, aguarde a luz estabilizar e tente novamente." +
        (string.IsNullOrWhiteSpace(lastRejectReason) ? string.Empty : " Detalhe tecnico: " + lastRejectReason));
}

// Turns the first view's 8-bit grayscale pixels into a 24-bit bitmap and returns it as base64 PNG,
// or returns an empty string when there is no view or no image data. The copy reads Width*3 bytes
// per row from the expanded buffer, so the raw image is expected to hold Width*Height bytes in row
// order.
static string BuildPreviewPngBase64(Fid fid)
{
    if (fid.Views.Count == 0)
    {
        return string.Empty;
    }

    var view = fid.Views[0];
    if (view == null || view.RawImage == null || view.RawImage.Length == 0)
    {
        return string.Empty;
    }

    // Each gray byte is written three times, as blue, green and red, so a pixel value of 128
    // becomes 128,128,128.
    var bgr = new byte[view.RawImage.Length * 3];
    for (var i = 0; i < view.RawImage.Length; i++)
    {
        bgr[i * 3] = view.RawImage[i];
        bgr[i * 3 + 1] = view.RawImage[i];
        bgr[i * 3 + 2] = view.RawImage[i];
    }

    using var bitmap = new Bitmap(view.Width, view.Height, PixelFormat.Format24bppRgb);
    var bitsData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
    try
    {
        // Rows are copied one at a time because Stride is padded to a multiple of 4 bytes: a
        // 357-pixel row holds 1071 bytes of data but its stride is 1072.
        for (var y = 0; y < bitmap.Height; y++)
        {
            var row = IntPtr.Add(bitsData.Scan0, bitsData.Stride * y);
            Marshal.Copy(bgr, y * bitmap.Width * 3, row, bitmap.Width * 3);
        }
    }
    finally
    {
        bitmap.UnlockBits(bitsData);
    }

    using var stream = new MemoryStream();
    bitmap.Save(stream, ImageFormat.Png);
    return Convert.ToBase64String(stream.ToArray());
}

// Shows a small topmost prompt window and runs a message loop on the calling thread until one
// asynchronous capture finishes, fails to start or times out. The capture starts from the Shown
// handler, so the window handle already exists and CloseForm can post the close through
// BeginInvoke from the capture event or the timer callback. After the loop ends, a stored error
// takes precedence over a result, and having neither is reported as a timeout.
static CaptureResult CaptureWithPreview(Reader reader, int resolution, int timeoutMs)
{
    // Short timeouts are raised to 1200 ms, the same floor CaptureFingerprint applies.
    var waitMs = Math.Max(timeoutMs, 1200);
    CaptureResult? captured = null;
    Exception? error = null;

    using var form = new Form
    {
        Text = "Leitura biometrica",
        ShowInTaskbar = false,
        StartPosition = FormStartPosition.CenterScreen,
        Size = new Size(320, 120),
        TopMost = true,
        FormBorderStyle = FormBorderStyle.FixedToolWindow
    };
    form.Controls.Add(new Label
    {
        Text = "Coloque o dedo no leitor.",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Tahoma", 11F)
    });

    // Created disarmed; StartCapture arms it once the form is shown, and on firing it cancels the
    // capture and records a timeout unless a result or another error was already set.
    using var timer = new System.Threading.Timer(_ =>
    {
        try
        {
            reader.CancelCapture();
        }
        catch
        {
        }

        if (captured == null)
        {
            error ??= new TimeoutException();
        }
        CloseForm(form);
    }, null, Timeout.Infinite, Timeout.Infinite);

    void OnCaptured(CaptureResult result)
    {
        captured = result;
        CloseForm(form);
    }

    reader.On_Captured += OnCaptured;

    void StartCapture()
    {
        timer.Change(waitMs, Timeout.Infinite);
        var result = reader.CaptureAsync(
            Constants.Formats.Fid.ANSI,
            Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
            resolution);

        if (result != Constants.ResultCode.DP_SUCCESS)
        {
            // A start failure closes the window right away instead of waiting for the timer.
            error = new InvalidOperationException(result.ToString());
            CloseForm(form);
        }
    }

    try
    {
        form.Shown += (_, _) => StartCapture();
        WinFormsApp.Run(form);
    }
    finally
    {
        // Cancelling again here stops a capture that is still pending when the window closed for
        // another reason; any error from the call is ignored.
        try { reader.CancelCapture(); } catch { }
        // The handler must be removed because CaptureFingerprint reuses the same reader across
        // retries, and a leftover handler would keep firing for later attempts.
        reader.On_Captured -= OnCaptured;
    }

    if (error != null)
    {
        throw error;
    }

    return captured ?? throw new TimeoutException();
}

// Closes the form from any thread. Once the handle exists, the close is posted to the form's own
// thread with BeginInvoke; before that, the form is closed directly. Any exception is ignored.
static void CloseForm(Form form)
{
    try
    {
        if (form.IsHandleCreated)
        {
            form.BeginInvoke(new Action(() => form.Close()));
        }
        else
        {
            form.Close();
        }
    }
    catch
    {
    }
}

// Refreshes the reader status and throws unless it ends up ready or busy. A reader that needs
// calibration is calibrated and its status refreshed. A busy reader gets a 100 ms pause, after
// which busy is still accepted and capture proceeds.
static void EnsureReaderReady(Reader reader)
{
    var statusResult = reader.GetStatus();
    if (statusResult != Constants.ResultCode.DP_SUCCESS)
    {
        throw new InvalidOperationException($"Nao foi possivel obter status do leitor: {statusResult}");
    }
    if (reader.Status.Status == Constants.ReaderStatuses.DP_STATUS_NEED_CALIBRATION)
    {
        var calibrateResult = reader.Calibrate();
        if (calibrateResult != Constants.ResultCode.DP_SUCCESS)
        {
            throw new InvalidOperationException($"Nao foi possivel calibrar o leitor: {calibrateResult}");
        }

        reader.GetStatus();
    }

    if (reader.Status.Status == Constants.ReaderStatuses.DP_STATUS_BUSY)
    {
        Thread.Sleep(100);
    }

    if (reader.Status.Status is not Constants.ReaderStatuses.DP_STATUS_READY and not Constants.ReaderStatuses.DP_STATUS_BUSY)
    {
        throw new InvalidOperationException($"Leitor indisponivel: {reader.Status.Status}");
    }
}

// Loads templates from a JSON file whose root is either an array or an object with a templates
// array. Each entry may be the base64 string itself or an object with a data string, and blank or
// missing data is skipped, so {"templates":[{"data":"…"},""]} yields one template. Any other root
// shape yields an empty list, while a number or nested array entry makes TryGetProperty throw.
static List<Fmd> ReadTemplateFmds(string file)
{
    if (!File.Exists(file))
    {
        throw new FileNotFoundException("Arquivo de templates biometricos nao encontrado.", file);
    }

    using var document = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
    var elements = new List<JsonElement>();
    if (document.RootElement.ValueKind == JsonValueKind.Array)
    {
        elements.AddRange(document.RootElement.EnumerateArray());
    }
    else if (
        document.RootElement.TryGetProperty("templates", out var list)
        && list.ValueKind == JsonValueKind.Array)
    {
        elements.AddRange(list.EnumerateArray());
    }

    var result = new List<Fmd>();
    foreach (var element in elements)
    {
        string? data = null;
        if (element.ValueKind == JsonValueKind.String)
        {
            data = element.GetString();
        }
        else if (element.TryGetProperty("data", out var dataElement))
        {
            data = dataElement.GetString();
        }

        if (string.IsNullOrWhiteSpace(data))
        {
            continue;
        }

        // Reverses the encoding written by Enroll, CaptureOne and EnrollFromFile, going from
        // base64 to UTF-8 XML to Fmd; malformed base64 throws FormatException, which ends the
        // command with exit code 1.
        var xml = Encoding.UTF8.GetString(Convert.FromBase64String(data));
        result.Add(Fmd.DeserializeXml(xml));
    }

    return result;
}

// Collects --name value pairs with case-insensitive names. Tokens not starting with -- are
// skipped, a flag followed by another flag or by nothing gets the value "1", and a repeated name
// keeps its last value. Example: --timeout 8000 --Output r.json --x gives timeout=8000,
// output=r.json and x=1.
static Dictionary<string, string> ParseOptions(string[] args)
{
    var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (var index = 0; index < args.Length; index++)
    {
        var key = args[index];
        if (!key.StartsWith("--", StringComparison.Ordinal))
        {
            continue;
        }

        var name = key[2..];
        var value = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[++index]
            : "1";
        options[name] = value;
    }
    return options;
}

// A missing, empty or whitespace value throws ArgumentException, whose type name becomes the error
// code.
static string RequireOption(Dictionary<string, string> options, string key)
{
    if (!options.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
    {
        throw new ArgumentException($"Parametro obrigatorio ausente: --{key}");
    }
    return value;
}

// Missing or non-integer values fall back to the default, so --timeout abc behaves like having no
// --timeout at all.
static int ReadInt(Dictionary<string, string> options, string key, int defaultValue)
{
    return options.TryGetValue(key, out var value) && int.TryParse(value, out var parsed) ? parsed : defaultValue;
}

static int ReadCaptureCount(Dictionary<string, string> options, string key, int defaultValue)
{
    // Clamping happens after parsing, so --captures 1 becomes 2 and --captures 12 becomes 8.
    return Math.Clamp(ReadInt(options, key, defaultValue), 2, 8);
}

static void WriteOutput(object payload, string outputFile)
{
    WriteJson(new { success = true, payload }, outputFile);
}

static void WriteError(string message, string code, string outputFile)
{
    WriteJson(new { success = false, error = new { code, message } }, outputFile);
}

// Writes to the --output file when one is given, replacing its contents; otherwise it prints one
// line to stdout. Setting the console encoding to UTF-8 is best effort, and a failure there is
// ignored while the JSON is still printed.
static void WriteJson(object value, string outputFile)
{
    var json = JsonSerializer.Serialize(value);
    if (!string.IsNullOrWhiteSpace(outputFile))
    {
        File.WriteAllText(outputFile, json, Encoding.UTF8);
        return;
    }
    try
    {
        Console.OutputEncoding = Encoding.UTF8;
    }
    catch
    {
    }
    Console.WriteLine(json);
}
