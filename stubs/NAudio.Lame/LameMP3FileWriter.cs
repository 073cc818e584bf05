// Remplacement de NAudio.Lame (paquet non servi par NuGet ici) : un Stream qui encode en MP3 le PCM
// qu'on lui écrit, au moyen de la bibliothèque LAME du système (libmp3lame.dll sous Windows,
// libmp3lame.so.0 sous Linux, paquet Debian libmp3lame0). Seuls les membres qu'appelle
// AudioRecorder sont fournis : le constructeur (chemin, format, débit), Write, Flush, Dispose, Length.
using System.Runtime.InteropServices;
using NAudio.Dmo;
using NAudio.Wave;

namespace NAudio.Lame;

public class LameMP3FileWriter : Stream
{
    private readonly FileStream _output;
    private readonly WaveFormat _format;
    private readonly int _bytesPerSample;
    private IntPtr _lame;
    private byte[] _mp3Buffer = new byte[8192];

    static LameMP3FileWriter()
    {
        NativeLibrary.SetDllImportResolver(typeof(LameMP3FileWriter).Assembly, (name, assembly, path) =>
            name == Native.Library && OperatingSystem.IsLinux() && NativeLibrary.TryLoad("libmp3lame.so.0", out var handle)
                ? handle
                : IntPtr.Zero);
    }

    /// <summary>
    /// This stub's constructor takes no ID3 tag data, so the file gets no tag, unlike NAudio.Lame,
    /// whose constructor takes an optional ID3TagData and writes it.
    /// </summary>
    public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate)
    {
        var subFormat = format is WaveFormatExtensible extensible ? extensible.SubFormat : Guid.Empty;
        var isPcm16 = format.BitsPerSample == 16 &&
            (format.Encoding == WaveFormatEncoding.Pcm || subFormat == AudioMediaSubtypes.MEDIASUBTYPE_PCM);
        var isFloat = format.BitsPerSample == 32 &&
            (format.Encoding == WaveFormatEncoding.IeeeFloat || subFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        if (!(isPcm16 || isFloat) || format.Channels is < 1 or > 2)
        {
            throw new ArgumentException($"Format non pris en charge par l'encodeur MP3 : {format}", nameof(format));
        }

        _format = format;
        _bytesPerSample = format.BitsPerSample / 8;
        _lame = Native.lame_init();
        if (_lame == IntPtr.Zero)
        {
            throw new InvalidOperationException("Impossible d'initialiser LAME");
        }
        Native.lame_set_in_samplerate(_lame, format.SampleRate);
        Native.lame_set_num_channels(_lame, format.Channels);
        Native.lame_set_brate(_lame, bitRate);
        if (Native.lame_init_params(_lame) < 0)
        {
            Native.lame_close(_lame);
            throw new ArgumentException($"Paramètres refusés par LAME : {format}, {bitRate} kbps");
        }
        _output = new FileStream(outFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;

    /// <summary>
    /// Octets MP3 écrits jusqu'ici.
    /// </summary>
    public override long Length => _output.Length;

    public override long Position
    {
        get => _output.Position;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // In this stub, bytes past the last whole sample frame are dropped and not kept for the
        // next call, unlike NAudio.Lame, which gathers input in its own buffer, so a Write that
        // splits a frame loses nothing there.
        var frames = count / (_bytesPerSample * _format.Channels);
        if (frames == 0) return;
        // Taille maximale d'après la documentation de LAME : 1.25 * échantillons + 7200.
        var needed = frames * 5 / 4 + 7200;
        if (_mp3Buffer.Length < needed) _mp3Buffer = new byte[needed];

        int encoded;
        var pcm = buffer.AsSpan(offset, frames * _bytesPerSample * _format.Channels);
        if (_bytesPerSample == 2)
        {
            var samples = MemoryMarshal.Cast<byte, short>(pcm).ToArray();
            encoded = _format.Channels == 2
                ? Native.lame_encode_buffer_interleaved(_lame, samples, frames, _mp3Buffer, _mp3Buffer.Length)
                : Native.lame_encode_buffer(_lame, samples, samples, frames, _mp3Buffer, _mp3Buffer.Length);
        }
        else
        {
            var samples = MemoryMarshal.Cast<byte, float>(pcm).ToArray();
            encoded = _format.Channels == 2
                ? Native.lame_encode_buffer_interleaved_ieee_float(_lame, samples, frames, _mp3Buffer, _mp3Buffer.Length)
                : Native.lame_encode_buffer_ieee_float(_lame, samples, samples, frames, _mp3Buffer, _mp3Buffer.Length);
        }
        if (encoded < 0)
        {
            throw new IOException($"Erreur d'encodage LAME ({encoded})");
        }
        _output.Write(_mp3Buffer, 0, encoded);
    }

    public override void Flush() => _output.Flush();

    protected override void Dispose(bool disposing)
    {
        if (_lame != IntPtr.Zero)
        {
            // Vide les trames encore retenues par l'encodeur avant de fermer le fichier.
            var encoded = Native.lame_encode_flush(_lame, _mp3Buffer, _mp3Buffer.Length);
            if (encoded > 0) _output.Write(_mp3Buffer, 0, encoded);
            Native.lame_close(_lame);
            _lame = IntPtr.Zero;
            _output.Dispose();
        }
        base.Dispose(disposing);
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    private static class Native
    {
        public const string Library = "libmp3lame";

        [DllImport(Library)] public static extern IntPtr lame_init();
        [DllImport(Library)] public static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Library)] public static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Library)] public static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport(Library)] public static extern int lame_init_params(IntPtr gfp);
        [DllImport(Library)] public static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3buf, int size);
        [DllImport(Library)] public static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samples, byte[] mp3buf, int size);
        [DllImport(Library)] public static extern int lame_encode_buffer_ieee_float(IntPtr gfp, float[] left, float[] right, int samples, byte[] mp3buf, int size);
        [DllImport(Library)] public static extern int lame_encode_buffer_interleaved_ieee_float(IntPtr gfp, float[] pcm, int samples, byte[] mp3buf, int size);
        [DllImport(Library)] public static extern int lame_encode_flush(IntPtr gfp, byte[] mp3buf, int size);
        [DllImport(Library)] public static extern int lame_close(IntPtr gfp);
    }
}
