/*
 * Runs the built helper under mono once per call and checks its exit code and JSON reply. Start
 * launches the process with DPURUNET_FINGER set to a data image, or removed when no finger is
 * given, and returns the exit code and stdout. Run parses that stdout with Parse, and Error checks
 * that `success` is false before returning the `error` object. Templates returned by one run's
 * `capture` or `enroll` are written to temp files and passed to later runs through
 * `--templates-file`.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Xunit;

// Starts the built helper under mono as a user does, with DPURUNET_FINGER pointing the DPUruNet
// stand-in at an image in data/; capture, enroll and verify need a display (xvfb-run).
public class HelperTests
{
    /// <summary>
    /// Metadata uses Single, so a missing or duplicated key fails the type initializer and every
    /// test in the class.
    /// </summary>
    private static readonly string DataDirectory = Metadata("DataDirectory");
    private static readonly string Ridges = Path.Combine(DataDirectory, "ridges.png");
    private static readonly string Whorl = Path.Combine(DataDirectory, "whorl.png");

    [Fact]
    public void Health_lists_the_reader_only_while_a_finger_is_set()
    {
        // Run gets no command here, and the test expects the helper's health report. With a finger
        // set, the stub's GetReaders makes exactly one reader, so the payload must hold a single
        // entry with index 0.
        var (code, json) = Run(Ridges);
        Assert.Equal(0, code);
        Assert.Equal(0, Assert.Single(json.GetProperty("payload").EnumerateArray()).GetProperty("index").GetInt32());

        (code, json) = Run(null, "list");
        Assert.Equal(0, code);
        Assert.Empty(json.GetProperty("payload").EnumerateArray());
    }

    [Fact]
    public void Enroll_clamps_the_capture_count_and_makes_one_template()
    {
        // The stub's CreateEnrollmentFmd rejects fewer than two FMDs, so the test expects the
        // count of 1 to be raised to 2.
        var (code, json) = Run(Ridges, "enroll", "--captures", "1");
        Assert.Equal(0, code);
        var template = json.GetProperty("payload").GetProperty("template");
        Assert.Equal("dp_ansi_fmd_xml", template.GetProperty("format").GetString());
        Assert.Equal(2, template.GetProperty("captureCount").GetInt32());
        Assert.NotEmpty(template.GetProperty("data").GetString()!);
    }

    [Fact]
    public void Capture_returns_a_template_and_a_png_preview()
    {
        var (code, json) = Run(Ridges, "capture");
        Assert.Equal(0, code);
        var template = json.GetProperty("payload").GetProperty("template");
        Assert.NotEmpty(template.GetProperty("data").GetString()!);
        var preview = Convert.FromBase64String(template.GetProperty("preview").GetString()!);
        // A PNG file starts with byte 0x89 and then the ASCII letters "PNG", so bytes 1 to 3 are
        // checked.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(preview, 1, 3));

        // The tests of this class run one at a time, so the started helper alone sees the variable.
        Environment.SetEnvironmentVariable("DPURUNET_NEEDS_CALIBRATION", "1");
        try
        {
            (code, _) = Run(Ridges, "capture");
            Assert.Equal(0, code);
        }
        finally
        {
            // The variable is cleared in `finally` so that helpers started by later tests don't
            // inherit it.
            Environment.SetEnvironmentVariable("DPURUNET_NEEDS_CALIBRATION", null);
        }
    }

    [Fact]
    public void CaptureProbe_reports_both_argument_orders()
    {
        var (code, json) = Run(Ridges, "capture-probe");
        Assert.Equal(0, code);
        var attempts = json.GetProperty("payload").GetProperty("attempts").EnumerateArray().ToList();
        Assert.Equal("sync_timeout_resolution", attempts[0].GetProperty("name").GetString());
        Assert.True(attempts[0].GetProperty("hasFid").GetBoolean());
        Assert.Equal("DP_SUCCESS", attempts[0].GetProperty("fmdResultCode").GetString());
        Assert.Equal("sync_resolution_timeout", attempts[1].GetProperty("name").GetString());
        // The stub rejects any resolution other than 500 with DP_INVALID_PARAMETER, so the second
        // attempt, whose name gives the other argument order, is expected not to succeed.
        Assert.NotEqual("DP_SUCCESS", attempts[1].GetProperty("resultCode").GetString());
    }

    [Fact]
    public void EnrollFromFile_combines_capture_templates()
    {
        // The file mixes an object with `data`, a bare string and an empty string, and a
        // captureCount of 2 means the empty entry must not be counted.
        var file = TemplatesFile($"{{\"templates\":[{{\"data\":\"{Capture(Ridges)}\"}},\"{Capture(Whorl)}\",\"\"]}}");
        var (code, json) = Run(null, "enroll-from-file", "--templates-file", file);
        Assert.Equal(0, code);
        Assert.Equal(2, json.GetProperty("payload").GetProperty("template").GetProperty("captureCount").GetInt32());
    }

    [Fact]
    public void Verify_matches_the_same_finger_and_rejects_another()
    {
        var (_, enrolled) = Run(Ridges, "enroll", "--captures", "2");
        // The non-matching whorl comes first, so a match must be found at index 1.
        var file = TemplatesFile($"[\"{Capture(Whorl)}\",\"{enrolled.GetProperty("payload").GetProperty("template").GetProperty("data").GetString()}\"]");

        var (code, json) = Run(Ridges, "verify", "--templates-file", file);
        Assert.Equal(0, code);
        var payload = json.GetProperty("payload");
        Assert.True(payload.GetProperty("matched").GetBoolean());
        Assert.Equal(1, payload.GetProperty("templateIndex").GetInt32());
        // The enrolled template averages two captures of the same image, which have equal cells,
        // so Compare gives a mean difference of 0 and a score of 0.
        Assert.Equal(0, payload.GetProperty("score").GetInt32());

        (code, json) = Run(Ridges, "verify", "--templates-file", file, "--threshold", "0");
        Assert.Equal(0, code);
        // A score of 0 against a threshold of 0 must not match, which means a match needs a score
        // strictly below the threshold.
        Assert.False(json.GetProperty("payload").GetProperty("matched").GetBoolean());

        File.WriteAllText(file, $"[\"{Capture(Whorl)}\"]");
        (code, json) = Run(Ridges, "verify", "--templates-file", file);
        Assert.Equal(0, code);
        payload = json.GetProperty("payload");
        Assert.False(payload.GetProperty("matched").GetBoolean());
        // Score is meanDifference / 255 * int.MaxValue, so 21474 corresponds to a mean cell
        // difference of only about 0.0026 grey levels, and the two images must differ by more than
        // that.
        Assert.True(payload.GetProperty("score").GetInt32() > 21474);
    }

    [Fact]
    public void Capture_fails_without_a_reader_and_on_a_blank_finger()
    {
        var (code, json) = Run(null, "capture");
        Assert.Equal(1, code);
        Assert.Equal("InvalidOperationException", Error(json).GetProperty("code").GetString());
        Assert.Contains("nao encontrado", Error(json).GetProperty("message").GetString());

        (code, json) = Run(Path.Combine(DataDirectory, "blank.png"), "capture", "--timeout", "0");
        Assert.Equal(1, code);
        Assert.StartsWith("Nao foi possivel ler uma digital valida.", Error(json).GetProperty("message").GetString());
    }

    [Fact]
    public void Unknown_command_exits_2()
    {
        var (code, json) = Run(null, "delete");
        Assert.Equal(2, code);
        Assert.Equal("invalid_command", Error(json).GetProperty("code").GetString());
    }

    [Fact]
    public void Templates_file_must_be_named_exist_and_hold_two_captures()
    {
        var (code, json) = Run(null, "enroll-from-file");
        Assert.Equal(1, code);
        Assert.Equal("ArgumentException", Error(json).GetProperty("code").GetString());

        (code, json) = Run(null, "verify", "--templates-file", Path.Combine(DataDirectory, "missing.json"));
        Assert.Equal(1, code);
        Assert.Equal("FileNotFoundException", Error(json).GetProperty("code").GetString());

        (code, json) = Run(null, "enroll-from-file", "--templates-file", TemplatesFile($"[\"{Capture(Ridges)}\"]"));
        Assert.Equal(1, code);
        Assert.Contains("pelo menos 2", Error(json).GetProperty("message").GetString());
    }

    [Fact]
    public void Output_option_writes_results_and_errors_to_the_file()
    {
        var file = Path.GetTempFileName();
        // Start is used instead of Run because stdout must stay empty when `--output` is given.
        // The Trim removes the byte-order mark and newlines.
        var (code, stdout) = Start(Ridges, "health", "--output", file);
        Assert.Equal(0, code);
        Assert.Equal("", stdout.Trim('\uFEFF', '\r', '\n'));
        Assert.True(Parse(File.ReadAllText(file)).GetProperty("success").GetBoolean());

        (code, _) = Start(null, "capture", "--output", file);
        Assert.Equal(1, code);
        Assert.Equal("InvalidOperationException", Error(Parse(File.ReadAllText(file))).GetProperty("code").GetString());
    }

    /// <summary>
    /// Each call starts a separate helper process to get a real template string for building a
    /// templates file.
    /// </summary>
    private static string Capture(string finger) =>
        Run(finger, "capture").Json.GetProperty("payload").GetProperty("template").GetProperty("data").GetString()!;

    private static JsonElement Error(JsonElement json)
    {
        Assert.False(json.GetProperty("success").GetBoolean());
        return json.GetProperty("error");
    }

    private static string TemplatesFile(string json)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, json);
        return file;
    }

    private static (int Code, JsonElement Json) Run(string? finger, params string[] args)
    {
        var (code, stdout) = Start(finger, args);
        return (code, Parse(stdout));
    }

    // Mono writes a UTF-8 byte-order mark before the JSON.
    private static JsonElement Parse(string text) => JsonDocument.Parse(text.TrimStart('\uFEFF')).RootElement;

    private static (int Code, string Stdout) Start(string? finger, params string[] args)
    {
        // Only stdout is redirected, so the helper's stderr goes to the test output.
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Metadata("HelperExe"));
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        // ProcessStartInfo.Environment starts as a copy of the test process's environment, so an
        // inherited DPURUNET_FINGER is removed first. Without it, a null finger would not mean "no
        // reader".
        info.Environment.Remove("DPURUNET_FINGER");
        if (finger != null)
        {
            info.Environment["DPURUNET_FINGER"] = finger;
        }
        using var process = Process.Start(info)!;
        // stdout is read to the end before WaitForExit, so a full pipe buffer can't block the
        // helper. The wait then allows up to 60000 ms.
        var stdout = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000), "the helper did not exit");
        return (process.ExitCode, stdout);
    }

    private static string Metadata(string key) =>
        typeof(HelperTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == key).Value!;
}
