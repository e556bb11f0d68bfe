/*
 * Builds a two-tone siren WAV in memory once, then plays it in a loop through winmm PlaySound from
 * a pinned buffer, tracking the playing state in static fields. Start and Stop toggle the loop.
 * Muted makes Start record the siren as playing without sound. Notify gives a single system beep
 * only when the siren is neither playing nor muted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace Viewer;

/// <summary>
/// Sesli uyarı: bellekte üretilen iki tonlu siren sesini döngü hâlinde çalar.
/// </summary>
public static class Siren
{
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_MEMORY = 0x0004;
    private const uint SND_LOOP = 0x0008;
    private const uint MB_ICONEXCLAMATION = 0x00000030;

    private static readonly byte[] Wave = CreateWave();
    /// <summary>
    /// Pinned so the collector cannot move the array while asynchronous playback reads it; the
    /// handle is allocated once and then reused.
    /// </summary>
    private static GCHandle _pin;
    private static bool _playing;

    [DllImport("winmm.dll")] private static extern bool PlaySound(nint sound, nint module, uint flags);
    [DllImport("user32.dll")] private static extern bool MessageBeep(uint type);

    /// <summary>Açıkken siren ses çıkarmadan çalıyor sayılır.</summary>
    public static bool Muted { get; set; }

    public static bool IsPlaying => _playing;

    public static void Start()
    {
        if (_playing) return;
        // A muted Start still marks the siren as playing, so Notify stays silent and unmuting
        // alone does not start the sound.
        if (Muted) { _playing = true; return; }

        if (!_pin.IsAllocated)
            _pin = GCHandle.Alloc(Wave, GCHandleType.Pinned);

        // If PlaySound fails, _playing stays false, so a later Start tries again.
        _playing = PlaySound(_pin.AddrOfPinnedObject(), nint.Zero,
            SND_ASYNC | SND_LOOP | SND_MEMORY | SND_NODEFAULT);
    }

    public static void Stop()
    {
        if (!_playing) return;
        // Ses, çalarken kapatılmış olabilir: döngü her durumda durdurulur.
        PlaySound(nint.Zero, nint.Zero, 0);
        _playing = false;
    }

    /// <summary>Siren çalmıyorsa ve ses kapalı değilse yalnızca sistem uyarı sesini çıkarır.</summary>
    public static void Notify()
    {
        if (!_playing && !Muted)
            MessageBeep(MB_ICONEXCLAMATION);
    }

    /// <summary>İki tonlu siren dalgası (16 bit mono PCM WAV) üretir, ~2,5 sn döngü.</summary>
    private static byte[] CreateWave()
    {
        const int rate = 22050;
        var samples = new List<short>();
        double[] tones = [950, 700, 950, 700];

        foreach (var freq in tones)
        {
            // Each tone lasts 0.45 s, which is 9922 samples at 22050 Hz.
            var count = (int)(rate * 0.45);
            for (var i = 0; i < count; i++)
            {
                var t = (double)i / rate;
                // yumuşak zarf (giriş/çıkış ~10 ms)
                var env = Math.Min(1.0, Math.Min(i, count - i) / (rate * 0.01));
                // Fundamental plus the second harmonic peak at 0.75; scaled by 0.8, that stays
                // within 0.6 of short.MaxValue, so the cast cannot overflow.
                var sample = Math.Sin(2 * Math.PI * freq * t) * 0.6
                           + Math.Sin(2 * Math.PI * freq * 2 * t) * 0.15;
                samples.Add((short)(sample * env * short.MaxValue * 0.8));
            }
            // 1764 silent samples (0.08 s) separate the tones. With the 8820-sample tail, the
            // total is 4 × 11686 + 8820 = 55564 samples, about 2.52 s.
            samples.AddRange(new short[(int)(rate * 0.08)]);
        }
        samples.AddRange(new short[(int)(rate * 0.4)]); // döngü sonu boşluğu

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // Two bytes per 16-bit mono sample: 111128 bytes for the total above.
        var dataSize = samples.Count * 2;
        w.Write("RIFF"u8.ToArray());
        // The RIFF size counts everything after this field: 36 bytes of header plus the data.
        w.Write(36 + dataSize);
        w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray());
        w.Write(16);
        w.Write((short)1);          // PCM
        w.Write((short)1);          // mono
        w.Write(rate);
        w.Write(rate * 2);          // byte/s
        w.Write((short)2);          // block align
        w.Write((short)16);         // bit
        w.Write("data"u8.ToArray());
        w.Write(dataSize);
        foreach (var s in samples)
            w.Write(s);
        w.Flush();

        return ms.ToArray();
    }
}
