/*
 * Wraps the native EDSDK camera library behind ICameraProvider. Instance operations run their SDK
 * calls on one dedicated STA thread with its own Dispatcher, and the caller blocks up to a timeout
 * for the result. Connect opens a session, sends captures to the host and live view to the PC, and
 * registers an object-event callback. That callback downloads each transferred photo into the
 * capture folder and raises PhotoCaptured. StartLiveView starts a timer on the same thread that
 * polls one frame per tick and raises LiveViewFrameReady. Failures are reported through
 * CameraError rather than thrown to callers, and Dispose stops polling, closes the session and
 * shuts the thread down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PhotoBoothClient.Models;

namespace PhotoBoothClient.Services
{
    /// <summary>
    /// The camera reference, live-view timer and stall-tracking fields are only changed inside
    /// delegates run on _sdkDispatcher, so they are not locked. The exceptions are _pollInFlight
    /// and _pollStartedUtc, which caller threads read for timeout diagnostics.
    /// </summary>
    public class CameraService : ICameraProvider, IDisposable
    {
        /// <summary>
        /// Every DllImport below binds to this native library, which is loaded on the first
        /// P/Invoke call.
        /// </summary>
        private const string DllName = "EDSDK.dll";
        /// <summary>
        /// Property IDs, property values and command codes are passed straight to EDSDK calls as
        /// raw integers, so each value must match the native definition.
        /// </summary>
        private const uint kEdsPropID_Evf_OutputDevice = 0x00000500;
        private const uint kEdsEvfOutputDevice_PC = 2;
        private const uint kEdsPropID_SaveTo = 0x0000000B;
        private const uint kEdsSaveTo_Camera = 1;
        private const uint kEdsSaveTo_Host = 2;
        private const uint kEdsSaveTo_Both = 3;
        /// <summary>
        /// TakePicture and ShutterButton_OFF share the value 0 without conflict: one is a command
        /// ID, the other a parameter to PressShutterButton. ExtendShutdownTimer and Halfway
        /// likewise both equal 1.
        /// </summary>
        private const uint kEdsCameraCommand_TakePicture = 0x00000000;
        private const uint kEdsCameraCommand_PressShutterButton = 0x00000004;
        private const uint kEdsCameraCommand_ShutterButton_OFF = 0x00000000;
        private const uint kEdsCameraCommand_ShutterButton_Halfway = 0x00000001;
        private const uint kEdsCameraCommand_ShutterButton_Completely_NonAF = 0x00010003;
        private const uint kEdsCameraStatusCommand_UIUnLock = 0x00000002;
        private const uint kEdsCameraCommand_ExtendShutdownTimer = 0x00000001;
        private const uint kEdsObjectEvent_DirItemRequestTransfer = 0x00000208;
        /// <summary>
        /// Every native call returns one of these codes, and only OK means success. The live-view
        /// poll treats DEVICE_BUSY and OBJECT_NOTREADY as a transient stall, not a hard error.
        /// </summary>
        private const int EDS_ERR_OK = 0;
        private const int EDS_ERR_DEVICE_BUSY = 0x00000081;
        private const int EDS_ERR_OBJECT_NOTREADY = 0x0000A102;
        /// <summary>
        /// These are public so callers can pass them to GetProperty, SetProperty and
        /// GetSupportedValues. SetProperty also matches on them to name the property in its error
        /// message.
        /// </summary>
        public const uint kEdsPropID_WhiteBalance = 0x00000106;
        public const uint kEdsPropID_ISOSpeed = 0x00000402;
        public const uint kEdsPropID_Av = 0x00000405;
        public const uint kEdsPropID_Tv = 0x00000406;
        /// <summary>
        /// Maps raw shutter-speed codes, as returned by GetProperty or GetSupportedValues, to
        /// display text. Several codes share one label (20 and 21 both show 20"), so look up by
        /// code, never by text. Codes missing here need a fallback label.
        /// </summary>
        public static readonly IReadOnlyDictionary<uint, string> TvLabels = new Dictionary<uint, string>
        {
            {    4, "Auto" },    {   12, "Bulb" },    {   16, "30\"" },    {   19, "25\"" },
            {   20, "20\"" },    {   21, "20\"" },    {   24, "15\"" },    {   27, "13\"" },
            {   28, "10\"" },    {   29, "10\"" },    {   32, "8\"" },    {   35, "6\"" },
            {   36, "6\""},    {   37, "5\""},    {   40, "4\""},    {   43, "3.2\""},
            {   44, "3\""},    {   45, "2.5\""},    {   48, "2\""},    {   51, "1.6\""},
            {   52, "1.5\""},    {   53, "1.3\""},    {   56, "1\""},    {   59, "0.8\""},
            {   60, "0.7\""},    {   61, "0.6\""},    {   64, "0.5\""},    {   67, "0.4\""},
            {   68, "0.3\""},    {   69, "0.3\""},    {   72, "1/4"},    {   75, "1/5"},
            {   76, "1/6"},    {   77, "1/6"},    {   80, "1/8"},    {   83, "1/10"},
            {   84, "1/10"},    {   85, "1/13"},    {   88, "1/15"},    {   91, "1/20"},
            {   92, "1/20"},    {   93, "1/25"},    {   96, "1/30"},    {   99, "1/40"},
            {  100, "1/45"},    {  101, "1/50"},    {  104, "1/60"},    {  107, "1/80"},
            {  108, "1/90"},    {  109, "1/100"},    {  112, "1/125"},    {  115, "1/160"},
            {  116, "1/180"},    {  117, "1/200"},    {  120, "1/250"},    {  123, "1/320"},
            {  124, "1/350"},    {  125, "1/400"},    {  128, "1/500"},    {  131, "1/640"},
            {  132, "1/750"},    {  133, "1/800"},    {  136, "1/1000"},    {  139, "1/1250"},
            {  140, "1/1500"},    {  141, "1/1600"},    {  144, "1/2000"},    {  147, "1/2500"},
            {  148, "1/3000"},    {  149, "1/3200"},    {  152, "1/4000"},    {  155, "1/5000"},
            {  156, "1/6000"},    {  157, "1/6400"},    {  160, "1/8000"},    {  163, "1/10000"},
            {  165, "1/12800"},    {  168, "1/16000"},    {  171, "1/20000"},    {  173, "1/25600"},
            {  176, "1/32000"}
        };

        /// <summary>
        /// Aperture codes use the same scheme, with 255 listed as Auto. Labels repeat here too: 12
        /// and 13 both read f/1.2.
        /// </summary>
        public static readonly IReadOnlyDictionary<uint, string> AvLabels = new Dictionary<uint, string>
        {
            {  8, "f/1.0"},   { 11, "f/1.1"},   { 12, "f/1.2"},   { 13, "f/1.2"},   { 16, "f/1.4"},
            { 19, "f/1.6"},   { 20, "f/1.8"},   { 21, "f/1.8"},   { 24, "f/2"},     { 27, "f/2.2"},
            { 28, "f/2.5"},   { 29, "f/2.5"},   { 32, "f/2.8"},   { 35, "f/3.2"},   { 36, "f/3.5"},
            { 37, "f/3.5"},   { 40, "f/4"},     { 43, "f/4.5"},   { 44, "f/4.5"},   { 45, "f/5.0"},
            { 48, "f/5.6"},   { 51, "f/6.3"},   { 52, "f/6.7"},   { 53, "f/7.1"},   { 56, "f/8"},
            { 59, "f/9"},     { 60, "f/9.5"},   { 61, "f/10"},    { 64, "f/11"},    { 67, "f/13"},
            { 68, "f/13"},    { 69, "f/14"},    { 72, "f/16"},    { 75, "f/18"},    { 76, "f/19"},
            { 77, "f/20"},    { 80, "f/22"},    { 83, "f/25"},    { 84, "f/27"},    { 85, "f/29"},
            { 88, "f/32"},    { 91, "f/36"},    { 92, "f/38"},    { 93, "f/40"},    { 96, "f/45"},
            { 99, "f/51"},    {100, "f/54"},    {101, "f/57"},    {104, "f/64"},    {107, "f/72"},
            {108, "f/76"},    {109, "f/80"},    {112, "f/91"},    {255, "Auto"}
        };

        /// <summary>
        /// ISO codes, where 0 means Auto; SetProperty's error text warns about exactly that
        /// setting.
        /// </summary>
        public static readonly IReadOnlyDictionary<uint, string> IsoLabels = new Dictionary<uint, string>
        {
            {  0 , "Auto"    },   { 40 , "ISO 6"},    { 48 , "ISO 12"},
            { 56 , "ISO 25"},    { 64 , "ISO 50"},    { 72 , "ISO 100"},
            { 75 , "ISO 125"},   { 77 , "ISO 160"},   { 80 , "ISO 200"},
            { 83 , "ISO 250"},   { 85 , "ISO 320"},   { 88 , "ISO 400"},
            { 91 , "ISO 500"},   { 93 , "ISO 640"},   { 96 , "ISO 800"},
            { 99 , "ISO 1000"},  {101 , "ISO 1250"},  {104 , "ISO 1600"},
            {107 , "ISO 2000"},  {109 , "ISO 2500"},  {112 , "ISO 3200"},
            {115 , "ISO 4000"},  {117 , "ISO 5000"},  {120 , "ISO 6400"},
            {123 , "ISO 8000"},  {125 , "ISO 10000"}, {128 , "ISO 12800"},
            {131 , "ISO 16000"}, {133 , "ISO 20000"}, {136 , "ISO 25600"},
            {139 , "ISO 32000"}, {141 , "ISO 40000"}, {144 , "ISO 51200"},
            {147 , "ISO 64000"}, {149 , "ISO 80000"}, {152 , "ISO 102400"},
            {160 , "ISO 204800"},  {168 , "ISO 409600"},  {176 , "ISO 819200"}
        };

        /// <summary>
        /// These codes are not contiguous: 7 has no entry, so a lookup for it fails and callers
        /// need a fallback.
        /// </summary>
        public static readonly IReadOnlyDictionary<uint, string> WhiteBalanceLabels = new Dictionary<uint, string>
        {
            { 0, "Auto" },
            { 1, "Daylight" },
            { 2, "Cloudy" },
            { 3, "Tungsten" },
            { 4, "Fluorescent" },
            { 5, "Flash" },
            { 6, "Custom" },
            { 8, "Shade" },
            { 9, "Color Temp." },
        };

        /// <summary>
        /// Managed signature the SDK calls back with for object events; nint matches the IntPtr
        /// parameters OnObjectEvent declares.
        /// </summary>
        private delegate int EdsObjectEventHandler(uint inEvent, nint inRef, nint inContext);

        /// <summary>
        /// StartLiveView creates and starts this timer on the SDK thread. While it is non-null,
        /// polling is active, and a second StartLiveView adds no extra timer.
        /// </summary>
        private DispatcherTimer? _liveViewTimer;
        /// <summary>
        /// Holds the callback delegate registered in ConnectCore.
        /// </summary>
        private EdsObjectEventHandler? _objectEventHandler;
        /// <summary>
        /// Downloaded photos are written here. The constructor creates the folder, and its parent
        /// directory also holds the Logs folder.
        /// </summary>
        private readonly string _captureFolder;
        /// <summary>
        /// Dispatcher of the dedicated SDK thread; every SDK-touching instance operation queues its
        /// work here.
        /// </summary>
        private readonly Dispatcher _sdkDispatcher;
        private readonly string _logPath;
        /// <summary>
        /// Serializes appends to the log file, since Log is called from callers, the SDK thread and
        /// the object-event callback.
        /// </summary>
        private readonly object _logLock = new();

        /// <summary>
        /// Longest a caller blocks waiting for queued SDK work. After that the call returns its
        /// fallback, but nothing cancels the queued delegate, so it may still run later.
        /// </summary>
        private static readonly TimeSpan SdkCallTimeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Completed calls that took at least this long are logged as SLOW. The time includes
        /// waiting in the queue behind other work, such as a live-view poll.
        /// </summary>
        private static readonly TimeSpan SlowInvokeThreshold = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// How long live view may keep getting busy or not-ready results before a single
        /// CameraError is raised.
        /// </summary>
        private static readonly TimeSpan LiveViewStallThreshold = TimeSpan.FromSeconds(5);

        /// <summary>
        /// PumpLiveViewFrame sets this on the SDK thread and PollStatusSuffix reads it from caller
        /// threads, hence volatile. _pollStartedUtc only means something while this is true.
        /// </summary>
        private volatile bool _pollInFlight;
        private DateTime _pollStartedUtc;

        /// <summary>
        /// Start of the current run of busy or not-ready live-view results, or null once a poll
        /// succeeds. _liveViewStallReported limits the stall error to one per run.
        /// </summary>
        private DateTime? _liveViewStallStartedUtc;
        private bool _liveViewStallReported;

        /// <summary>
        /// Set only after ConnectCore finishes its setup and cleared by Dispose. The SDK-thread
        /// operations check it and return early or return a fallback when it is false.
        /// </summary>
        public bool IsConnected { get; private set; }
        public event Action<BitmapSource>? LiveViewFrameReady;
        public event Action<string>? PhotoCaptured;
        public event Action<string>? CameraError;

        /// <summary>
        /// Passed to ImageOrientationHelper.ApplyOrientation for every live-view frame. It is read
        /// on the SDK thread each tick, so a change applies from the next frame on.
        /// </summary>
        public int ManualRotationDegrees { get; set; }

        /// <summary>
        /// Capture reads this on the SDK thread to choose between TakePicture and a non-AF full
        /// shutter press.
        /// </summary>
        public bool AutoFocusBeforeCapture { get; set; } = true;

        /// <summary>
        /// Stays zero until ConnectCore gets a camera; Dispose closes and releases the session only
        /// when it is non-zero.
        /// </summary>
        private IntPtr _cameraRef = IntPtr.Zero;

        /// <summary>
        /// Creates the capture folder, then puts the log in a Logs folder beside it. For
        /// Booth\Photos\ the trailing separator is trimmed, the parent Booth is taken, and the log
        /// becomes Booth\Logs\camera.log. The SDK thread starts only after the log path exists, so
        /// its id can be logged.
        /// </summary>
        public CameraService(string captureFolder)
        {
            _captureFolder = captureFolder;
            Directory.CreateDirectory(_captureFolder);
            _logPath = Path.Combine(Path.GetDirectoryName(_captureFolder.TrimEnd(Path.DirectorySeparatorChar))!, "Logs", "camera.log");
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            _sdkDispatcher = StartSdkThread();
            Log($"CameraService constructed, SDK thread id {_sdkDispatcher.Thread.ManagedThreadId}");
        }

        /// <summary>
        /// Appends one timestamped line tagged with the current thread id. Any exception, including
        /// I/O errors, is swallowed, so logging cannot break a camera operation.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                lock (_logLock)
                {
                    File.AppendAllText(_logPath,
                        $"{DateTime.Now:HH:mm:ss.fff} [thread {Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // best-effort logging only
            }
        }

        /// <summary>
        /// Lets other components write into the same camera log, with a prefix that sets their
        /// lines apart from this service's own.
        /// </summary>
        public void LogDiagnostic(string message) => Log("[caller] " + message);

        /// <summary>
        /// Runs action on the SDK thread and blocks the caller until it finishes or SdkCallTimeout
        /// passes. An exception inside the action is logged, reported through CameraError and
        /// replaced by fallback, so callers never see it. A timeout also returns fallback and
        /// raises a generic CameraError.
        /// </summary>
        private T InvokeOnSdkThread<T>(Func<T> action, string opName, T fallback)
        {
            // Because the catch runs inside the queued delegate, CameraError handlers for
            // exceptions are invoked on the SDK thread, not on the caller's thread.
            var wrapped = () =>
            {
                try { return action(); }
                catch (Exception ex)
                {
                    Log($"EXCEPTION in '{opName}' on the SDK thread: {ex}");
                    CameraError?.Invoke($"Camera error during {opName}: {ex.Message}");
                    return fallback;
                }
            };

            // The stopwatch covers time spent queued as well as running, so a long wait behind a
            // live-view poll also counts as SLOW.
            var sw = Stopwatch.StartNew();
            var op = _sdkDispatcher.InvokeAsync(wrapped);
            // Any status other than Completed means the operation is still pending or was aborted;
            // either way op.Result is not read.
            var status = op.Wait(SdkCallTimeout);
            sw.Stop();

            if (status == DispatcherOperationStatus.Completed)
            {
                if (sw.Elapsed >= SlowInvokeThreshold)
                    Log($"SLOW: '{opName}' took {sw.ElapsedMilliseconds}ms to reach/run on the SDK thread (queued behind something, or the call itself was slow).{PollStatusSuffix()}");
                return op.Result;
            }

            // The operation stays queued; if it completes later, its result is discarded.
            Log($"TIMEOUT: '{opName}' didn't complete on the SDK thread within {SdkCallTimeout.TotalSeconds}s - camera session may be wedged.{PollStatusSuffix()}");
            CameraError?.Invoke("The camera stopped responding. Try reconnecting it.");
            return fallback;
        }

        /// <summary>
        /// Same contract as the generic overload for actions without a result. On timeout the
        /// caller simply returns after the error is raised.
        /// </summary>
        private void InvokeOnSdkThread(Action action, string opName)
        {
            var wrapped = () =>
            {
                try { action(); }
                catch (Exception ex)
                {
                    Log($"EXCEPTION in '{opName}' on the SDK thread: {ex}");
                    CameraError?.Invoke($"Camera error during {opName}: {ex.Message}");
                }
            };

            var sw = Stopwatch.StartNew();
            var status = _sdkDispatcher.InvokeAsync(wrapped).Wait(SdkCallTimeout);
            sw.Stop();

            if (status == DispatcherOperationStatus.Completed)
            {
                if (sw.Elapsed >= SlowInvokeThreshold)
                    Log($"SLOW: '{opName}' took {sw.ElapsedMilliseconds}ms to reach/run on the SDK thread (queued behind something, or the call itself was slow).{PollStatusSuffix()}");
                return;
            }

            Log($"TIMEOUT: '{opName}' didn't complete on the SDK thread within {SdkCallTimeout.TotalSeconds}s - camera session may be wedged.{PollStatusSuffix()}");
            CameraError?.Invoke("The camera stopped responding. Try reconnecting it.");
        }

        /// <summary>
        /// Appended to SLOW and TIMEOUT lines to show whether a live-view poll was holding the SDK
        /// thread, for example " A live-view poll has been in-flight for 7.3s."
        /// </summary>
        private string PollStatusSuffix()
        {
            if (!_pollInFlight)
                return " No live-view poll was in-flight.";
            return $" A live-view poll has been in-flight for {(DateTime.UtcNow - _pollStartedUtc).TotalSeconds:F1}s.";
        }

        /// <summary>
        /// Starts a background STA thread that captures its own Dispatcher and then runs its
        /// message loop. The caller waits on the event until the dispatcher is assigned, so the
        /// returned value is never null. As a background thread it does not keep the process alive,
        /// and Dispatcher.Run returns once Dispose shuts the dispatcher down.
        /// </summary>
        private static Dispatcher StartSdkThread()
        {
            Dispatcher? dispatcher = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    ready.Set();
                    Dispatcher.Run();
                })
                {
                    IsBackground = true,
                    Name = "CameraService-EDSDK",
                };
                // The apartment state must be set before Start. All SDK instance calls then run in
                // this one STA thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                ready.Wait();
                return dispatcher!;
            }
        }

        /// <summary>
        /// Enumerates attached cameras on the calling thread, not the SDK thread, inside its own
        /// initialize/terminate bracket. Each Index is the camera's position in the SDK list, and
        /// devices whose info cannot be read are skipped, so indices can have gaps. Check failures
        /// throw InvalidOperationException out of this method, but the finally blocks still release
        /// the references and terminate the SDK.
        /// </summary>
        public static List<CameraInfo> GetAvailableCameras()
        {
            var cameras = new List<CameraInfo>();
            Check(EdsInitializeSDK(), nameof(EdsInitializeSDK));
            try
            {
                Check(EdsGetCameraList(out IntPtr cameraList), nameof(EdsGetCameraList));
                try
                {
                    Check(EdsGetChildCount(cameraList, out int count), nameof(EdsGetChildCount));
                    for (int i = 0; i < count; i++)
                    {
                        Check(EdsGetChildAtIndex(cameraList, i, out IntPtr cam), nameof(EdsGetChildAtIndex));
                        try
                        {
                            if (EdsGetDeviceInfo(cam, out EdsDeviceInfo info) == EDS_ERR_OK)
                            {
                                cameras.Add(new CameraInfo
                                {
                                    Index = i,
                                    PortName = info.szPortName,
                                    Description = info.szDeviceDescription,
                                });
                            }
                        }
                        finally { EdsRelease(cam); }
                    }
                }
                finally { EdsRelease(cameraList); }
            }
            finally { EdsTerminateSDK(); }
            return cameras;
        }

        /// <summary>
        /// Returns false when no camera is found, or when a Check inside ConnectCore throws; that
        /// exception becomes the false fallback plus a CameraError.
        /// </summary>
        public bool Connect(string? preferredPortName = null)
            => InvokeOnSdkThread(() => ConnectCore(preferredPortName), nameof(Connect), false);

        /// <summary>
        /// Picks a camera, opens its session and configures it. If preferredPortName matches no
        /// device, index 0 is used without any message. Only enumeration and session opening go
        /// through Check; the results of SaveTo, capacity, live-view output and handler
        /// registration are just logged, so connecting succeeds even if those fail.
        /// </summary>
        private bool ConnectCore(string? preferredPortName)
        {
            Log("ConnectCore start (preferredPort=" + (preferredPortName ?? "<auto>") + ")");
            Check(EdsInitializeSDK(), nameof(EdsInitializeSDK));

            Check(EdsGetCameraList(out IntPtr cameraList), nameof(EdsGetCameraList));
            Check(EdsGetChildCount(cameraList, out int count), nameof(EdsGetChildCount));
            if (count == 0)
            {
                EdsRelease(cameraList);
                CameraError?.Invoke("No Canon camera found. Check the USB cable and that the camera is powered on.");
                return false;
            }

            int chosenIndex = 0;
            if (!string.IsNullOrEmpty(preferredPortName))
            {
                // Each probed child is released at once; the chosen index is fetched again below
                // into _cameraRef.
                for (int i = 0; i < count; i++)
                {
                    Check(EdsGetChildAtIndex(cameraList, i, out IntPtr candidate), nameof(EdsGetChildAtIndex));
                    bool matches = EdsGetDeviceInfo(candidate, out EdsDeviceInfo info) == EDS_ERR_OK
                                   && info.szPortName == preferredPortName;
                    EdsRelease(candidate);
                    if (matches) { chosenIndex = i; break; }
                }
            }

            // _cameraRef now holds the chosen camera reference, which Dispose releases.
            Check(EdsGetChildAtIndex(cameraList, chosenIndex, out _cameraRef), nameof(EdsGetChildAtIndex));
            EdsRelease(cameraList);

            Check(EdsOpenSession(_cameraRef), nameof(EdsOpenSession));
            Log("EdsOpenSession OK");

            // Sends captures to the host so they arrive through the DirItemRequestTransfer handler
            // registered below. The 4-byte unmanaged buffer holds the value and is freed right
            // after the call.
            IntPtr sendBuf = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(sendBuf, (int)kEdsSaveTo_Host);
            int saveToErr = EdsSetPropertyData(_cameraRef, kEdsPropID_SaveTo, 0, 4, sendBuf);
            Marshal.FreeHGlobal(sendBuf);
            Log($"EdsSetPropertyData(SaveTo=Host) -> 0x{saveToErr:X}");

            if (saveToErr == EDS_ERR_OK)
            {
                // Only attempted when SaveTo succeeded. Reports host capacity as 0x7FFFFFFF free
                // clusters of 0x1000 bytes with reset set to 1.
                var cap = new EdsCapacity { numberOfFreeClusters = 0x7FFFFFFF, bytesPerSector = 0x1000, reset = 1 };
                int capErr = EdsSetCapacity(_cameraRef, cap);
                Log($"EdsSetCapacity -> 0x{capErr:X}");
            }

            // Directs the live-view image to the PC, where the frame polling in
            // PumpLiveViewFrameCore reads it.
            IntPtr sendBuf2 = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(sendBuf2, (int)kEdsEvfOutputDevice_PC);
            int evfErr = EdsSetPropertyData(_cameraRef, kEdsPropID_Evf_OutputDevice, 0, 4, sendBuf2);
            Marshal.FreeHGlobal(sendBuf2);
            Log($"EdsSetPropertyData(Evf_OutputDevice=PC) -> 0x{evfErr:X}");

            // The delegate is stored in a field before registration so it stays reachable, and
            // uncollected, for as long as native code may call it.
            _objectEventHandler = OnObjectEvent;
            int handlerErr = EdsSetObjectEventHandler(_cameraRef, kEdsObjectEvent_DirItemRequestTransfer, _objectEventHandler, IntPtr.Zero);
            Log($"EdsSetObjectEventHandler(DirItemRequestTransfer) -> 0x{handlerErr:X}");

            IsConnected = true;
            Log("ConnectCore succeeded");
            return true;
        }

        /// <summary>
        /// Does nothing when not connected or when a timer already exists. The DispatcherTimer is
        /// created on the SDK thread, so its ticks, each frame poll and each LiveViewFrameReady
        /// call run there. At 66 ms that is about 15 polls a second, and a slow poll delays the
        /// next tick instead of overlapping it.
        /// </summary>
        public void StartLiveView()
        {
            InvokeOnSdkThread(() =>
            {
                if (!IsConnected) return;
                if (_liveViewTimer != null) return;

                // Resets stall tracking so a stall from an earlier run does not count toward the
                // threshold.
                _liveViewStallStartedUtc = null;
                _liveViewStallReported = false;

                // Render priority is below the Normal priority that InvokeAsync uses, so queued
                // caller work runs ahead of a pending tick. It cannot interrupt a poll that is
                // already running.
                _liveViewTimer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(66),
                };
                _liveViewTimer.Tick += (_, _) => PumpLiveViewFrame();
                _liveViewTimer.Start();
            }, nameof(StartLiveView));
        }

        /// <summary>
        /// Stops and drops the timer on the SDK thread. When no timer exists, it only logs.
        /// </summary>
        public void StopLiveView()
        {
            InvokeOnSdkThread(() =>
            {
                Log("StopLiveView() invoked");
                _liveViewTimer?.Stop();
                _liveViewTimer = null;
            }, nameof(StopLiveView));
        }

        /// <summary>
        /// Wraps each poll with the in-flight flag and start time that PollStatusSuffix reports.
        /// The finally clears the flag on every exit, so a later SLOW or TIMEOUT line never reports
        /// a finished poll as still running.
        /// </summary>
        private void PumpLiveViewFrame()
        {
            var sw = Stopwatch.StartNew();
            _pollStartedUtc = DateTime.UtcNow;
            _pollInFlight = true;
            try
            {
                PumpLiveViewFrameCore(sw);
            }
            finally
            {
                _pollInFlight = false;
            }
        }

        /// <summary>
        /// Creates a memory stream with initial size 0 and a live-view image bound to it, downloads
        /// one frame, decodes it and raises LiveViewFrameReady. Busy and not-ready results count as
        /// a stall. Any other error raises CameraError on every tick where it occurs.
        /// </summary>
        private void PumpLiveViewFrameCore(Stopwatch sw)
        {
            int err = EdsCreateMemoryStream(0, out IntPtr stream);
            if (err != EDS_ERR_OK)
            {
                LogIfSlowPoll(sw, "EdsCreateMemoryStream", err);
                return;
            }

            // At this early exit only the stream exists, so only the stream is released.
            err = EdsCreateEvfImageRef(stream, out IntPtr evfImage);
            if (err != EDS_ERR_OK)
            {
                LogIfSlowPoll(sw, "EdsCreateEvfImageRef", err);
                EdsRelease(stream);
                return;
            }

            // Timing is cumulative from the start of the tick, so the logged figure covers stream
            // setup plus the download.
            err = EdsDownloadEvfImage(_cameraRef, evfImage);
            LogIfSlowPoll(sw, "EdsDownloadEvfImage", err);
            if (err == EDS_ERR_OK)
            {
                // The bytes are copied into a managed array because both native references are
                // released at the end of this method.
                EdsGetPointer(stream, out IntPtr ptr);
                EdsGetLength(stream, out long len);
                if (len > 0)
                {
                    var buffer = new byte[len];
                    Marshal.Copy(ptr, buffer, 0, (int)len);
                    // A frame that fails to decode, or a handler that throws, only drops this
                    // frame, so the tick still releases both references below.
                    try
                    {
                        using var ms = new MemoryStream(buffer);
                        // OnLoad decodes the whole image right away, so disposing the MemoryStream
                        // when this block ends leaves the bitmap usable.
                        var image = BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        var correctedImage = ImageOrientationHelper.ApplyOrientation(image, ManualRotationDegrees);
                        LiveViewFrameReady?.Invoke(correctedImage);
                    }
                    catch (Exception ex)
                    {
                        Log($"Live view frame dropped: {ex}");
                    }
                }

                // Any OK download, even one with an empty frame, ends a stall run, so the next
                // busy streak starts a fresh 5-second count.
                _liveViewStallStartedUtc = null;
                _liveViewStallReported = false;
            }
            else if (err == EDS_ERR_DEVICE_BUSY || err == EDS_ERR_OBJECT_NOTREADY)
            {
                // Only the first busy poll records the start. With busy results at 0 s, 0.066 s
                // and so on, the start stays at 0 s, and the first poll at or after 5 s raises one
                // CameraError. Later busy polls stay silent until an OK poll clears both fields.
                if (_liveViewStallStartedUtc == null)
                    _liveViewStallStartedUtc = DateTime.UtcNow;

                var stalledFor = DateTime.UtcNow - _liveViewStallStartedUtc.Value;
                if (stalledFor >= LiveViewStallThreshold && !_liveViewStallReported)
                {
                    _liveViewStallReported = true;
                    Log($"Live view has been stuck on 0x{err:X} for {stalledFor.TotalSeconds:F1}s");
                    CameraError?.Invoke($"Live view isn't updating (camera busy, 0x{err:X}). It may still be writing photos - reconnect the camera if this doesn't clear on its own.");
                }
            }
            else
            {
                CameraError?.Invoke($"Live view error (0x{err:X})");
            }

            // Reached on every path once the live-view image exists, so both references are
            // released once per tick, the image before the stream it was created over.
            EdsRelease(evfImage);
            EdsRelease(stream);
        }

        /// <summary>
        /// Logs a stage only when the poll so far has taken 300 ms or more. If the download returns
        /// after 450 ms, the line reads "EdsDownloadEvfImage took 450ms total".
        /// </summary>
        private void LogIfSlowPoll(Stopwatch sw, string stage, int err)
        {
            if (sw.ElapsedMilliseconds >= 300)
                Log($"SLOW live-view poll: {stage} took {sw.ElapsedMilliseconds}ms total to return (err=0x{err:X}).");
        }

        /// <summary>
        /// Only fires the shutter; the photo is delivered afterwards through OnObjectEvent and
        /// PhotoCaptured. With AutoFocusBeforeCapture the TakePicture command is sent; otherwise
        /// the shutter is pressed fully without AF and then released. Only the press result decides
        /// whether a CameraError is raised, while the release result is just logged.
        /// </summary>
        public void Capture()
        {
            InvokeOnSdkThread(() =>
            {
                Log($"Capture() invoked (AutoFocusBeforeCapture={AutoFocusBeforeCapture})");
                if (!IsConnected) { Log("Capture() aborted - not connected"); return; }

                var sw = Stopwatch.StartNew();
                int err;
                if (AutoFocusBeforeCapture)
                {
                    err = EdsSendCommand(_cameraRef, kEdsCameraCommand_TakePicture, 0);
                    sw.Stop();
                    Log($"EdsSendCommand(TakePicture) -> 0x{err:X}, took {sw.ElapsedMilliseconds}ms");
                }
                else
                {
                    // The release command is sent even if the press failed, so the button state is
                    // always set back to OFF.
                    err = EdsSendCommand(_cameraRef, kEdsCameraCommand_PressShutterButton,
                        (int)kEdsCameraCommand_ShutterButton_Completely_NonAF);
                    int releaseErr = EdsSendCommand(_cameraRef, kEdsCameraCommand_PressShutterButton,
                        (int)kEdsCameraCommand_ShutterButton_OFF);
                    sw.Stop();
                    Log($"EdsSendCommand(PressShutterButton NonAF) -> 0x{err:X}, release -> 0x{releaseErr:X}, took {sw.ElapsedMilliseconds}ms");
                }
                if (err != EDS_ERR_OK)
                    CameraError?.Invoke($"Capture failed (0x{err:X}). Is the camera still connected and in P/Av/Tv/M mode?");
            }, nameof(Capture));
        }

        /// <summary>
        /// Half-presses and then releases the shutter, which focuses without taking a picture.
        /// Unlike Capture, it also reports the not-connected case through CameraError.
        /// </summary>
        public void CalibrateFocus()
        {
            InvokeOnSdkThread(() =>
            {
                Log("CalibrateFocus() invoked");
                if (!IsConnected) { Log("CalibrateFocus() aborted - not connected"); CameraError?.Invoke("Camera isn't connected."); return; }

                var sw = Stopwatch.StartNew();
                int halfErr = EdsSendCommand(_cameraRef, kEdsCameraCommand_PressShutterButton,
                    (int)kEdsCameraCommand_ShutterButton_Halfway);
                int releaseErr = EdsSendCommand(_cameraRef, kEdsCameraCommand_PressShutterButton,
                    (int)kEdsCameraCommand_ShutterButton_OFF);
                sw.Stop();
                Log($"EdsSendCommand(PressShutterButton Halfway) -> 0x{halfErr:X}, release -> 0x{releaseErr:X}, took {sw.ElapsedMilliseconds}ms");

                if (halfErr != EDS_ERR_OK)
                    CameraError?.Invoke($"Focus calibration failed (0x{halfErr:X}). Is the camera still connected and in P/Av/Tv/M mode?");
            }, nameof(CalibrateFocus));
        }

        /// <summary>
        /// Reads a 4-byte property value. Returns null when not connected, when the SDK returns an
        /// error, or when the wrapper catches an exception or times out. The int-to-uint cast is
        /// unchecked and keeps the bit pattern, so codes above int.MaxValue come back unchanged.
        /// </summary>
        public uint? GetProperty(uint propertyId)
            => InvokeOnSdkThread<uint?>(() =>
            {
                if (!IsConnected) return null;
                IntPtr buf = Marshal.AllocHGlobal(4);
                try
                {
                    return EdsGetPropertyData(_cameraRef, propertyId, 0, 4, buf) == EDS_ERR_OK
                        ? (uint?)Marshal.ReadInt32(buf)
                        : null;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }, nameof(GetProperty), null);

        /// <summary>
        /// Writes value as 4 bytes; the int cast keeps the bit pattern. On an SDK error it raises a
        /// CameraError naming the property, using a name for the four public IDs and hex otherwise:
        /// 0x106 gives "White Balance", while 0x500 gives "0x500".
        /// </summary>
        public bool SetProperty(uint propertyId, uint value)
            => InvokeOnSdkThread(() =>
            {
                if (!IsConnected) return false;
                IntPtr buf = Marshal.AllocHGlobal(4);
                try
                {
                    Marshal.WriteInt32(buf, (int)value);
                    int err = EdsSetPropertyData(_cameraRef, propertyId, 0, 4, buf);
                    if (err != EDS_ERR_OK)
                    {
                        string propName = propertyId switch
                        {
                            kEdsPropID_Tv => "Shutter Speed",
                            kEdsPropID_Av => "Aperture",
                            kEdsPropID_ISOSpeed => "ISO",
                            kEdsPropID_WhiteBalance => "White Balance",
                            _ => $"0x{propertyId:X}",
                        };
                        CameraError?.Invoke($"Couldn't set {propName} to 0x{value:X} (0x{err:X}). " +
                                            "Make sure the camera's mode dial is set to M (Manual), and that ISO isn't set to Auto on the camera body.");
                        return false;
                    }
                    return true;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }, nameof(SetProperty), false);

        /// <summary>
        /// Reads the property description into an unmanaged buffer sized to the marshalled struct
        /// and returns the first numElements codes, capped at the 128-slot array. Returns an empty
        /// list when not connected, on an SDK error, or on an exception or timeout. The returned
        /// codes can be looked up in the label tables above.
        /// </summary>
        public List<uint> GetSupportedValues(uint propertyId)
            => InvokeOnSdkThread(() =>
            {
                var list = new List<uint>();
                if (!IsConnected) return list;
                int size = Marshal.SizeOf<EdsPropertyDesc>();
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    if (EdsGetPropertyDesc(_cameraRef, propertyId, buf) != EDS_ERR_OK) return list;
                    var desc = Marshal.PtrToStructure<EdsPropertyDesc>(buf);
                    for (int i = 0; i < desc.numElements && i < desc.propDesc.Length; i++)
                        list.Add((uint)desc.propDesc[i]);
                }
                finally { Marshal.FreeHGlobal(buf); }
                return list;
            }, nameof(GetSupportedValues), new List<uint>());

        /// <summary>
        /// The SDK calls this for the object events registered in ConnectCore. For a transfer
        /// request it builds a file name from a yyyyMMdd_HHmmss local-time prefix plus the camera's
        /// file name. It downloads the whole item into a stream sized to the item, marks the
        /// download complete, writes the bytes into the capture folder and raises PhotoCaptured
        /// with the path. Any thrown exception becomes a CameraError, and the SDK always gets OK
        /// back.
        /// </summary>
        private int OnObjectEvent(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            Log($"OnObjectEvent fired: inEvent=0x{inEvent:X}");
            if (inEvent == kEdsObjectEvent_DirItemRequestTransfer)
            {
                IntPtr stream = IntPtr.Zero;
                try
                {
                    EdsGetDirectoryItemInfo(inRef, out EdsDirectoryItemInfo info);
                    string fileName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{info.szFileName}";
                    string destPath = Path.Combine(_captureFolder, fileName);

                    Log($"Downloading '{info.szFileName}' ({info.Size} bytes) -> {destPath}");
                    EdsCreateMemoryStream(info.Size, out stream);
                    EdsDownload(inRef, info.Size, stream);
                    EdsDownloadComplete(inRef);

                    EdsGetPointer(stream, out IntPtr ptr);
                    byte[] data = new byte[info.Size];
                    Marshal.Copy(ptr, data, 0, (int)info.Size);
                    File.WriteAllBytes(destPath, data);
                    Log("Download complete");
                    PhotoCaptured?.Invoke(destPath);
                    Log("PhotoCaptured raised");
                }
                catch (Exception ex)
                {
                    Log($"Download failed: {ex}");
                    CameraError?.Invoke("Download failed: " + ex.Message);
                }
                finally
                {
                    // The stream is released here, so a failed copy or file write does not leak it.
                    if (stream != IntPtr.Zero) EdsRelease(stream);
                    // For a transfer event, inRef is released whether or not the download worked.
                    EdsRelease(inRef);
                }
            }
            return EDS_ERR_OK;
        }

        /// <summary>
        /// Turns any non-OK result into an InvalidOperationException naming the call and the hex
        /// code. Inside InvokeOnSdkThread, that exception becomes a CameraError and the fallback
        /// value.
        /// </summary>
        private static void Check(int errorCode, string call)
        {
            if (errorCode != EDS_ERR_OK)
                throw new InvalidOperationException($"{call} failed with EDSDK error 0x{errorCode:X}");
        }

        /// <summary>
        /// Skips all work once the dispatcher has begun shutting down. Otherwise, on the SDK
        /// thread, it stops live view, closes and releases the session, terminates the SDK and
        /// clears IsConnected. It then queues the dispatcher shutdown at Send priority, after which
        /// the thread ends.
        /// </summary>
        public void Dispose()
        {
            if (_sdkDispatcher.HasShutdownStarted) return;

            InvokeOnSdkThread(() =>
            {
                _liveViewTimer?.Stop();
                _liveViewTimer = null;
                if (_cameraRef != IntPtr.Zero)
                {
                    EdsCloseSession(_cameraRef);
                    EdsRelease(_cameraRef);
                }
                EdsTerminateSDK();
                IsConnected = false;
            }, nameof(Dispose));

            _sdkDispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
        }

        /// <summary>
        /// Layout is sequential by default and must match the native struct, because the struct is
        /// passed by value to EdsSetCapacity; field order must not change.
        /// </summary>
        private struct EdsCapacity
        {
            public int numberOfFreeClusters;
            public int bytesPerSector;
            public int reset;
        }

        /// <summary>
        /// ByValTStr fields are fixed 256-character inline buffers, ANSI by default, so the
        /// marshalled size and field order match the native struct.
        /// </summary>
        private struct EdsDeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szPortName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szDeviceDescription;
            public uint DeviceSubType;
            public uint reserved;
        }

        /// <summary>
        /// The 64-bit Size sets the stream size, the download size and the managed copy length in
        /// OnObjectEvent.
        /// </summary>
        private struct EdsDirectoryItemInfo
        {
            public long Size;
            public int isFolder;
            public uint GroupID;
            public uint Option;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szFileName;
            public uint format;
            public uint dateTime;
        }

        /// <summary>
        /// propDesc is a fixed 128-int inline array, and numElements says how many entries are
        /// valid; GetSupportedValues also caps the count at the array length.
        /// </summary>
        private struct EdsPropertyDesc
        {
            public int form;
            public int access;
            public int numElements;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public int[] propDesc;
        }

        /// <summary>
        /// Each import returns the raw EDSDK error code, and its out parameters only mean something
        /// when that code is OK.
        /// </summary>
        [DllImport(DllName)] private static extern int EdsInitializeSDK();
        [DllImport(DllName)] private static extern int EdsTerminateSDK();
        [DllImport(DllName)] private static extern int EdsGetCameraList(out IntPtr outCameraListRef);
        [DllImport(DllName)] private static extern int EdsGetChildCount(IntPtr inRef, out int outCount);
        [DllImport(DllName)] private static extern int EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef);
        [DllImport(DllName)] private static extern int EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo);
        [DllImport(DllName)] private static extern int EdsOpenSession(IntPtr inCameraRef);
        [DllImport(DllName)] private static extern int EdsCloseSession(IntPtr inCameraRef);
        [DllImport(DllName)] private static extern int EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, IntPtr inPropertyData);
        [DllImport(DllName)] private static extern int EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, IntPtr outPropertyData);
        [DllImport(DllName)] private static extern int EdsGetPropertyDesc(IntPtr inRef, uint inPropertyID, IntPtr outPropertyDesc);
        [DllImport(DllName)] private static extern int EdsCreateMemoryStream(long inBufferSize, out IntPtr outStream);
        [DllImport(DllName)] private static extern int EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef);
        [DllImport(DllName)] private static extern int EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr outEvfImageRef);
        [DllImport(DllName)] private static extern int EdsGetPointer(IntPtr inStreamOrImageRef, out IntPtr outPointer);
        [DllImport(DllName)] private static extern int EdsGetLength(IntPtr inStreamOrImageRef, out long outLength);
        [DllImport(DllName)] private static extern int EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam);
        [DllImport(DllName)] private static extern int EdsRelease(IntPtr inRef);
        [DllImport(DllName)] private static extern int EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity);
        [DllImport(DllName)] private static extern int EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext);
        [DllImport(DllName)] private static extern int EdsDownload(IntPtr inDirItemRef, long inReadSize, IntPtr outStream);
        [DllImport(DllName)] private static extern int EdsDownloadComplete(IntPtr inDirItemRef);
        [DllImport(DllName)] private static extern int EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo);
    }
}
