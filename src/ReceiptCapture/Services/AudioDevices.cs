/*
 * Builds the microphone choices offered to the user: the default entry first, then every active
 * capture endpoint that Windows Core Audio reports through NAudio.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace ReceiptCapture.Services;

public sealed record AudioDevice(string Id, string Name)
{
    public static readonly AudioDevice Default = new("", "Default microphone");
}

/// <summary>Lists recording inputs. An empty Id means "use the device Windows considers the default".</summary>
public static class AudioDevices
{
    public static List<AudioDevice> GetMicrophones()
    {
        // The default entry is added before enumerating, so the list is never empty, even when
        // enumeration throws.
        var result = new List<AudioDevice> { AudioDevice.Default };
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Active capture devices only — no point offering something that's switched off.
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                result.Add(new AudioDevice(device.ID, device.FriendlyName));
                // Each endpoint is disposed once its ID and name have been copied out.
                device.Dispose();
            }
        }
        catch (Exception)
        {
            // No audio stack, or it refused — the caller just gets the default entry.
        }
        return result;
    }
}
