using System.IO;
using System.Media;

namespace Diktat.Audio;

/// <summary>
/// Soft two-tone chimes for start and stop, generated in code rather than
/// shipped as files. The notes are pure sines under a short attack and an
/// exponential decay, with a faint octave overtone, so the tones read as a
/// bell or chime and not as a beep.
///
/// Start rises a fifth (E5 then B5) and stop falls a fifth (A5 to D5): the
/// same interval mirrored, so a user learns them as one pair that means "on"
/// and "off". Volume is low: this is a notification, not an alarm.
/// </summary>
internal static class Sounds
{
    /// <summary>
    /// Sample rate in Hz; every length below is seconds times this, so 0.055 s is 2425 samples.
    /// </summary>
    private const int Rate = 44100;

    private static readonly byte[] StartWav = Chime([(660, 0.055), (990, 0.085)], 0.100);
    private static readonly byte[] StopWav  = Chime([(880, 0.055), (587, 0.085)], 0.090);
    private static readonly byte[] CancelWav = Chime([(392, 0.070)], 0.070);

    /// <summary>Plays are skipped while disabled (the setting can mute them).</summary>
    public static bool Enabled { get; set; } = true;

    // The most recently started SoundPlayer.
    private static SoundPlayer? _current;

    public static void Start() => Play(StartWav);
    public static void Stop() => Play(StopWav);
    public static void Cancel() => Play(CancelWav);

    private static void Play(byte[] wav)
    {
        // A muted call returns before any player is built, so nothing is loaded or logged.
        if (!Enabled) return;
        try
        {
            var player = new SoundPlayer(new MemoryStream(wav));
            player.Load();
            // Keeping a reference holds the newest player alive while it plays asynchronously; a
            // later play replaces it.
            _current = player;
            player.Play();
        }
        catch (Exception ex) { Log.Warn("sound failed: " + ex.Message); }
    }

    /// <summary>
    /// Builds a mono 16-bit PCM wav containing the given notes in sequence,
    /// so the attack, decay and overtone logic is written once.
    /// </summary>
    private static byte[] Chime((double freq, double sec)[] notes, double volume)
    {
        int total = 0;
        foreach (var (_, sec) in notes) total += (int)(sec * Rate);
        // The trailing 882 samples are 20 ms only at 44100 Hz and must change with Rate.
        total += 882; // 20 ms of trailing silence so the last decay cannot clip

        var pcm = new short[total];
        int pos = 0;
        foreach (var (freq, sec) in notes)
        {
            int count = (int)(sec * Rate);
            for (int i = 0; i < count; i++)
            {
                double t = i / (double)Rate;
                double attack = Math.Min(1, i / (Rate * 0.006)); // 6 ms onset, no click
                // The decay is scaled to the note's own length, so each note falls to e^-4, about
                // 2%, at its end whatever its duration.
                double decay = Math.Exp(-4.0 * i / count);
                double s = Math.Sin(2 * Math.PI * freq * t)
                         + 0.18 * Math.Sin(2 * Math.PI * freq * 2 * t); // octave overtone
                // The overtone lifts the peak to 1.18, so volume times 1.18 must stay at or below
                // 1 or the cast to short overflows; at 0.100 the peak is about 3867.
                pcm[pos + i] = (short)(s * attack * decay * volume * short.MaxValue);
            }
            // Notes are laid end to end with no gap; the next note restarts its own attack and
            // decay at zero.
            pos += count;
        }

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // Two bytes per 16-bit mono sample.
        int dataSize = pcm.Length * 2;
        // The RIFF size counts everything after this field: 4 for WAVE, 24 for the fmt chunk, 8
        // for the data header, then the samples.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + dataSize);
        w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16);
        w.Write((short)1);       // PCM
        w.Write((short)1);       // mono
        w.Write(Rate);
        w.Write(Rate * 2);       // byte rate (mono, 16-bit)
        w.Write((short)2);       // block align
        w.Write((short)16);      // bits per sample
        w.Write("data"u8.ToArray()); w.Write(dataSize);
        foreach (var s in pcm) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
