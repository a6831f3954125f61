using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using LibAtrac9;

namespace Uncharted.Logic;

/// The game's own menu music: u1data/build/main/sound1/music/837_UCCMenuEdit.xvag (ATRAC9), or,
/// when that is missing, the snd0.at9 menu jingle. This module turns either into a 16-bit stereo
/// WAV with a smpl loop in the cache folder. It only reads the game folder; it never writes there.
public static class GameMusic {
    /// <summary>
    /// Part of the cache key, so raising it makes every cached WAV decode again.
    /// </summary>
    public const int Version = 1;

    /// The full game's menu theme.
    public const string MenuTheme = "837_UCCMenuEdit.xvag";

    /// <summary>
    /// Null when the menu theme is missing, which lets Source fall through to the jingle.
    /// </summary>
    public static string MenuThemeFile(string gameDir) {
        return File.Exists(Path.Combine(gameDir, "u1data", "build", "main", "sound1", "music", MenuTheme)) ? Path.Combine(gameDir, "u1data", "build", "main", "sound1", "music", MenuTheme) : null;
    }

    /// The menu jingle: a standard WAVE_FORMAT_EXTENSIBLE RIFF with an ATRAC9 block.
    public static string Snd0(string gameDir) {
        return File.Exists(Path.Combine(gameDir, "sce_sys", "snd0.at9")) ? Path.Combine(gameDir, "sce_sys", "snd0.at9") : null;
    }

    /// The menu theme from the first theme folder holding it, else the first own folder's jingle.
    public static string Source(IEnumerable<string> themeFolders, IEnumerable<string> ownFolders) {
        // Empty folder entries are skipped. Any theme folder's menu theme wins over every own
        // folder's jingle, and null comes back when neither exists.
        return themeFolders.Where(f => f.Length > 0).Select(MenuThemeFile).FirstOrDefault(p => p is not null) ?? ownFolders.Where(f => f.Length > 0).Select(Snd0).FirstOrDefault(p => p is not null);
    }

    /// The music as a WAV in the cache folder, decoded once per game file (checked against a tiny
    /// key file), every later launch reading the decoded WAV straight away. Null when the
    /// game's own file is missing.
    public static string MenuWav(string gameDir, string cacheDir) {
        string src = MenuThemeFile(gameDir);
        return src is null ? null : WavFrom(src, cacheDir);
    }

    public static string WavFrom(string src, string cacheDir) {
        FileInfo fi = new(src);
        // Version, full path, length and write time: a change to any of them makes the next launch
        // decode again.
        string key = $"{Version}|{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        string wav = Path.Combine(cacheDir, "music_menu.wav");
        string keyFile = Path.Combine(cacheDir, "music.key");
        try {
            // A missing or unreadable key file lands in the catch and leads to a fresh decode. A
            // matching key without the WAV decodes too.
            if (File.ReadAllText(keyFile) == key && File.Exists(wav)) {
                return wav;
            }
        } catch {
        }

        Directory.CreateDirectory(cacheDir);
        // The WAV is written before the key, so an interruption between the two leaves a stale key
        // and the next launch decodes again.
        Store.WriteAtomic(wav, Decode(File.ReadAllBytes(src)));
        Store.WriteAtomic(keyFile, key);
        return wav;
    }

    /// The music file's bytes as a WAV file's (16-bit stereo interleaved PCM, sample rate, exact
    /// sample count): a game .at9 itself, or an XVAG holding ATRAC9, decoded superframe by
    /// superframe with its four config bytes.
    public static byte[] Decode(byte[] x) {
        if (x.Length >= 12 && Encoding.ASCII.GetString(x, 0, 4) == "RIFF" && Encoding.ASCII.GetString(x, 8, 4) == "WAVE") {
            return DecodeAt9(x);
        }

        if (x.Length < 64 || Encoding.ASCII.GetString(x, 0, 4) != "XVAG") {
            throw new InvalidDataException("not an XVAG stream");
        }

        // inner is the header length. Chunks lie between offset 32 and inner, and the ATRAC9 data
        // runs from inner to the end of the file.
        int inner = BitConverter.ToInt32(x, 4), codec = 0, at9 = -1, rate = 48_000, samples = 0;
        byte[] config = null;
        int p = 32;
        while (p + 8 <= inner) {
            string tag = Encoding.ASCII.GetString(x, p, 4);
            int len = BitConverter.ToInt32(x, p + 4);
            // A zero, negative or overrunning chunk length ends the walk; whatever was found so
            // far is kept.
            if (len <= 0 || p + 8 + len > inner) {
                break;
            }

            if (tag == "fmat") {
                codec = BitConverter.ToInt32(x, p + 8);
                at9 = BitConverter.ToInt32(x, p + 12);
                samples = BitConverter.ToInt32(x, p + 16);
                rate = BitConverter.ToInt32(x, p + 28);
            } else if (tag == "a9in") {
                config = x.AsSpan(p + 16, 4).ToArray();
            }

            p += 8 + len;
        }

        // The ATRAC9 field must read 9 and codec must lie in 1..8.
        if (at9 != 9 || config is null || codec < 1 || codec > 8) {
            throw new InvalidDataException("not an ATRAC9 XVAG");
        }

        return Atrac9(x, inner, x.Length, config, rate, samples);
    }

