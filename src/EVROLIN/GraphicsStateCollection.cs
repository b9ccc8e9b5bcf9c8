/*
 * Warms up shader pipeline states from a graphics-state file in streaming assets, a few states per
 * frame. In development builds it then records newly seen graphics states and uploads them to a
 * configured server. GraphicsStateAutoRecorder starts before the first scene loads and drives the
 * warm-up from onBeforeRender. When the warm-up ends, it reads a JSON resource and creates a
 * hidden, persistent uploader object. The uploader traces while the capture setting is on. It
 * saves each finished trace and its JSON metadata under a shared GUID name in a persistent queue
 * folder, and sends queued pairs only while the home scene is active. Status text is shared
 * through a static property and an event.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using EVROLIN.Save;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;
using Unity.Jobs;

namespace EVROLIN
{
    public class PreviewDamagePropagationManager : DamagePropagationManagerBase
    {
        private DamagePropagationManagerBase originalDamagePropagationManager;
        
        protected override void Awake()
        {
            base.Awake();
            // Looked up after base.Awake, so the base setup runs before the registered
            // DamagePropagationManager is stored.
            originalDamagePropagationManager = GameManagers.GetManager<DamagePropagationManager>();
        }
    }
    /// <summary>
    /// Minimal runtime configuration for the graphics-state uploader.
    /// </summary>
    [Serializable]
    public class GraphicsStateServerConfig
    {
        /// <summary>
        /// serverUrl and captureToken must both be non-blank, or the uploader is never created. A
        /// trailing slash on the URL is trimmed before the endpoint path is added.
        /// </summary>
        public string serverUrl;
        public string captureToken;
        public string project = "shining-legacy";
        public string generation = "render-v1";
        public string quality = "all";
        /// <summary>
        /// Seconds between periodic flushes on the home scene. Values below 30 are raised to 30
        /// wherever this is used.
        /// </summary>
        public int uploadIntervalSeconds = 300;
    }

    /// <summary>
    /// Warms up shader PSOs and records committed graphics states.
    /// </summary>
    public static class GraphicsStateAutoRecorder
    {
        public const string FileName = "ShaderStates.graphicsstate";
        public const string ConfigResourceName = "GraphicsStateServerConfig";
        /// <summary>
        /// With 25 states, onBeforeRender warms 10, 10, then 5. On the fourth call, remaining is
        /// -5, so the callback unsubscribes and capture starts.
        /// </summary>
        const int PSOsPerFrame = 10;

        static GraphicsStateCollection collection;
        static int remaining;
        /// <summary>
        /// Each batch is passed the previous batch's job handle as its dependency, so batches are
        /// chained.
        /// </summary>
        static JobHandle lastJob;

        static string CollectionPath => Path.Combine(
            Application.streamingAssetsPath, FileName);

        /// <summary>
        /// True while warm-up batches are still pending.
        /// </summary>
        public static bool IsWarmingUp => remaining > 0;

        /// <summary>
        /// Runs before the first scene loads, so warm-up begins at startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void OnBoot() => StartPlayerWarmup();

        static void StartPlayerWarmup()
        {
            // Without parallel PSO creation, neither warm-up nor capture starts, and only a status
            // message is set.
            if (!SystemInfo.supportsParallelPSOCreation)
            {
                Debug.Log("[GraphicsStateAutoRecorder] Graphics-state warm-up and capture are unavailable "
                          + $"for {Application.platform}/{SystemInfo.graphicsDeviceType}.");
                GraphicsStateCaptureUploader.ReportStatus("Shader capture is unavailable on this device");
                return;
            }
            collection = new GraphicsStateCollection(CollectionPath);
            remaining  = collection.totalGraphicsStateCount;
            // If there are states to warm, capture is deferred until ProgressiveWarmUp finishes.
            // If there are none, execution falls through and capture starts at once.
            if (remaining > 0)
            {
                Debug.Log($"[GraphicsStateAutoRecorder] Starting progressive warmup: " +
                          $"{collection.variantCount} variants ({remaining} states), {PSOsPerFrame}/frame");
                Application.onBeforeRender += ProgressiveWarmUp;
                return;
            }
            else
            {
                Debug.LogWarning($"[GraphicsStateAutoRecorder] No shader states found at {CollectionPath}");
            }
            StartPlayerCapture();
        }

        static void ProgressiveWarmUp()
        {
            if (remaining <= 0)
            {
                Application.onBeforeRender -= ProgressiveWarmUp;
                Debug.Log("[GraphicsStateAutoRecorder] Progressive warmup complete.");
                StartPlayerCapture();
                return;
            }
            lastJob = collection.WarmUpProgressively(
                Math.Min(PSOsPerFrame, remaining), lastJob);
            // Subtracts the full batch size even for a smaller last batch, so remaining can go
            // below zero. The check at the top treats any value at or below zero as done.
            remaining -= PSOsPerFrame;
        }

        static void StartPlayerCapture()
        {
            // Release builds stop after the warm-up and never create an uploader.
            if (!Debug.isDebugBuild)
            {
                Debug.Log("[GraphicsStateAutoRecorder] Runtime graphics-state tracing requires a Development Build.");
                return;
            }
            var configAsset = Resources.Load<TextAsset>(ConfigResourceName);
            if (configAsset == null)
            {
                Debug.LogWarning($"[GraphicsStateAutoRecorder] Missing Resources/{ConfigResourceName}.json.");
                GraphicsStateCaptureUploader.ReportStatus("Shader upload configuration is missing");
                return;
            }
            var config = JsonUtility.FromJson<GraphicsStateServerConfig>(configAsset.text);
            if (config == null || string.IsNullOrWhiteSpace(config.serverUrl)
                || string.IsNullOrWhiteSpace(config.captureToken))
            {
                Debug.LogWarning("[GraphicsStateAutoRecorder] Invalid graphics-state server configuration.");
                GraphicsStateCaptureUploader.ReportStatus("Shader upload configuration is invalid");
                return;
            }
            // The uploader lives on a hidden object that survives scene loads, so its Update can
            // watch for arrivals on the home scene for the whole session.
            var uploaderObject = new GameObject("Graphics State Capture Uploader");
            UnityEngine.Object.DontDestroyOnLoad(uploaderObject);
            uploaderObject.hideFlags = HideFlags.HideInHierarchy;
            uploaderObject.AddComponent<GraphicsStateCaptureUploader>().Initialize(config);
        }
    }

    /// <summary>Captures shader discoveries when enabled and uploads only on Home Screen.</summary>
    public sealed class GraphicsStateCaptureUploader : MonoBehaviour
    {
        const string CaptureExtension = ".graphicsstate";
        const string MetadataExtension = ".json";
        const string HomeSceneName = "Home Screen";

        /// <summary>
        /// Field names keep lowercase and underscores because JsonUtility writes them as declared
        /// into the metadata file sent with each capture.
        /// </summary>
        [Serializable]
        class CaptureMetadata
        {
            public string upload_id;
            public CaptureGroup group;
            public CaptureProvenance provenance;
        }

        [Serializable]
        class CaptureGroup
        {
            public string project;
            public string platform;
            public string graphics_api;
            public string quality;
            public string generation;
        }

        [Serializable]
        class CaptureProvenance
        {
            public string unity_version;
            public string build_number;
            public string branch;
            public int variant_count;
            public int state_count;
        }

        /// <summary>
        /// Set by Initialize, even if queue setup then fails. OnDestroy clears it only if it still
        /// points to this object.
        /// </summary>
        public static GraphicsStateCaptureUploader Instance { get; private set; }
        public static string CurrentUploadStatus { get; private set; }
        public static event Action<string> UploadStatusChanged;
        /// <summary>
        /// Increased on every status change, so a delayed clear removes only the status it was
        /// started for.
        /// </summary>
        static int statusRevision;
        GraphicsStateServerConfig config;
        GraphicsStateCollection trace;
        string queuePath;
        float nextFlushTime;
        /// <summary>
        /// Stays false if the queue folder could not be created. Start, Update and
        /// OnApplicationPause then do nothing.
        /// </summary>
        bool initialized;
        bool isUploading;
        bool isQuitting;
        bool wasCaptureEnabled;
        bool wasOnHomeScreen;
        /// <summary>
        /// Set by FlushForUploadOnHome, so the next arrival on the home scene skips its own flush.
        /// It is reset on that arrival.
        /// </summary>
        bool flushedForHomeTransition;
        /// <summary>
        /// Keeps Update idle until Start has recorded the first capture and scene states, so Update
        /// reacts only to later changes.
        /// </summary>
        bool started;

        public void Initialize(GraphicsStateServerConfig value)
        {
            Instance = this;
            config = value;
            try
            {
                queuePath = Path.Combine(Application.persistentDataPath, "GraphicsStateCaptures");
                Directory.CreateDirectory(queuePath);
            }
            catch (Exception error)
            {
                Debug.LogWarning($"[GraphicsStateCapture] Failed to create the capture queue: {error.Message}");
                ReportStatus("Unable to prepare shader uploads");
                return;
            }
            initialized = true;
            // The first periodic flush is at least 30 seconds away: an interval of 10 gives 30,
            // and 300 gives 300.
            nextFlushTime = Time.realtimeSinceStartup + Math.Max(30, config.uploadIntervalSeconds);
        }

        void Start()
        {
            if (!initialized) return;
            wasCaptureEnabled = IsCaptureEnabled();
            wasOnHomeScreen = IsOnHomeScreen();
            started = true;
            if (wasCaptureEnabled)
            {
                BeginTrace();
                // At startup, uploading begins only if capture is on and the home scene is already
                // active.
                if (wasOnHomeScreen) StartCoroutine(UploadQueue());
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (!initialized || !started) return;
            bool captureEnabled = IsCaptureEnabled();
            bool onHomeScreen = IsOnHomeScreen();
            // Turning capture on restarts the flush timer and tracing. Turning it off ends the
            // live trace without saving it and clears the status.
            if (captureEnabled != wasCaptureEnabled)
            {
                wasCaptureEnabled = captureEnabled;
                if (captureEnabled)
                {
                    nextFlushTime = Time.realtimeSinceStartup + Math.Max(30, config.uploadIntervalSeconds);
                    BeginTrace();
                    if (onHomeScreen) StartCoroutine(UploadQueue());
                }
                else
                {
                    DiscardTrace();
                    SetUploadStatus(null);
                }
            }
            // Arriving on the home scene saves the trace gathered in the previous scene, unless it
            // was already flushed. It then starts a fresh trace, resets the timer and uploads the
            // queue.
            if (captureEnabled && onHomeScreen && !wasOnHomeScreen)
            {
                if (!flushedForHomeTransition)
                    FlushTrace(restart: false);
                flushedForHomeTransition = false;
                BeginTrace();
                nextFlushTime = Time.realtimeSinceStartup + Math.Max(30, config.uploadIntervalSeconds);
                StartCoroutine(UploadQueue());
            }
            wasOnHomeScreen = onHomeScreen;
            // Periodic flushes happen only while capture is on and the home scene is active. Away
            // from it, the trace keeps growing until the next flush point.
            if (!captureEnabled || !onHomeScreen
                || Time.realtimeSinceStartup < nextFlushTime)
                return;
            nextFlushTime = Time.realtimeSinceStartup +
                Math.Max(30, config.uploadIntervalSeconds);
            FlushTrace(restart: true);
            StartCoroutine(UploadQueue());
        }

        /// <summary>
        /// Without capture, the trace is dropped. Pausing saves the trace to the queue without
        /// restarting it. Resuming begins a trace and uploads if the home scene is active.
        /// </summary>
        void OnApplicationPause(bool paused)
        {
            if (!initialized) return;
            if (!IsCaptureEnabled())
            {
                DiscardTrace();
            }
            else if (paused)
            {
                FlushTrace(restart: false);
            }
            else
            {
                BeginTrace();
                if (IsOnHomeScreen()) StartCoroutine(UploadQueue());
            }
        }

        void OnApplicationQuit()
        {
            // Set first, so the flush below does not start a new trace while the app is quitting.
            isQuitting = true;
            if (IsCaptureEnabled())
                FlushTrace(restart: false);
            else
                DiscardTrace();
        }

        static bool IsCaptureEnabled()
        {
            var settings = SaveDataSingleton<GameSettings>.ActiveSave;
            // With no active settings save, capture counts as enabled.
            return settings?.graphicsStateCaptureEnabled ?? true;
        }

        static bool IsOnHomeScreen() => SceneManager.GetActiveScene().name == HomeSceneName;

        void BeginTrace()
        {
            // A trace that is already running is kept, so repeated calls do not replace it.
            if (trace != null && trace.isTracing) return;
            trace = new GraphicsStateCollection();
            if (!trace.BeginTrace())
            {
                Debug.LogWarning("[GraphicsStateCapture] BeginTrace failed on this platform.");
                trace = null;
                ShowTemporaryStatus("Unable to start shader capture");
            }
        }

        void FlushTrace(bool restart)
        {
            // Also reached after a pause flush or a failed BeginTrace, when no trace is running.
            if (trace == null || !trace.isTracing)
            {
                ShowTemporaryStatus("Shader capture is unavailable");
                return;
            }
            trace.EndTrace();
            if (trace.totalGraphicsStateCount > 0)
            {
                // The N format gives 32 hex digits with no dashes. It names both files, so a
                // capture and its metadata differ only by extension.
                string uploadId = Guid.NewGuid().ToString("N");
                string capturePath = Path.Combine(queuePath, uploadId + CaptureExtension);
                string metadataPath = Path.Combine(queuePath, uploadId + MetadataExtension);
                var metadata = CreateMetadata(uploadId, trace);
                try
                {
                    // The metadata is written only after the capture file has saved. UploadQueue
                    // lists files by their metadata and finds each capture by changing the
                    // extension.
                    if (trace.SaveToFile(capturePath))
                    {
                        File.WriteAllText(metadataPath, JsonUtility.ToJson(metadata));
                        Debug.Log($"[GraphicsStateCapture] Queued {metadata.provenance.variant_count} variants / {metadata.provenance.state_count} states.");
                        SetUploadStatus($"Shaders captured ({metadata.provenance.state_count})");
                    }
                    else
                    {
                        Debug.LogWarning("[GraphicsStateCapture] Failed to save the session capture.");
                        ShowTemporaryStatus("Unable to save captured shaders");
                    }
                }
                catch (Exception error)
                {
                    Debug.LogWarning($"[GraphicsStateCapture] Failed to queue the session capture: {error.Message}");
                    ShowTemporaryStatus("Unable to save captured shaders");
                }
            }
            else
            {
                Debug.LogWarning("[GraphicsStateCapture] The trace ended without any graphics state.");
                ShowTemporaryStatus("No new shader states captured");
            }
            // The ended trace is dropped in every case, including empty or failed saves. restart
            // begins a new one unless the app is quitting.
            trace = null;
            if (restart && !isQuitting) BeginTrace();
        }

        void DiscardTrace()
        {
            if (trace != null && trace.isTracing) trace.EndTrace();
            trace = null;
        }

        CaptureMetadata CreateMetadata(string uploadId, GraphicsStateCollection source)
        {
            return new CaptureMetadata
            {
                upload_id = uploadId,
                group = new CaptureGroup
                {
                    project = config.project,
                    platform = PlatformName(),
                    graphics_api = SystemInfo.graphicsDeviceType.ToString().ToLowerInvariant(),
                    quality = config.quality,
                    generation = config.generation
                },
                provenance = new CaptureProvenance
                {
                    unity_version = Application.unityVersion,
                    build_number = BuildInfo.BuildNumber.ToString(),
                    branch = BuildInfo.BranchName,
                    variant_count = source.variantCount,
                    state_count = source.totalGraphicsStateCount
                }
            };
        }

        IEnumerator UploadQueue()
        {
            // Only one upload loop runs at a time, and only on the home scene with capture on. A
            // platform with no known name sends nothing.
            if (isUploading || !IsCaptureEnabled() || !IsOnHomeScreen()) yield break;
            string platform = PlatformName();
            if (string.IsNullOrEmpty(platform)) yield break;
            string[] metadataFiles;
            try
            {
                metadataFiles = Directory.GetFiles(queuePath, "*" + MetadataExtension);
            }
            catch (Exception error)
            {
                Debug.LogWarning($"[GraphicsStateCapture] Failed to read the capture queue: {error.Message}");
                ShowTemporaryStatus("Unable to read queued shaders");
                yield break;
            }
            // Sorting with an ordinal comparison gives a fixed order. Random GUID names carry no
            // time, so this is not oldest-first.
            Array.Sort(metadataFiles, StringComparer.Ordinal);
            if (metadataFiles.Length == 0) yield break;
            isUploading = true;
            bool allUploaded = true;
            // Each listed pair is tried at most once per call. The first failure or interruption
            // ends the loop, and the remaining files wait for a later call.
            for (int attempts = 0; attempts < metadataFiles.Length; attempts++)
            {
                if (!IsCaptureEnabled() || !IsOnHomeScreen())
                {
                    allUploaded = false;
                    break;
                }
                string metadataPath = metadataFiles[attempts];
                string capturePath = Path.ChangeExtension(metadataPath, CaptureExtension);
                // Metadata with no matching capture is deleted and skipped.
                if (!File.Exists(capturePath))
                {
                    File.Delete(metadataPath);
                    continue;
                }
                SetUploadStatus($"Uploading shaders… ({attempts + 1}/{metadataFiles.Length})");
                byte[] captureBytes = File.ReadAllBytes(capturePath);
                string metadata = File.ReadAllText(metadataPath);
                var form = new WWWForm();
                form.AddField("metadata", metadata);
                form.AddBinaryData("file", captureBytes, Path.GetFileName(capturePath), "application/octet-stream");
                using (var request = UnityWebRequest.Post(
                           config.serverUrl.TrimEnd('/') + "/api/v1/graphics-states/captures", form))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + config.captureToken);
                    request.timeout = 60;
                    var operation = request.SendWebRequest();
                    bool interrupted = false;
                    // Polls once per frame. Leaving the home scene or turning capture off aborts
                    // the request and ends the whole upload loop.
                    while (!operation.isDone)
                    {
                        if (!IsCaptureEnabled() || !IsOnHomeScreen())
                        {
                            interrupted = true;
                            request.Abort();
                            break;
                        }
                        yield return null;
                    }
                    if (interrupted)
                    {
                        allUploaded = false;
                        break;
                    }
                    // A response code of 0 means no HTTP response arrived, so it is shown as
                    // postponed rather than failed.
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning(
                            $"[GraphicsStateCapture] Upload failed ({request.responseCode}): {request.error}");
                        allUploaded = false;
                        ShowTemporaryStatus(request.responseCode > 0
                            ? $"Shader upload failed (HTTP {request.responseCode})"
                            : "Shader upload postponed");
                        break;
                    }
                    // Files are deleted only after a successful response, so failed or aborted
                    // uploads stay queued.
                    File.Delete(capturePath);
                    File.Delete(metadataPath);
                    Debug.Log("[GraphicsStateCapture] Session capture uploaded.");
                }
            }
            isUploading = false;
            // The status is cleared if the session left the home scene or capture was turned off.
            // The success message appears only when no file failed or was interrupted.
            if (!IsOnHomeScreen() || !IsCaptureEnabled())
                SetUploadStatus(null);
            else if (allUploaded)
                ShowTemporaryStatus("Shaders uploaded");
        }

        /// <summary>
        /// Saves the current trace without restarting it, and sets the flag that makes the next
        /// home-scene arrival in Update skip its own flush.
        /// </summary>
        public void FlushForUploadOnHome()
        {
            if (!IsCaptureEnabled()) return;
            flushedForHomeTransition = true;
            FlushTrace(false);
        }

        public static void ReportStatus(string status) => SetUploadStatus(status);

        static void SetUploadStatus(string status)
        {
            statusRevision++;
            CurrentUploadStatus = status;
            UploadStatusChanged?.Invoke(status);
        }

        void ShowTemporaryStatus(string status)
        {
            SetUploadStatus(status);
            // The clear is tied to the current revision. If another status is set within 3
            // seconds, the revisions differ and the newer text stays.
            StartCoroutine(ClearStatusAfterDelay(statusRevision));
        }

        IEnumerator ClearStatusAfterDelay(int revision)
        {
            yield return new WaitForSecondsRealtime(3f);
            if (revision == statusRevision) SetUploadStatus(null);
        }

        /// <summary>
        /// Other platforms map to null, which makes UploadQueue exit. Metadata saved on them
        /// records a null platform.
        /// </summary>
        static string PlatformName() => Application.platform switch
        {
            RuntimePlatform.OSXPlayer => "macos",
            RuntimePlatform.WindowsPlayer => "win64",
            RuntimePlatform.IPhonePlayer => "ios",
            _ => null
        };
    }
}
