// Remplacement de NAudio.WinForms (paquet non servi par NuGet ici) : seuls les membres statiques
// qu'appelle StreamEditorWindow (DeviceCount, GetCapabilities) sont fournis, en passant la main
// à NAudio.WinMM (WaveInEvent, WaveInterop), qui interroge winmm.dll sous Windows.
using System.Runtime.InteropServices;

namespace NAudio.Wave;

/// <summary>
/// Périphériques d'entrée MME.
/// </summary>
public static class WaveIn
{
    public static int DeviceCount => WaveInEvent.DeviceCount;

    public static WaveInCapabilities GetCapabilities(int devNumber) => WaveInEvent.GetCapabilities(devNumber);
}

/// <summary>
/// Périphériques de sortie MME.
/// </summary>
public static class WaveOut
{
    public static int DeviceCount => WaveInterop.waveOutGetNumDevs();

    public static WaveOutCapabilities GetCapabilities(int devNumber)
    {
        var caps = new WaveOutCapabilities();
        MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)devNumber, out caps, Marshal.SizeOf(caps)), "waveOutGetDevCaps");
        return caps;
    }
}
