/*
 * Bridges a set of simulator L: variables to a JSON file that other programs can read, polling
 * once per second for as long as the process runs. Main owns the loop: it connects a
 * GsxDirectReader, calls Poll so queued SimConnect messages are dispatched to the reader's
 * handlers, then serializes the reader's latest GsxSnapshot over the output file. The reader
 * registers a data definition and a change-only subscription, and rebuilds its snapshot from each
 * data message. On any failure Main disposes the reader and reconnects from scratch, so the file
 * keeps showing an unavailable snapshot until data flows again.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.FlightSimulator.SimConnect;
using System.Runtime.InteropServices;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorbeLor");
        Directory.CreateDirectory(baseDir);

        var outputPath = Path.Combine(baseDir, "gsx_state.json");
        var logPath = Path.Combine(baseDir, "gsx_bridge.log");

        // Never means every property is written, even when it holds 0 or false, so readers always
        // find the same keys.
        var jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        var initialSnapshot = new GsxSnapshot
        {
            IsAvailable = false,
            CouatlStarted = 0,
            BoardingState = 0,
            DepartureState = 0,
            DeboardingState = 0,
            RefuelingState = 0,
            RefuelingTotal = 0,
            CateringState = 0,
            PushbackStatus = 0,
            BypassPin = 0,
            PaxBoardingTotal = 0,
            PaxDeBoardingTotal = 0,
            CargoBoardingPercent = 0,
            MaxPassengers = 0
        };

        // An unavailable snapshot is written before any connection attempt, so the file exists
        // with IsAvailable false while the simulator is still absent.
        File.WriteAllText(outputPath, JsonSerializer.Serialize(initialSnapshot, jsonOptions));

        Log("lorbeLor.GsxBridge started.");
        Log("Writing to: " + outputPath);

        GsxDirectReader? reader = null;
        bool connected = false;

        while (true)
        {
            try
            {
                // A failed connect logs, waits 2 seconds and uses continue, which skips the
                // 1-second delay at the bottom, so retries come every 2 seconds.
                if (!connected)
                {
                    try
                    {
                        // Any leftover reader is disposed before a new one is built, so one
                        // SimConnect handle is open at a time.
                        reader?.Dispose();
                        reader = new GsxDirectReader();
                        reader.Connect();
                        connected = true;
                        Log($"{DateTime.Now:HH:mm:ss} | Connected to SimConnect");
                    }
                    catch (Exception ex)
                    {
                        Log($"{DateTime.Now:HH:mm:ss} | Waiting for simulator... ({ex.Message})");
                        await Task.Delay(2000);
                        continue;
                    }
                }

                // Poll dispatches SimConnect messages, so the handlers that replace the snapshot
                // run here on this thread, before GetSnapshot is read.
                reader!.Poll();

                var snapshot = reader.GetSnapshot();
                var json = JsonSerializer.Serialize(snapshot, jsonOptions);
                // The whole file is overwritten each cycle rather than appended to.
                File.WriteAllText(outputPath, json);

                Console.WriteLine(
                    $"{DateTime.Now:HH:mm:ss} | " +
                    $"Avail={snapshot.IsAvailable} | " +
                    $"Couatl={snapshot.CouatlStarted:0} | " +
                    $"Boarding={snapshot.BoardingState:0} | " +
                    $"Departure={snapshot.DepartureState:0} | " +
                    $"Deboarding={snapshot.DeboardingState:0} | " +
                    $"Refuel={snapshot.RefuelingState:0} | " +
                    $"Catering={snapshot.CateringState:0} | " +
                    $"PushStatus={snapshot.PushbackStatus:0} | " +
                    $"PaxBoarded={snapshot.PaxBoardingTotal:0} | " +
                    $"PaxDeBoarded={snapshot.PaxDeBoardingTotal:0} | " +
                    $"CargoBoard={snapshot.CargoBoardingPercent:0} | " +
                    $"MaxPax={snapshot.MaxPassengers:0}");

                Log(
                    $"Avail={snapshot.IsAvailable} | " +
                    $"Couatl={snapshot.CouatlStarted:0} | " +
                    $"Boarding={snapshot.BoardingState:0} | " +
                    $"Departure={snapshot.DepartureState:0}");
            }
            catch (Exception ex)
            {
                Log($"{DateTime.Now:HH:mm:ss} | Connection lost: {ex.Message}");
                connected = false;
                reader?.Dispose();
                reader = null;
                await Task.Delay(2000);
            }

            await Task.Delay(1000);
        }

        // Each entry gets its own full date and time prefix; messages that already carry HH:mm:ss
        // therefore show the time twice.
        void Log(string message)
        {
            File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
    }
}

/// <summary>
/// Data shape written to the JSON file; property names are serialized exactly as declared here.
/// </summary>
public sealed class GsxSnapshot
{
    public bool IsAvailable { get; set; }
    public double CouatlStarted { get; set; }
    public double BoardingState { get; set; }
    public double DepartureState { get; set; }
    public double DeboardingState { get; set; }
    public double RefuelingState { get; set; }
    public double RefuelingTotal { get; set; }
    public double CateringState { get; set; }
    public double PushbackStatus { get; set; }
    public double BypassPin { get; set; }
    public double PaxBoardingTotal { get; set; }
    public double PaxDeBoardingTotal { get; set; }
    public double CargoBoardingPercent { get; set; }
    public double MaxPassengers { get; set; }
}

/// <summary>
/// Holds one SimConnect connection and the most recent snapshot. The flags record whether the data
/// definition has been registered and whether a request is active, and the timestamp drives the
/// staleness check in Poll.
/// </summary>
public sealed class GsxDirectReader : IDisposable
{
    private SimConnect? _simConnect;
    private GsxSnapshot _snapshot = new() { IsAvailable = false };
    private bool _subscriptionStarted;
    private bool _definitionRegistered;
    private DateTime _lastDataReceivedUtc = DateTime.MinValue;

    public void Connect()
    {
        // With a zero window handle and no event handle, messages are only processed when Poll
        // calls ReceiveMessage.
        _simConnect = new SimConnect("lorbeLor.GsxBridge", IntPtr.Zero, 0, null, 0);

        _simConnect.OnRecvOpen += (_, _) =>
        {
            Console.WriteLine("SimConnect connected.");

            // The enum values double as event IDs, which OnRecvEvent matches against uEventID.
            _simConnect.SubscribeToSystemEvent(SystemEvents.SimStart, "SimStart");
            _simConnect.SubscribeToSystemEvent(SystemEvents.FlightLoaded, "FlightLoaded");

            RefreshSubscription("OnRecvOpen");
        };

        _simConnect.OnRecvQuit += (_, _) =>
        {
            Console.WriteLine("Sim closed connection.");
            // After a quit, the state is cleared so the snapshot reports unavailable and a later
            // open registers the definition again.
            _snapshot = new GsxSnapshot { IsAvailable = false };
            _lastDataReceivedUtc = DateTime.MinValue;
            _subscriptionStarted = false;
            _definitionRegistered = false;
        };

        _simConnect.OnRecvException += (_, ex) =>
        {
            Console.WriteLine($"SimConnect exception: {ex.dwException}");
        };

        _simConnect.OnRecvEvent += OnRecvEvent;
        _simConnect.OnRecvSimobjectData += OnRecvSimobjectData;
    }

    private void OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
    {
        switch (data.uEventID)
        {
            case (uint)SystemEvents.SimStart:
                Console.WriteLine("System event: SimStart");
                RefreshSubscription("SimStart");
                break;

            case (uint)SystemEvents.FlightLoaded:
                Console.WriteLine("System event: FlightLoaded");
                RefreshSubscription("FlightLoaded");
                break;
        }
    }

    /// <summary>
    /// Runs on open, SimStart and FlightLoaded; the definition is registered at most once, but a
    /// fresh data request is issued each time.
    /// </summary>
    private void RefreshSubscription(string reason)
    {
        if (_simConnect == null)
            return;

        Console.WriteLine($"Refreshing GSX subscription ({reason})");

        // The snapshot drops to unavailable until the new request delivers data.
        _snapshot = new GsxSnapshot { IsAvailable = false };
        _lastDataReceivedUtc = DateTime.MinValue;
        _subscriptionStarted = false;

        RegisterDataDefinition();
        StartSubscription();
    }

    /// <summary>
    /// The order and count of these twelve FLOAT64 entries must match the fields of GsxDirectData
    /// exactly, since the received block is read into that struct field by field. The flag stops a
    /// second pass from adding duplicate entries to the same definition ID.
    /// </summary>
    private void RegisterDataDefinition()
    {
        if (_simConnect == null || _definitionRegistered)
            return;

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_COUATL_STARTED",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_BOARDING_STATE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_DEPARTURE_STATE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_DEBOARDING_STATE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_REFUELING_STATE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_CATERING_STATE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_PUSHBACK_STATUS",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_BYPASS_PIN",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_NUMPASSENGERS_BOARDING_TOTAL",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_NUMPASSENGERS_DEBOARDING_TOTAL",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_BOARDING_CARGO_PERCENT",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);

        _simConnect.AddToDataDefinition(
            Definitions.GsxDirect,
            "L:FSDT_GSX_NUMPASSENGERS",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0f,
            SimConnect.SIMCONNECT_UNUSED);


        // Lets the wrapper turn each received block into a GsxDirectData instance, which
        // OnRecvSimobjectData reads from dwData[0].
        _simConnect.RegisterDataDefineStruct<GsxDirectData>(Definitions.GsxDirect);

        _definitionRegistered = true;
    }

    private void StartSubscription()
    {
        if (_simConnect == null)
            return;

        // With VISUAL_FRAME plus CHANGED, data is checked every frame but sent only when a value
        // differs, so steady values produce no messages.
        _simConnect.RequestDataOnSimObject(
           Requests.GsxDirect,
           Definitions.GsxDirect,
           SimConnect.SIMCONNECT_OBJECT_ID_USER,
           SIMCONNECT_PERIOD.VISUAL_FRAME,
           SIMCONNECT_DATA_REQUEST_FLAG.CHANGED,
            0,
            0,
            0);

        _subscriptionStarted = true;
    }

    /// <summary>
    /// Also renews the request when no data has arrived yet or the last data is stale. Example:
    /// data last arrived at 10:00:00 UTC and Poll runs at 10:00:06; the 6-second gap exceeds 5, so
    /// StartSubscription runs again. Until the first data arrives, the request is reissued on every
    /// Poll.
    /// </summary>
    public void Poll()
    {
        if (_simConnect == null)
            return;

        _simConnect.ReceiveMessage();

        if (!_subscriptionStarted || _lastDataReceivedUtc == DateTime.MinValue || DateTime.UtcNow - _lastDataReceivedUtc > TimeSpan.FromSeconds(5))
            StartSubscription();
    }

    private void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        // Data messages are filtered by request ID, so only this reader's subscription updates the
        // snapshot.
        if (data.dwRequestID != (uint)Requests.GsxDirect)
            return;

        var result = (GsxDirectData)data.dwData[0];

        // The timestamp is taken on every data message; the 5-second check in Poll compares
        // against it.
        _lastDataReceivedUtc = DateTime.UtcNow;

        // A new object is built each time rather than changing the old one, so a snapshot already
        // returned by GetSnapshot is not altered afterwards. RefuelingTotal is not set here, so it
        // keeps its default of 0.
        _snapshot = new GsxSnapshot
        {
            IsAvailable = true,
            CouatlStarted = result.CouatlStarted,
            BoardingState = result.BoardingState,
            DepartureState = result.DepartureState,
            DeboardingState = result.DeboardingState,
            RefuelingState = result.RefuelingState,
            CateringState = result.CateringState,
            PushbackStatus = result.PushbackStatus,
            BypassPin = result.BypassPin,
            PaxBoardingTotal = result.PaxBoardingTotal,
            PaxDeBoardingTotal = result.PaxDeBoardingTotal,
            CargoBoardingPercent = result.CargoBoardingPercent,
            MaxPassengers = result.MaxPassengers
        };
    }

    /// <summary>
    /// Returns the current reference, which stays unavailable until the first data message after a
    /// connect or refresh.
    /// </summary>
    public GsxSnapshot GetSnapshot() => _snapshot;

    public void Dispose()
    {
        // After disposal the field is null, so Poll and RefreshSubscription return without acting.
        _simConnect?.Dispose();
        _simConnect = null;
    }

    /// <summary>
    /// Definitions and Requests use separate ID spaces in SimConnect, so sharing one value does not
    /// clash.
    /// </summary>
    private enum Definitions
    {
        GsxDirect = 0x4A110001
    }

    private enum Requests
    {
        GsxDirect = 0x4A110001
    }

    private enum SystemEvents
    {
        SimStart,
        FlightLoaded
    }
}

/// <summary>
/// Sequential layout with Pack 1 puts the twelve doubles back to back in 96 bytes, in the same
/// order as the AddToDataDefinition calls.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GsxDirectData
{
    public double CouatlStarted;
    public double BoardingState;
    public double DepartureState;
    public double DeboardingState;
    public double RefuelingState;
    public double CateringState;
    public double PushbackStatus;
    public double BypassPin;
    public double PaxBoardingTotal;
    public double PaxDeBoardingTotal;
    public double CargoBoardingPercent;
    public double MaxPassengers;
}