    /// A standard RIFF: a WAVE_FORMAT_EXTENSIBLE fmt chunk with the ATRAC9 block and four config
    /// bytes, a fact chunk with the frame count, a data chunk of frames.
    private static byte[] DecodeAt9(byte[] x) {
        int rate = 48_000, samples = 0, data = -1, end = 0;
        byte[] config = null;
        int p = 12;
        while (p + 8 <= x.Length) {
            string tag = Encoding.ASCII.GetString(x, p, 4);
            int len = BitConverter.ToInt32(x, p + 4);
            // The 8L makes the bounds sum long, so a huge len cannot wrap past the check.
            if (len < 0 || p + 8L + len > x.Length) {
                break;
            }

            if (tag == "fmt " && len >= 48 && BitConverter.ToUInt16(x, p + 8) == 0xFFFE) {
                rate = BitConverter.ToInt32(x, p + 12);
                // The four config bytes sit at offset 44 of the fmt body; len >= 48 keeps them
                // inside the chunk.
                config = x.AsSpan(p + 8 + 44, 4).ToArray();
            } else if (tag == "fact" && len >= 4) {
                samples = BitConverter.ToInt32(x, p + 8);
            } else if (tag == "data") {
                data = p + 8;
                end = p + 8 + len;
            }

            // RIFF chunks are padded to an even length.
            p += 8 + len + (len & 1);
        }

        if (config is null || data < 0) {
            throw new InvalidDataException("not an ATRAC9 .at9");
        }

        return Atrac9(x, data, end, config, rate, samples);
    }

    private static byte[] Atrac9(byte[] x, int from, int to, byte[] config, int rate, int samples) {
        Atrac9Decoder dec = new();
        dec.Initialize(config);

        Atrac9Config cfg = dec.Config;
        int spf = cfg.SuperframeSamples, ch = cfg.ChannelCount;
        short[][] tmp = new short[ch][];
        for (int i = 0; i < ch; i++) {
            tmp[i] = new short[spf];
        }

        // Two shorts per stereo frame; with no count known, room for 1 << 20 shorts.
        List<short> pcm = new(samples > 0 ? samples * 2 : 1 << 20);
        byte[] one = new byte[cfg.SuperframeBytes];
        for (int f = from; f + cfg.SuperframeBytes <= to; f += cfg.SuperframeBytes) {
            Buffer.BlockCopy(x, f, one, 0, one.Length);
            try {
                dec.Decode(one, tmp);
            } catch (Exception) {
                for (int j = 0; j < ch; j++) {
                    Array.Clear(tmp[j]);
                }
            }

            for (int i = 0; i < spf; i++) {
                double l, r;
                // Channels 0 and 2 go left, 1 and 3 go right, at 0.6 and 0.4. For example, 10000
                // and 5000 give 6000 + 2000 = 8000.
                if (ch >= 4) {
                    l = 0.6 * tmp[0][i] + 0.4 * tmp[2][i];
                    r = 0.6 * tmp[1][i] + 0.4 * tmp[3][i];
                } else if (ch >= 2) {
                    l = tmp[0][i];
                    r = tmp[1][i];
                } else {
                    l = r = tmp[0][i];
                }

                pcm.Add((short)Math.Clamp(l, -32768, 32767));
                pcm.Add((short)Math.Clamp(r, -32768, 32767));
            }
        }

        int frames = pcm.Count / 2;
        // Decoding yields whole superframes. With 3 superframes of 1024 and a count of 3000, the
        // last 72 frames are cut. A larger count adds nothing.
        if (samples > 0 && samples < frames) {
            frames = samples;
            pcm.RemoveRange(frames * 2, pcm.Count - frames * 2);
        }

        return Wav(pcm, rate, frames);
    }

    /// A 16-bit stereo WAV (44-byte header) plus a smpl chunk with one loop running from the
    /// first frame to the last.
    private static byte[] Wav(List<short> pcm, int rate, int frames) {
        using MemoryStream h = new();
        BinaryWriter w = new(h);
        // smplLen is a 36-byte smpl header plus one 24-byte loop.
        int dataLen = pcm.Count * 2, smplLen = 60;
        w.Write("RIFF"u8);
        // 28 is "WAVE" (4) plus the fmt chunk (24). Data and smpl each add an 8-byte header.
        w.Write(28 + 8 + dataLen + 8 + smplLen);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write((short)2);
        w.Write(rate);
        // Bytes per second is rate × 2 channels × 2 bytes; 48000 gives 192000. Block align is 4.
        w.Write(rate * 4);
        w.Write((short)4);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(dataLen);
        foreach (short s in pcm) {
            w.Write(s);
        }

        w.Write("smpl"u8);
        w.Write(smplLen);
        w.Write(0);
        w.Write(0);
        // The sample period is in nanoseconds; 48000 Hz gives 20833.
        w.Write(1_000_000_000 / rate);
        // 60 is the MIDI unity note. Pitch fraction and SMPTE fields follow as 0.
        w.Write(60);
        w.Write(0);
        w.Write(0);
        w.Write(0);
        // One loop, then no sampler data.
        w.Write(1);
        w.Write(0);
        // Loop cue id 0 and type 0 (forward), starting at frame 0.
        w.Write(0);
        w.Write(0);
        w.Write(0);
        w.Write(frames - 1);
        w.Write(0);
        // A play count of 0 loops endlessly.
        w.Write(0);
        w.Flush();
        return h.ToArray();
    }
}
