using System;
using System.Runtime.InteropServices;

namespace JalsaVel.Core
{
    internal sealed partial class WindowsMicrophoneRecorder
    {
        private const uint WhdrPrepared = 0x00000002u;

        /// <summary>
        /// Unprepares the header, closes the device and frees the header and the buffer. Each step
        /// clears its field, so a second call does nothing.
        /// </summary>
        private void Cleanup()
        {
            if (handle != IntPtr.Zero)
            {
                try
                {
                    // Reset hands a still queued buffer back before it is unprepared and freed.
                    waveInReset(handle);
                    if ((header.dwFlags & WhdrPrepared) != 0)
                        waveInUnprepareHeader(handle, headerMemory, (uint)Marshal.SizeOf<WaveHeader>());
                    waveInClose(handle);
                }
                catch
                {
                }
                handle = IntPtr.Zero;
            }

            if (headerMemory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(headerMemory);
                headerMemory = IntPtr.Zero;
            }
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }
        }
    }
}
