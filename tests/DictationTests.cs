/*
 * Records a known tone through the Recorder from the WAV file named by an environment variable,
 * then checks the samples and the peak level. It then loads a Transcriber and runs its text
 * through one dictionary replacement. The engine is also checked to refuse transcribing before any
 * load and to refuse loading while the model file is missing.
 */
using Diktat.Audio;
using Diktat.Engine;
using Diktat.Text;

namespace Diktat.Tests;

/// <summary>
/// The dictation path as App runs it: the recorder's samples go to the engine and the text
/// through the personal dictionary. The engine is the transcribe.dll stand-in from stubs/.
/// </summary>
public class DictationTests
{
    [Fact]
    public async Task RecordedSamplesAreTranscribedAndCorrected()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // These are 1600 alternating full-scale samples, which is 0.1 s at 16 kHz; the loop below
        // waits for 0.2 s, so the recorder runs past the end of the file.
        var tone = Enumerable.Range(0, 1600).Select(i => (short)(i % 2 == 0 ? 16000 : -16000)).ToArray();
        var wav = Path.Combine(dir, "mic.wav");
        WriteWav(wav, tone);
        Environment.SetEnvironmentVariable("DIKTAT_TEST_MIC", wav);

        using var recorder = new Recorder();
        recorder.Start();
        while (recorder.Seconds < 0.2) await Task.Delay(20);
        var pcm = recorder.Stop();
        Assert.Equal(tone.Select(s => s / 32768f), pcm.Take(tone.Length));
        // The samples after the tone are zeros, so the recording is padded with silence once the
        // file runs out.
        Assert.All(pcm.Skip(tone.Length), s => Assert.Equal(0f, s));
        Assert.True(recorder.PeakLevel > 0.9f);

        var model = Path.Combine(dir, "model.gguf");
        using var engine = new Transcriber(Path.Combine(AppContext.BaseDirectory, "runtime"), model);
        // Transcribing before any load fails, and loading fails while no model file exists at the
        // given path.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.TranscribeAsync(pcm));
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.LoadAsync(gpu: true));
        File.WriteAllText(model, "stand-in model");
        // A GPU load is asked for, but LoadAsync answers "CPU" and IsGpu stays false, so the
        // answer names the device actually in use.
        Assert.Equal("CPU", await engine.LoadAsync(gpu: true));
        Assert.False(engine.IsGpu);

        var text = await engine.TranscribeAsync(pcm);
        // The text counts 4800 more samples than the recording holds, which is 0.3 s at 16 kHz.
        Assert.Equal($"{pcm.Length + 4800} samples", text);
        Assert.Equal($"{pcm.Length + 4800} Proben", PersonalDictionary.Apply(text, [new() { From = "samples", To = "Proben" }]));
    }

    static void WriteWav(string path, short[] samples)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        // The format chunk declares PCM format 1, one channel, 16000 Hz, 32000 bytes per second,
        // 2-byte blocks and 16 bits per sample; the RIFF size is 36 plus the data size.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000);
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
    }
}
