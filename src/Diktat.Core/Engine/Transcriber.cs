/*
 * Runs a native transcription runtime on one dedicated background thread. LoadAsync and
 * TranscribeAsync wrap their work in closures that Enqueue puts on a blocking queue, and Loop runs
 * them one at a time in order, so native calls never overlap. The model, session and Backend state
 * are touched only on that thread. Loading sets up the backends once per instance, frees any
 * previous model, then tries CUDA before CPU. A GPU run that fails with a backend error is retried
 * once after reloading on the CPU. Dispose closes the queue, and Loop frees the model once it
 * drains.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Diktat.Engine;

/// <summary>
/// Loads the model and keeps loading and every transcription on one
/// dedicated thread.
/// </summary>
internal sealed class Transcriber : IDisposable
{
    private readonly string _runtimeDir;
    private readonly string _modelPath;
    private readonly Thread _thread;
    /// <summary>
    /// Native handles, 0 when nothing is loaded. The session depends on the model.
    /// </summary>
    private nint _model;
    private nint _session;
    private bool _backendsReady;
    /// <summary>
    /// A process-wide flag set through Interlocked, shared by all instances.
    /// </summary>
    private static int _resolverSet;
    /// <summary>
    /// Held in a static field so the delegate is not garbage-collected while native code keeps its
    /// pointer.
    /// </summary>
    private static TranscribeNative.LogCallback? _logCallback;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectoryW(string path);

    private readonly BlockingCollection<Action> _queue = new();

    /// <summary>"CUDA0", "CPU", ... once a model is live; empty before that.</summary>
    public string Backend { get; private set; } = "";

    public Transcriber(string runtimeDir, string modelPath)
    {
        _runtimeDir = runtimeDir;
        _modelPath = modelPath;
        // 64 MB stack for the native runtime.
        _thread = new Thread(Loop, 64 * 1024 * 1024) { IsBackground = true, Name = "transcribe" };
        _thread.Start();
    }

    /// <summary>
    /// For example, "CUDA0" counts as GPU and "CPU" does not.
    /// </summary>
    public bool IsGpu => Backend.StartsWith("CUDA", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Stays false until EnsureBackends has run on the first load.
    /// </summary>
    public bool GpuAvailable { get; private set; }

    public Task<string> LoadAsync(bool gpu) => Enqueue(() =>
    {
        EnsureBackends();
        // TryLoad overwrites the handles without freeing them, so the old model must be released
        // first.
        FreeModel();
        if (gpu && GpuAvailable)
        {
            var status = TryLoad(TranscribeNative.BackendCuda);
            if (status == TranscribeNative.StatusOk) return Backend;
            Log.Warn("GPU load failed: " + TranscribeNative.StatusText(status) + ", falling back to CPU");
        }
        var cpu = TryLoad(TranscribeNative.BackendCpu);
        // The old model is already freed at this point, so after this throw _session stays 0 and
        // TranscribeAsync refuses to run.
        if (cpu != TranscribeNative.StatusOk)
            throw new InvalidOperationException("Modell konnte nicht geladen werden: " + TranscribeNative.StatusText(cpu));
        return Backend;
    });

    public Task<string> TranscribeAsync(float[] pcm) => Enqueue(() =>
    {
        if (_session == 0) throw new InvalidOperationException("The model is not loaded.");
        // Pad with 0.3 s of trailing silence so the decoder sees a clean stop.
        var buffer = new float[pcm.Length + Audio.Recorder.SampleRate * 3 / 10];
        Array.Copy(pcm, buffer, pcm.Length);
        var status = Run(buffer);
        // GPU runs can fail with a backend error, so retry once on the CPU
        // instead of losing the dictation.
        if (status == TranscribeNative.StatusErrBackend && IsGpu)
        {
            Log.Warn("GPU run failed (backend error), reloading on CPU");
            // If the CPU reload also fails, status keeps the backend error and the method throws
            // below.
            FreeModel();
            if (TryLoad(TranscribeNative.BackendCpu) == TranscribeNative.StatusOk)
                status = Run(buffer);
        }
        if (status != TranscribeNative.StatusOk)
            throw new InvalidOperationException("Transkription fehlgeschlagen: " + TranscribeNative.StatusText(status));
        return TranscribeNative.Str(TranscribeNative.transcribe_full_text(_session)).Trim();
    });

    private unsafe int Run(float[] pcm)
    {
        // The array is pinned only for the native call. No run parameters are passed.
        fixed (float* p = pcm)
            return TranscribeNative.transcribe_run(_session, p, pcm.Length, null);
    }

    /// <summary>
    /// Runs once per instance on the worker thread. The import resolver is registered once per
    /// process before the first P/Invoke; registering it a second time for the same assembly would
    /// throw.
    /// </summary>
    private unsafe void EnsureBackends()
    {
        // Only the flag is per instance. The DLL directory and PATH are process-wide and get
        // prepended again by each new instance.
        if (_backendsReady) return;
        // Let the native loader find the backend DLLs in the runtime folder.
        SetDllDirectoryW(_runtimeDir);
        Environment.SetEnvironmentVariable("PATH", _runtimeDir + ";" + Environment.GetEnvironmentVariable("PATH"));

        // Exchange returns the old value, so only the first caller in the process registers. Other
        // library names return 0 and use default resolution.
        if (Interlocked.Exchange(ref _resolverSet, 1) == 0)
            NativeLibrary.SetDllImportResolver(typeof(Transcriber).Assembly, (name, _, _) =>
                name == "transcribe.dll"
                    ? NativeLibrary.Load(Path.Combine(_runtimeDir, name))
                    : 0);

        // Stored before it is handed to native code.
        _logCallback = OnNativeLog;
        TranscribeNative.transcribe_log_set(_logCallback, 0);
        Log.Info("transcribe.cpp " + TranscribeNative.Str(TranscribeNative.transcribe_version()));

        // Checked before any of these structs crosses into native code. A size mismatch stops the
        // load.
        CheckAbi(TranscribeNative.AbiBackendInitParams, sizeof(TranscribeNative.BackendInitParams));
        CheckAbi(TranscribeNative.AbiModelLoadParams, sizeof(TranscribeNative.ModelLoadParams));
        CheckAbi(TranscribeNative.AbiSessionParams,   sizeof(TranscribeNative.SessionParams));
        CheckAbi(TranscribeNative.AbiRunParams,       sizeof(TranscribeNative.RunParams));

        // The path bytes stay pinned only inside this block, so the native call must not keep the
        // pointer afterwards.
        fixed (byte* dir = Utf8Z(_runtimeDir))
        {
            TranscribeNative.BackendInitParams ip;
            TranscribeNative.transcribe_backend_init_params_init(&ip);
            ip.ArtifactDir = (nint)dir;
            ip.AllowedBackends = TranscribeNative.BackendMaskCpu | TranscribeNative.BackendMaskCuda;
            var init = TranscribeNative.transcribe_init_backends_ex(&ip);
            if (init != TranscribeNative.StatusOk)
                throw new InvalidOperationException("Laufzeit konnte nicht starten: " + TranscribeNative.StatusText(init));
        }
        GpuAvailable = TranscribeNative.transcribe_backend_available(TranscribeNative.BackendCuda);
        Log.Info($"devices: {TranscribeNative.transcribe_device_count()}, CUDA available: {GpuAvailable}");
        _backendsReady = true;
    }

    private unsafe int TryLoad(int backend)
    {
        var t0 = DateTime.UtcNow;
        nint model;
        int status;
        nint session;
        fixed (byte* path = Utf8Z(_modelPath))
        {
            TranscribeNative.ModelLoadParams mp;
            TranscribeNative.transcribe_model_load_params_init(&mp);
            mp.Backend = backend;
            status = TranscribeNative.transcribe_model_load_file(path, &mp, &model);
        }
        // On failure no fields change and nothing is allocated.
        if (status != TranscribeNative.StatusOk) return status;
        status = TranscribeNative.transcribe_session_init(model, null, &session);
        if (status != TranscribeNative.StatusOk)
        {
            // Freed here so a failed session does not leak the model. The fields are still
            // untouched.
            TranscribeNative.transcribe_model_free(model);
            return status;
        }
        // Fields are set only after both the model and the session succeed.
        _model = model;
        _session = session;
        Backend = TranscribeNative.Str(TranscribeNative.transcribe_model_backend(model));
        Log.Info($"model loaded on {Backend} in {(DateTime.UtcNow - t0).TotalMilliseconds:0} ms");
        return status;
    }

    private void FreeModel()
    {
        // Session before its model, always.
        if (_session != 0) TranscribeNative.transcribe_session_free(_session);
        if (_model != 0) TranscribeNative.transcribe_model_free(_model);
        // Zeroing the handles makes later calls a no-op.
        _session = _model = 0;
        Backend = "";
    }

    private static void CheckAbi(int which, int managedSize)
    {
        var native = TranscribeNative.transcribe_abi_struct_size(which);
        if (native != (nuint)managedSize)
            throw new InvalidOperationException(
                $"transcribe.dll passt nicht zu dieser App (struct {which}: {native} != {managedSize}).");
    }

    private static void OnNativeLog(int level, nint msg, nint userData)
    {
        // Level 4 messages are dropped. Level 5 text is passed through without adding a newline.
        if (level == 4) return;
        var text = TranscribeNative.Str(msg);
        Log.Raw(level == 5 || text.EndsWith('\n') ? text : text + Environment.NewLine);
    }

    private static byte[] Utf8Z(string s)
    {
        // The extra byte stays 0 and acts as the C string terminator.
        var bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
        return bytes;
    }

    private Task<T> Enqueue<T>(Func<T> work)
    {
        // Keeps awaiting code from continuing on the worker thread and blocking the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            // Failures become faulted tasks, so one bad job does not stop Loop.
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    private void Loop()
    {
        // Blocks while the queue is empty and ends once CompleteAdding has been called and every
        // queued item has run.
        foreach (var work in _queue.GetConsumingEnumerable()) work();
        // Runs on the worker thread, like every other native call.
        FreeModel();
    }

    public void Dispose()
    {
        // Further Enqueue calls fail fast instead of hanging on a
        // collection nobody consumes.
        _queue.CompleteAdding();
        // Drain what is already queued; the thread then frees the model.
        _thread.Join(TimeSpan.FromSeconds(3));
    }
}
