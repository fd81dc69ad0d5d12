/*
 * Each test plays the simulator through a sim file in a fresh temporary folder and checks what the
 * bridge writes. Most tests launch the bridge as a separate dotnet process, point it at that
 * folder and file through environment variables, then poll its log and JSON state file until the
 * expected text appears or 20 seconds pass. One test drives GsxDirectReader in-process instead,
 * calling Poll itself. Dispose kills the bridge and deletes the folder.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

// The stand-in under stubs/SimConnect plays the simulator from the sim file each test writes.
public sealed class BridgeTests : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("gsx-bridge-").FullName;
    private Process? _bridge;

    private string SimFile => Path.Combine(_dataHome, "sim.txt");
    private string StatePath => Path.Combine(_dataHome, "lorbeLor", "gsx_state.json");
    private string LogText() => File.ReadAllText(Path.Combine(_dataHome, "lorbeLor", "gsx_bridge.log"));
    /// <summary>
    /// Round-trips the file through GsxSnapshot so a comparison with a serialized snapshot does not
    /// depend on how the bridge formats its JSON. A half-written file throws JsonException, which
    /// WaitFor retries.
    /// </summary>
    private string StateJson() => JsonSerializer.Serialize(JsonSerializer.Deserialize<GsxSnapshot>(File.ReadAllText(StatePath)));

    [Fact]
    public void Start_WritesTheInitialSnapshotAndLogsWhereItWrites()
    {
        StartBridge();

        WaitFor(() => LogText().Contains("lorbeLor.GsxBridge started.") && LogText().Contains("Writing to: " + StatePath));
        Assert.Equal(JsonSerializer.Serialize(new GsxSnapshot()), StateJson());
    }

    [Fact]
    public void WithoutSimulator_WaitsAndTriesAgain()
    {
        StartBridge();

        // Splitting gives more than two parts only when the message appears at least twice, which
        // proves a second attempt after the first failed.
        WaitFor(() => LogText().Split("Waiting for simulator...").Length > 2);
    }

    [Fact]
    public void Connected_BridgesEachGsxVariableToItsOwnField()
    {
        // Each variable gets a distinct value, so a field read from the wrong variable shows up as
        // a mismatch.
        WriteSim("""
            L:FSDT_GSX_COUATL_STARTED=1
            L:FSDT_GSX_BOARDING_STATE=2
            L:FSDT_GSX_DEPARTURE_STATE=3
            L:FSDT_GSX_DEBOARDING_STATE=4
            L:FSDT_GSX_REFUELING_STATE=5
            L:FSDT_GSX_CATERING_STATE=6
            L:FSDT_GSX_PUSHBACK_STATUS=7
            L:FSDT_GSX_BYPASS_PIN=8
            L:FSDT_GSX_NUMPASSENGERS_BOARDING_TOTAL=9
            L:FSDT_GSX_NUMPASSENGERS_DEBOARDING_TOTAL=10
            L:FSDT_GSX_BOARDING_CARGO_PERCENT=11
            L:FSDT_GSX_NUMPASSENGERS=12
            """);
        StartBridge();

        var expected = JsonSerializer.Serialize(new GsxSnapshot
        {
            IsAvailable = true,
            CouatlStarted = 1,
            BoardingState = 2,
            DepartureState = 3,
            DeboardingState = 4,
            RefuelingState = 5,
            CateringState = 6,
            PushbackStatus = 7,
            BypassPin = 8,
            PaxBoardingTotal = 9,
            PaxDeBoardingTotal = 10,
            CargoBoardingPercent = 11,
            MaxPassengers = 12
        });
        WaitFor(() => StateJson() == expected);
    }

    [Fact]
    public void SystemEvents_RenewTheSubscriptionWhenNoValueChanged()
    {
        WriteSim("L:FSDT_GSX_BOARDING_STATE=5");
        Environment.SetEnvironmentVariable("SIMCONNECT_SIM_FILE", SimFile);
        using var reader = new GsxDirectReader();
        reader.Connect();
        reader.Poll();

        foreach (var systemEvent in new[] { "FlightLoaded", "SimStart" })
        {
            var before = reader.GetSnapshot();
            WriteSim("L:FSDT_GSX_BOARDING_STATE=5\n" + systemEvent);
            reader.Poll();

            // The values are unchanged, so only a renewed request brings a new snapshot.
            var after = reader.GetSnapshot();
            // A reference check: an equal but new snapshot passes, an unchanged one fails.
            Assert.NotSame(before, after);
            Assert.True(after.IsAvailable);
            Assert.Equal(5, after.BoardingState);
        }
    }

    [Fact]
    public void SimulatorCloses_SnapshotUnavailableAndWaitsAgain()
    {
        WriteSim("L:FSDT_GSX_BOARDING_STATE=5");
        StartBridge();
        WaitFor(() => StateJson().Contains("\"IsAvailable\":true"));

        File.Delete(SimFile);

        WaitFor(() => StateJson() == JsonSerializer.Serialize(new GsxSnapshot()));
        WaitFor(() =>
        {
            var log = LogText();
            var lost = log.IndexOf("Connection lost");
            // The search starts at "Connection lost", so only a wait logged after the loss counts.
            return lost >= 0 && log.IndexOf("Waiting for simulator...", lost) > lost;
        });
    }

    private void StartBridge()
    {
        // Standard output is redirected and read asynchronously so it is drained and the bridge
        // cannot block on a full pipe.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "lorbeLor.GsxBridge.dll"));
        // The tests expect the bridge's log and state under this folder, as the first test checks
        // through its "Writing to" line.
        start.Environment["XDG_DATA_HOME"] = _dataHome;
        start.Environment["SIMCONNECT_SIM_FILE"] = SimFile;
        _bridge = Process.Start(start)!;
        _bridge.BeginOutputReadLine();
    }

    private void WriteSim(string content)
    {
        File.WriteAllText(SimFile + ".new", content);
        File.Move(SimFile + ".new", SimFile, true);
    }

    // The bridge writes its files while the test reads them: a failed read is tried again, within bounds.
    private static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                if (condition())
                    return;
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            // Fails the test once 20 seconds have passed without the condition holding.
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the bridge.");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes. Waiting for exit lets the bridge release its files
        // before the folder is deleted.
        _bridge?.Kill(true);
        _bridge?.WaitForExit();
        Directory.Delete(_dataHome, true);
    }
}
