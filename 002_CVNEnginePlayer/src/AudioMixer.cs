/*
 * Plays game sound on named channels by decoding .ogg, .mp3 and .wav files to float samples and
 * streaming them into XNA dynamic sound instances. Play, Stop, SetVolume and Sync change
 * per-channel state: a current track, a queue of file specs, a remembered loop list and a list of
 * tracks fading out or playing side by side. Update must be called every frame: it advances volume
 * fades and track envelopes, converts decoded chunks to 16-bit PCM and submits them. When a track
 * ends, Update starts the next queued spec, refilling the queue from the loop list first. A spec
 * may carry "<from X to Y loop Z>" options ahead of the file name, which wrap the decoder in a
 * PartialSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Audio;
using CVNEngine.Runtime;
using CVNEngine.Script;

namespace CVNEngine.Player;

/// <summary>
/// Named audio channels, each with an optional fade-out buffer for the old source.
/// Plays .ogg (NVorbis), .mp3 (NLayer) and .wav.
/// </summary>
public sealed class AudioMixer : IDisposable
{
    /// <summary>
    /// Maps a file name to a playable path; a null result makes Open log the name and skip that
    /// file.
    /// </summary>
    private readonly Func<string, string?> _resolve;
    /// <summary>Volume of the mixer a channel belongs to, as a multiplier.</summary>
    private readonly Func<string, float> _mixerVolume;
    /// <summary>
    /// Channels are created on first use by Get and are only removed when the mixer is disposed.
    /// </summary>
    private readonly Dictionary<string, Chan> _chans = new();
    /// <summary>
    /// Each submitted buffer holds 50 ms of audio; at 44100 Hz stereo that is 2205 frames, or 4410
    /// samples.
    /// </summary>
    private const int ChunkMs = 50;

    /// <summary>
    /// Both callbacks are stored and are only called later, by Open and Update.
    /// </summary>
    public AudioMixer(Func<string, string?> resolve, Func<string, float> mixerVolume)
    {
        _resolve = resolve;
        _mixerVolume = mixerVolume;
    }

    sealed class Chan : IDisposable
    {
        public AudioChannel? Info;
        public float Volume = 1f;       // 0..1
        /// <summary>
        /// Volume moves from VolFrom to VolTo over VolLen seconds, with VolT as the elapsed time; a
        /// VolLen of 0 means no fade is running.
        /// </summary>
        public float VolFrom = 1f, VolTo = 1f, VolT, VolLen; // fade between volumes
        /// <summary>Channel-local volume multiplier (the channel's own default volume).</summary>
        public float RelVolume = 1f;
        /// <summary>
        /// The single sequential track; on Multi channels Play never sets it, and every track lives
        /// in Others instead.
        /// </summary>
        public Track? Current;
        /// <summary>
        /// Play fills this when a loop is requested, so Looping can report it and Update can
        /// restart it once the queue runs dry.
        /// </summary>
        public List<string>? LoopFiles;  // remembered for state
        public readonly List<Track> Others = [];       // fading-out or multi-channel sources
        public readonly Queue<string> Queue = new();

        public void Dispose()
        {
            Current?.Dispose();
            foreach (var o in Others) o.Dispose();
        }
    }

    sealed class Track : IDisposable
    {
        public IPcmSource Src = null!;
        public DynamicSoundEffectInstance Inst = null!;
        /// <summary>
        /// Level moves toward Target at Rate per second; a fade-out to 0 ends the track.
        /// </summary>
        public float Level = 1f;        // 0..1: fade envelope
        public float Target = 1f, Rate; // rate per second
        public bool Ended;
        /// <summary>
        /// Once the decoder returns nothing, no more chunks are submitted and the track ends when
        /// the queued buffers have played.
        /// </summary>
        public bool Draining;           // source ended, buffer playing out
        public string File = "";

        public void Dispose()
        {
            // Errors from stopping the instance are ignored so that the decoder is still disposed.
            try { Inst.Stop(); Inst.Dispose(); } catch (Exception) { }
            Src.Dispose();
        }
    }

    private Chan Get(AudioChannel info)
    {
        // The channel description is refreshed on every call, so the latest mixer name and Multi
        // flag are used.
        if (!_chans.TryGetValue(info.Name, out var c))
            _chans[info.Name] = c = new Chan { Info = info };
        c.Info = info;
        return c;
    }

    public void Play(PlayEffect p)
    {
        var c = Get(p.Channel);
        c.RelVolume = (float)p.Volume;

        // Every file is opened as its own track and they all play at once.
        if (p.Channel.Multi)
        {
            foreach (var f in p.Files)
            {
                var t = Open(f, (float)(p.FadeIn ?? 0));
                if (t != null) c.Others.Add(t);
            }
            return;
        }

        // With Queue set, the files wait behind the running track instead of cutting it off; the
        // loop list is replaced only when Loop is set.
        if (p.Queue && c.Current != null && !c.Current.Ended)
        {
            foreach (var f in p.Files) c.Queue.Enqueue(f);
            if (p.Loop) c.LoopFiles = p.Files.ToList();
            return;
        }

        // The old track keeps playing in Others while it fades, so it overlaps the new one.
        FadeAway(c, (float)(p.FadeOut ?? 0));
        c.Queue.Clear();
        foreach (var f in p.Files.Skip(1)) c.Queue.Enqueue(f);
        c.LoopFiles = p.Loop ? p.Files.ToList() : null;
        if (p.Files.Count > 0)
            c.Current = Open(p.Files[0], (float)(p.FadeIn ?? 0));
    }

    public void Stop(string channel, double? fadeout)
    {
        if (!_chans.TryGetValue(channel, out var c)) return;
        c.Queue.Clear(); c.LoopFiles = null;
        FadeAway(c, (float)(fadeout ?? 0));
        // On a non-Multi channel, Others holds only tracks that are already fading, so only Multi
        // channels fade them here.
        if (c.Info!.Multi) foreach (var o in c.Others) Fade(o, (float)(fadeout ?? 0));
    }

    public void StopAll()
    {
        foreach (var name in _chans.Keys.ToList()) Stop(name, null);
    }

    public void SetVolume(string channel, double volume, double delay)
    {
        if (!_chans.TryGetValue(channel, out var c)) return;
        // Example: volume 1 to 0.2 over 2 s passes 0.6 after 1 s of Update calls.
        c.VolFrom = c.Volume; c.VolTo = (float)volume; c.VolT = 0; c.VolLen = (float)delay;
        // With no delay VolLen is 0 or less, so Update never interpolates and the value applies at
        // once.
        if (delay <= 0) c.Volume = c.VolTo;
    }

    public IReadOnlyList<string>? Looping(string channel)
        => _chans.TryGetValue(channel, out var c) ? c.LoopFiles : null;

    /// <summary>Brings the channels in line with a saved playing state.</summary>
    public void Sync(IReadOnlyDictionary<string, ChannelPlaying> state, Func<string, AudioChannel?> info)
    {
        // Stop loops not in state.
        foreach (var (name, c) in _chans)
            if (c.LoopFiles != null && !state.ContainsKey(name))
                Stop(name, 0.5);
        // A channel is restarted only when it is not looping the saved file list; a matching loop
        // keeps playing without a restart.
        foreach (var (name, s) in state)
        {
            var loop = Looping(name);
            if (loop == null || !loop.SequenceEqual(s.Files))
            {
                // Names with no known channel description are skipped.
                if (info(name) is { } ch)
                    Play(new PlayEffect(ch, s.Files, 0.5, 0.5, s.Loop, s.Volume, false));
            }
        }
    }

    private void FadeAway(Chan c, float seconds)
    {
        if (c.Current == null) return;
        Fade(c.Current, seconds);
        c.Others.Add(c.Current);
        c.Current = null;
    }

    private static void Fade(Track t, float seconds)
    {
        // A zero fade ends the track at once, and Update disposes it on its next pass without
        // playing out its buffers.
        if (seconds <= 0) { t.Ended = true; return; }
        // Example: from level 1 over 2 s the rate is 0.5 per second, about 0.0083 per frame at 60
        // fps.
        t.Target = 0; t.Rate = t.Level / seconds;
    }

    /// <summary>Call once per frame: advances fades and feeds decoders.</summary>
    public void Update(float dt)
    {
        foreach (var c in _chans.Values)
        {
            if (c.VolLen > 0 && c.VolT < c.VolLen)
            {
                c.VolT += dt;
                c.Volume = c.VolFrom + (c.VolTo - c.VolFrom) * Math.Min(1, c.VolT / c.VolLen);
            }
            // The final gain multiplies the mixer volume, the channel's faded volume and its own
            // default volume.
            var mix = _mixerVolume(c.Info!.Mixer) * c.Volume * c.RelVolume;

            if (c.Current != null)
            {
                Pump(c.Current, mix, dt);
                if (c.Current.Ended)
                {
                    c.Current.Dispose();
                    c.Current = null;
                    // Queued next = the looping queue refilled, or clear.
                    if (c.Queue.Count == 0 && c.LoopFiles != null)
                        foreach (var f in c.LoopFiles) c.Queue.Enqueue(LoopSpec(f));
                    // Open returns null for missing or unreadable files, so specs are dequeued
                    // until one opens or the queue is empty.
                    while (c.Current == null && c.Queue.Count > 0)
                        c.Current = Open(c.Queue.Dequeue(), 0);
                }
            }
            // Iterating backwards lets ended tracks be removed without skipping the next entry.
            for (int i = c.Others.Count - 1; i >= 0; i--)
            {
                var o = c.Others[i];
                Pump(o, mix, dt);
                if (o.Ended) { o.Dispose(); c.Others.RemoveAt(i); }
            }
        }
    }

    /// <summary>The spec a loop repeats with: "&lt;loop X&gt;name" starts again
    /// at X (as "from X"); other specs repeat as they are.</summary>
    private static string LoopSpec(string spec)
    {
        // Example: "<from 5 loop 30>bgm.ogg" becomes "<from 30>bgm.ogg", and "<loop 12>x.ogg"
        // becomes "<from 12>x.ogg".
        if (!spec.StartsWith('<')) return spec;
        int end = spec.IndexOf('>');
        if (end <= 0) return spec;
        var args = spec.Substring(1, end - 1).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        int li = args.IndexOf("loop");
        // Without a value after "loop", the spec repeats unchanged, from its original start.
        if (li < 0 || li + 1 >= args.Count) return spec; // "<loop>" alone = whole file
        string start = args[li + 1];
        args.RemoveRange(li, 2);
        int fi = args.IndexOf("from");
        // Any existing "from" is overwritten; otherwise "from" is put first, and other options
        // such as "to" are kept.
        if (fi >= 0 && fi + 1 < args.Count) args[fi + 1] = start;
        else args.InsertRange(0, ["from", start]);
        return "<" + string.Join(' ', args) + ">" + spec[(end + 1)..];
    }

    private static void Pump(Track t, float vol, float dt)
    {
        if (t.Ended) return;
        if (t.Level != t.Target)
        {
            // The step is clamped so that Level never overshoots Target.
            t.Level = t.Target > t.Level ? Math.Min(t.Target, t.Level + t.Rate * dt)
                                         : Math.Max(t.Target, t.Level - t.Rate * dt);
            if (t.Level <= 0 && t.Target <= 0) { t.Ended = true; return; }
        }
        t.Inst.Volume = Math.Clamp(vol * t.Level, 0, 1);

        if (!t.Draining)
        {
            // Up to three 50 ms buffers are kept queued, roughly 150 ms ahead of playback.
            while (t.Inst.PendingBufferCount < 3)
            {
                int frames = t.Src.SampleRate * ChunkMs / 1000;
                var buf = new float[frames * t.Src.Channels];
                int read = t.Src.Read(buf);
                if (read <= 0) { t.Draining = true; break; }
                var bytes = new byte[read * 2];
                for (int i = 0; i < read; i++)
                {
                    // Samples are scaled to signed 16-bit and clamped so that values beyond 1
                    // don't wrap; 0.5 becomes 16383, written low byte first.
                    short s = (short)Math.Clamp((int)(buf[i] * 32767), short.MinValue, short.MaxValue);
                    bytes[i * 2] = (byte)s; bytes[i * 2 + 1] = (byte)(s >> 8);
                }
                t.Inst.SubmitBuffer(bytes);
            }
        }
        else
        {
            if (t.Inst.PendingBufferCount == 0) t.Ended = true;
            return;
        }

        // Playback starts once the first buffers are submitted and resumes if the instance has
        // stopped.
        if (t.Inst.State != SoundState.Playing) t.Inst.Play();
    }

    private Track? Open(string spec, float fadeIn)
    {
        // from is the start time, to the end time (-1 means end of file), and loopAt the loop point
        // (-1 means none).
        double from = 0, to = -1, loopAt = -1;
        string file = spec;
        if (spec.StartsWith('<'))
        {
            int end = spec.IndexOf('>');
            if (end > 0)
            {
                var opts = spec.Substring(1, end - 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i + 1 < opts.Length; i += 2)
                {
                    // A value that doesn't parse leaves v at 0; unknown keys and a trailing key
                    // without a value are ignored.
                    double.TryParse(opts[i + 1], System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out double v);
                    switch (opts[i])
                    {
                        case "from": from = v; break;
                        case "to": to = v; break;
                        case "loop": loopAt = v; break;
                    }
                }
                // The file name is whatever follows the closing bracket; a spec without one is
                // used whole as the name.
                file = spec[(end + 1)..];
            }
        }
        var path = _resolve(file);
        if (path == null) { Console.Error.WriteLine($"sound file not found: {file}"); return null; }
        IPcmSource? src = null;
        try
        {
            // The decoder is chosen only by the extension, compared in lower case.
            src = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".ogg" => new VorbisSource(path),
                ".mp3" => new Mp3Source(path),
                ".wav" => new WavSource(path),
                var e => throw new NotSupportedException(
                    $"{e} files can't be played yet (use .ogg, .mp3 or .wav)"),
            };
            // A plain file is read directly; any range or loop option wraps it.
            if (from > 0 || to > 0 || loopAt >= 0)
                src = new PartialSource(src, from, to, loopAt);
            var inst = new DynamicSoundEffectInstance(src.SampleRate,
                src.Channels == 1 ? AudioChannels.Mono : AudioChannels.Stereo);
            var t = new Track { Src = src, Inst = inst, File = spec };
            // A fade-in starts silent and rises at 1/fadeIn per second, reaching full level after
            // fadeIn seconds.
            if (fadeIn > 0) { t.Level = 0; t.Target = 1; t.Rate = 1f / fadeIn; }
            return t;
        }
        catch (Exception e)
        {
            // The opened source is closed, or its file handle and decoder stay open.
            src?.Dispose();
            Console.Error.WriteLine($"can't play {file}: {e.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        foreach (var c in _chans.Values) c.Dispose();
        _chans.Clear();
    }
}

/// <summary>A decoded sound file: interleaved float samples, read in order, with a seekable position in seconds.</summary>
internal interface IPcmSource : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    /// <summary>Fills <paramref name="buf"/> from the current position; returns how many samples it wrote, 0 at the end.</summary>
    int Read(float[] buf);
    double Position { get; set; }
}

/// <summary>Ogg Vorbis via NVorbis.</summary>
internal sealed class VorbisSource : IPcmSource
{
    private readonly NVorbis.VorbisReader _reader;
    public VorbisSource(string path) => _reader = new NVorbis.VorbisReader(path);
    public int SampleRate => _reader.SampleRate;
    public int Channels => _reader.Channels;
    /// <summary>
    /// Returns the count of samples the reader wrote, 0 when the stream is exhausted.
    /// </summary>
    public int Read(float[] buf) => _reader.ReadSamples(buf, 0, buf.Length);
    public double Position { get => _reader.TimePosition.TotalSeconds; set => _reader.TimePosition = TimeSpan.FromSeconds(value); }
    public void Dispose() => _reader.Dispose();
}

/// <summary>MP3 via NLayer.</summary>
internal sealed class Mp3Source : IPcmSource
{
    private readonly NLayer.MpegFile _mpeg;
    public Mp3Source(string path) => _mpeg = new NLayer.MpegFile(path);
    public int SampleRate => _mpeg.SampleRate;
    public int Channels => _mpeg.Channels;
    public int Read(float[] buf) => _mpeg.ReadSamples(buf, 0, buf.Length);
    public double Position { get => _mpeg.Time.TotalSeconds; set => _mpeg.Time = TimeSpan.FromSeconds(value); }
    public void Dispose() => _mpeg.Dispose();
}

/// <summary>PCM WAV (8/16/24/32-bit integer or 32-bit float, any chunk layout).</summary>
internal sealed class WavSource : IPcmSource
{
    private readonly float[] _data;
    private int _pos;
    public int SampleRate { get; }
    public int Channels { get; }
    public WavSource(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a WAV file");
        r.ReadInt32();
        if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAV file");
        int format = 1, bits = 16;
        byte[]? raw = null;
        // A chunk header needs 8 bytes, so trailing bytes shorter than that are ignored.
        while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
        {
            string id = new string(r.ReadChars(4));
            int size = r.ReadInt32();
            if (id == "fmt ")
            {
                format = r.ReadInt16();
                Channels = r.ReadInt16();
                SampleRate = r.ReadInt32();
                // Byte rate and block alignment are read past without being used.
                r.ReadInt32(); r.ReadInt16();
                bits = r.ReadInt16();
                // Extra format bytes are kept only for the extensible-format check below.
                byte[] ext = size > 16 ? r.ReadBytes(size - 16) : [];
                // An extensible-format file names its real format (1 PCM, 3 float) at the start of
                // its sub-format GUID.
                if (format == unchecked((short)0xFFFE) && size >= 26) format = BitConverter.ToInt16(ext, 8);
            }
            // An odd-sized chunk is followed by a pad byte.
            else if (id == "data") { raw = r.ReadBytes(size); r.ReadBytes(size & 1); }
            else r.ReadBytes(size + (size & 1));
        }
        if (raw == null) throw new InvalidDataException("WAV has no data");
        int bps = bits / 8;
        // A trailing partial sample is dropped; for example, 7 bytes at 16-bit give 3 samples.
        int n = raw.Length / bps;
        _data = new float[n];
        for (int i = 0; i < n; i++)
        {
            int o = i * bps;
            // 8-bit data is unsigned around 128; the other integer widths are signed.
            _data[i] = format == 3 && bits == 32
                ? BitConverter.ToSingle(raw, o)
                : bits switch
                {
                    8 => (raw[o] - 128) / 128f,
                    16 => BitConverter.ToInt16(raw, o) / 32768f,
                    24 => ((raw[o] | (raw[o + 1] << 8) | (raw[o + 2] << 16)) << 8 >> 8) / 8388608f,
                    32 => BitConverter.ToInt32(raw, o) / (float)int.MaxValue,
                    _ => 0f,
                };
        }
    }
    public int Read(float[] buf)
    {
        // Copies at most what remains, so the final read is short and later reads return 0.
        int n = Math.Min(buf.Length, _data.Length - _pos);
        Array.Copy(_data, _pos, buf, 0, n);
        _pos += n;
        return n;
    }
    public double Position
    {
        get => (double)_pos / (SampleRate * Channels);
        // The position is rounded down to a whole frame; 1.5 s at 44100 Hz stereo gives sample
        // 132300.
        set => _pos = Math.Clamp((int)(value * SampleRate) * Channels, 0, _data.Length);
    }
    public void Dispose() { }
}

/// <summary>Plays a source from one time to another.</summary>
internal sealed class PartialSource : IPcmSource
{
    private readonly IPcmSource _src;
    private readonly double _to, _loopAt;
    private long _left;
    public PartialSource(IPcmSource src, double from, double to, double loopAt)
    {
        _src = src; _to = to; _loopAt = loopAt;
        if (from > 0) _src.Position = from;
        // Example: from 5 to 10 at 44100 Hz stereo allows 441000 samples; without an end time the
        // count is effectively unlimited.
        _left = to > 0 ? (long)((to - from) * src.SampleRate) * src.Channels : long.MaxValue;
    }
    public int SampleRate => _src.SampleRate;
    public int Channels => _src.Channels;
    public int Read(float[] buf)
    {
        if (_left <= 0) return 0;
        int n = _src.Read(buf);
        // A full buffer is decoded, but only the part that fits before the end time is counted.
        if (n > _left) n = (int)_left;
        _left -= n;
        return n;
    }
    public double Position { get => _src.Position; set => _src.Position = value; }
    public void Dispose() => _src.Dispose();
}
