using System.Runtime.InteropServices;

namespace Diktat.Engine;

/// <summary>
/// P/Invoke surface of transcribe.dll (transcribe.cpp, shipped next to the
/// app). Only the small v0 ABI is used: model_load -> session -> run ->
/// full_text -> introspection -> free.
/// </summary>
internal static class TranscribeNative
{
    /// <summary>
    /// Resolved to the runtime folder by the import resolver in Transcriber.
    /// </summary>
    private const string Lib = "transcribe.dll";

    // Return codes.
    public const int StatusOk = 0;
    /// <summary>
    /// Treated by Transcriber as the one failure worth retrying on the CPU.
    /// </summary>
    public const int StatusErrBackend = 8;

    // transcribe_backend_kind
    public const int BackendAuto = 0;
    public const int BackendCpu = 1;
    public const int BackendCuda = 5;

    // transcribe_backend_mask (for backend_init_params.AllowedBackends)
    public const uint BackendMaskCpu = 1u << 0;
    /// <summary>
    /// Mask bits are separate from the backend kind numbers: CUDA is kind 5 but mask bit 3.
    /// </summary>
    public const uint BackendMaskCuda = 1u << 3;

    // transcribe_abi_struct_size indices
    public const int AbiModelLoadParams = 0;
    public const int AbiSessionParams = 1;
    public const int AbiRunParams = 2;
    /// <summary>
    /// Indices are passed to transcribe_abi_struct_size to compare native and managed struct sizes
    /// before any call that takes these structs.
    /// </summary>
    public const int AbiBackendInitParams = 15;

    /// <summary>
    /// Extended backend initialisation: artifact directory (holds the GPU
    /// .dll variants) and the allowed-backend mask.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BackendInitParams
    {
        /// <summary>
        /// Each struct starts with its byte size. The *_init functions fill in defaults, and every
        /// field after this must match the native layout exactly, or CheckAbi refuses to start.
        /// </summary>
        public ulong StructSize;
        /// <summary>
        /// Points at pinned memory owned by the caller; it must stay fixed for the duration of the
        /// init call.
        /// </summary>
        public nint ArtifactDir;        // UTF-8
        public uint AllowedBackends;    // BackendMask*
    }

    /// <summary>
    /// Delegates of this type must be kept referenced for as long as the native side may call them,
    /// or the GC collects them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(int level, nint msg, nint userData);

    [StructLayout(LayoutKind.Sequential)]
    public struct ModelLoadParams
    {
        public ulong StructSize;
        public int Backend;   // BackendAuto / BackendCpu / BackendCuda
        public nint Device;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SessionParams
    {
        public ulong StructSize;
        public int NThreads;
        public int KvType;
        public int NCtx;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RunParams
    {
        public ulong StructSize;
        public int Task;              // TranscribeTask: transcribe / translate
        public int Timestamps;        // TriState
        public int Pnc;
        public int Itn;
        public int Diarize;
        public nint Language;         // UTF-8 ASCII or null
        public nint TargetLanguage;   // UTF-8 ASCII or null
        /// <summary>
        /// One byte, matching a C bool; widening it would shift every following field.
        /// </summary>
        public byte KeepSpecialTags;  // bool
        public nint Family;           // UTF-8 or null
        public int SpecKDrafts;       // u32
        public nint Vocabulary;       // const char** or null
        public int NVocabulary;
        public nint Prompt;           // UTF-8 or null
        public nint Prefix;           // UTF-8 or null
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint transcribe_version();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint transcribe_status_string(int status);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint transcribe_abi_struct_size(int which);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void transcribe_log_set(LogCallback? cb, nint userData);

    /// <summary>Fill all fields with their ABI defaults; call before setting fields.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void transcribe_backend_init_params_init(BackendInitParams* p);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int transcribe_init_backends_ex(BackendInitParams* p);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int transcribe_device_count();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool transcribe_backend_available(int kind);

    /// <summary>Fill all fields with their ABI defaults; call before setting fields.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void transcribe_model_load_params_init(ModelLoadParams* p);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int transcribe_model_load_file(
        byte* pathUtf8, ModelLoadParams* p, nint* outModel);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void transcribe_model_free(nint model);

    /// <summary>Reports where the model actually ended up ("CUDA0", "CPU", ...).</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint transcribe_model_backend(nint model);

    /// <summary>Fill all fields with their ABI defaults; call before setting fields.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void transcribe_session_params_init(SessionParams* p);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int transcribe_session_init(
        nint model, SessionParams* p, nint* outSession);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void transcribe_session_free(nint session);

    /// <summary>Fill all fields with their ABI defaults; call before setting fields.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void transcribe_run_params_init(RunParams* p);

    /// <summary>
    /// Passing null for p runs with the library's default run parameters.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int transcribe_run(
        nint session, float* pcm, int nSamples, RunParams* p);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint transcribe_full_text(nint session);

    /// <summary>C string returning API -> .NET string. Empty on null.</summary>
    public static string Str(nint p) =>
        p == 0 ? "" : Marshal.PtrToStringUTF8(p) ?? "";

    /// <summary>
    /// Formats as "code (text)", for example "8 (...)" for a backend error.
    /// </summary>
    public static string StatusText(int status) => $"{status} ({Str(transcribe_status_string(status))})";
}
