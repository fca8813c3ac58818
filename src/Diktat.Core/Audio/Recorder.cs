/*
 * Captures 16 kHz mono audio as floats in -1..1, either from an NAudio input device or, when
 * DIKTAT_TEST_MIC names an existing file, from a WAV file fed on a timer. Both sources pass 30 ms
 * blocks into Add. Add appends the blocks to a shared sample list under a lock and updates the
 * live and peak levels. Start clears that state, and Stop detaches the source and returns a copy
 * of every sample collected since Start.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Diktat.Audio;

/// <summary>
/// Records 16 kHz mono float32 PCM from the default (or named) input device.
/// </summary>
internal sealed class Recorder : IDisposable
{
    /// <summary>
    /// Transcriber also uses this rate to size its trailing silence pad.
    /// </summary>
    public const int SampleRate = 16_000;

    /// <summary>
    /// At 16 kHz one block is 16000 * 30 / 1000 = 480 samples.
    /// </summary>
    private const int BlockMs = 30;

    private readonly object _gate = new();
    /// <summary>
    /// Starts with room for 30 s (480,000 samples) and grows past that as needed.
    /// </summary>
    private readonly List<float> _samples = new(SampleRate * 30);
    private WaveInEvent? _wave;
    private System.Threading.Timer? _testFeed;
    private float[]? _testAudio;
    private int _testPos;
    /// <summary>
    /// Highest Level seen since the last Start.
    /// </summary>
    private float _peakLevel;

    /// <summary>Live level 0..1, updated per block; for the status view only.</summary>
    public volatile float Level;

    /// <summary>Friendly device name, or null/empty for the system default.</summary>
    public string? DeviceName { get; set; }
    public bool IsRecording => _wave is not null || _testFeed is not null;
    public float PeakLevel => _peakLevel;
    /// <summary>
    /// For example, 48,000 samples reads as 3.0 s.
    /// </summary>
    public double Seconds { get { lock (_gate) return _samples.Count / (double)SampleRate; } }

    public static List<string> Devices()
    {
        var names = new List<string>();
        try
        {
            // A failure partway through leaves the names read so far. List positions are the
            // device numbers DeviceNumber uses.
            for (var i = 0; i < WaveInEvent.DeviceCount; i++)
                names.Add(WaveInEvent.GetCapabilities(i).ProductName);
        }
        catch { }
        return names;
    }

    public void Start()
    {
        // A second Start while recording is a no-op and keeps the buffer.
        if (IsRecording) return;
        lock (_gate) _samples.Clear();
        _peakLevel = 0f;
        Level = 0f;
        // The test file takes precedence over any device.
        if (TestMicFile() is { } wav) { StartTestFeed(wav); return; }
        // The 16-bit mono format here is what OnData's two-bytes-per-sample decoding assumes.
        var wave = new WaveInEvent
        {
            DeviceNumber = DeviceNumber(),
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = BlockMs,
            NumberOfBuffers = 4,
        };
        wave.DataAvailable += OnData;
        wave.StartRecording();
        _wave = wave;
    }

    /// <summary>Stops and returns all captured samples.</summary>
    public float[] Stop()
    {
        var wave = _wave;
        _wave = null;
        if (wave is not null)
        {
            wave.DataAvailable -= OnData;
            // Disposal waits for RecordingStopped. If StopRecording throws, the device is disposed
            // at once.
            wave.RecordingStopped += (_, _) => wave.Dispose();
            try { wave.StopRecording(); } catch { wave.Dispose(); }
        }
        _testFeed?.Dispose();
        _testFeed = null;
        Level = 0f;
        // The returned array is a copy, and the list is kept until the next Start.
        lock (_gate) return _samples.ToArray();
    }

    private int DeviceNumber()
    {
        // -1 selects the system default input device.
        if (string.IsNullOrEmpty(DeviceName)) return -1;
        // A name that is not in the list falls back to the default device.
        var i = Devices().IndexOf(DeviceName);
        return i < 0 ? -1 : i;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // For example, 960 bytes give 480 samples.
        var blockSamples = e.BytesRecorded / 2;
        var block = new float[blockSamples];
        for (var i = 0; i < blockSamples; i++)
            block[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
        Add(block);
    }

    private void Add(float[] block)
    {
        var count = block.Length;
        var energy = 0.0;
        lock (_gate)
        {
            foreach (var s in block) { _samples.Add(s); energy += s * s; }
        }
        // An empty block would divide by zero below.
        if (count == 0) return;
        // RMS in dB, mapped from -55..-15 dB onto 0..1.
        var rms = Math.Sqrt(energy / count);
        // For example, rms 0.01 gives -40 dB, and (-40 + 55) / 40 = 0.375. Silence stays finite
        // through the 1e-9 term and clamps to 0.
        var level = (float)Math.Clamp((20 * Math.Log10(rms + 1e-9) + 55) / 40, 0, 1);
        Level = level;
        if (level > _peakLevel) _peakLevel = level;
    }

    // Test seam for the self-test (CI runners have no microphone): when
    // DIKTAT_TEST_MIC names a WAV file, the decoded PCM is fed through the
    // normal sample path on a timer, followed by silence.
    private static string? TestMicFile()
    {
        var f = Environment.GetEnvironmentVariable("DIKTAT_TEST_MIC");
        return !string.IsNullOrEmpty(f) && File.Exists(f) ? f : null;
    }

    private void StartTestFeed(string wav)
    {
        _testAudio = ReadWav(wav);
        _testPos = 0;
        var block = SampleRate * BlockMs / 1000;
        _testFeed = new System.Threading.Timer(_ =>
        {
            var chunk = new float[block];
            var a = _testAudio!;
            // Once the file is used up, len is 0 and the chunk stays all zeros, so the feed keeps
            // sending silence until Stop.
            var len = Math.Max(0, Math.Min(block, a.Length - _testPos));
            Array.Copy(a, _testPos, chunk, 0, len);
            _testPos += len;
            Add(chunk);
        }, null, BlockMs, BlockMs);
    }

    private static float[] ReadWav(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        r.ReadBytes(12); // RIFF size WAVE
        for (;;)
        {
            // Chunks other than data are skipped. Odd sizes skip one pad byte, so a 25-byte chunk
            // skips 26.
            var id = new string(r.ReadChars(4));
            var size = r.ReadInt32();
            if (id == "data")
            {
                // Two bytes per sample: a 96,000-byte data chunk yields 48,000 samples.
                var n = size / 2;
                var f = new float[n];
                for (var i = 0; i < n; i++) f[i] = r.ReadInt16() / 32768f;
                return f;
            }
            r.ReadBytes(size + (size & 1));
        }
    }

    /// <summary>
    /// Disposing discards the samples that Stop returns.
    /// </summary>
    public void Dispose() => Stop();
}
