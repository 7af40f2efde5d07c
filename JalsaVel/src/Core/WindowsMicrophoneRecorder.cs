/*
 * Records one fixed-length block of 16-bit mono PCM from the default Windows input device through
 * the WinMM waveIn API and returns it as floats. Start opens the device, allocates a single native
 * buffer sized for the requested seconds, prepares and queues one header, and starts capture.
 * Because only one buffer is queued, audio beyond that length is not kept. MeasureRecentPeak can
 * be polled while capture runs. StopAndGetSamples or Dispose ends capture and then calls Cleanup.
 */
using System;
using System.Runtime.InteropServices;

namespace JalsaVel.Core
{
    /// <summary>
    /// Native Windows WaveIn recorder for 16-bit PCM mono capture.
    /// </summary>
    internal sealed partial class WindowsMicrophoneRecorder : IDisposable
    {
        /// <summary>
        /// WAVE_MAPPER lets Windows pick the input device.
        /// </summary>
        private const uint WaveMapper = 0xFFFF_FFFFu;
        /// <summary>
        /// With no callback, completion is never signalled, so the code reads the header and the
        /// device position instead.
        /// </summary>
        private const uint CallbackNull = 0x00000000u;
        private const uint WhdrDone = 0x00000001u;
        /// <summary>
        /// TIME_BYTES asks waveInGetPosition for the position as a byte offset.
        /// </summary>
        private const uint TimeBytes = 0x00000004u;

        private IntPtr handle;
        private IntPtr buffer;
        // The driver writes status and byte counts into the header for as long as it holds the
        // buffer, so the header lives in native memory that the garbage collector never moves.
        private IntPtr headerMemory;
        /// <summary>
        /// Each access copies the whole struct across native memory, so reads see the driver's
        /// latest fields. The setter overwrites every field, including flags the driver set.
        /// </summary>
        private WaveHeader header
        {
            get => headerMemory == IntPtr.Zero ? default : Marshal.PtrToStructure<WaveHeader>(headerMemory);
            set => Marshal.StructureToPtr(value, headerMemory, false);
        }
        private bool started;

        private readonly int sampleRate;
        private readonly int seconds;

        /// <summary>
        /// Field order and sizes match the native WAVEFORMATEX that waveInOpen reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormatEx
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// Matches the native WAVEHDR; the IntPtr fields take the pointer size of the running
        /// process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// MMTIME holds a union after wType. For TIME_BYTES only cb is filled, and pad brings the
        /// struct up to the native size that is passed in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MmTime
        {
            public uint wType;
            public uint cb;
            public uint pad;
        }

        [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
        private static extern int waveInOpen(out IntPtr hWaveIn, uint uDeviceID, ref WaveFormatEx format, IntPtr callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
        private static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr header, uint size);

        [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
        private static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr header, uint size);

        [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
        private static extern int waveInAddBuffer(IntPtr hWaveIn, IntPtr header, uint size);

        [DllImport("winmm.dll", EntryPoint = "waveInStart")]
        private static extern int waveInStart(IntPtr hWaveIn);

        [DllImport("winmm.dll", EntryPoint = "waveInStop")]
        private static extern int waveInStop(IntPtr hWaveIn);

        [DllImport("winmm.dll", EntryPoint = "waveInReset")]
        private static extern int waveInReset(IntPtr hWaveIn);

        [DllImport("winmm.dll", EntryPoint = "waveInClose")]
        private static extern int waveInClose(IntPtr hWaveIn);

        [DllImport("winmm.dll", EntryPoint = "waveInGetPosition")]
        private static extern int waveInGetPosition(IntPtr hWaveIn, ref MmTime time, uint size);

        internal bool IsRunning => started;
        internal int SampleRate => sampleRate;

        internal int BytesRecorded => (int)header.dwBytesRecorded;

        internal WindowsMicrophoneRecorder(int sampleRate, int seconds)
        {
            // Out-of-range arguments are raised rather than rejected, for example 0 Hz becomes
            // 8000 Hz and 0 seconds becomes 1.
            this.sampleRate = Math.Max(8000, sampleRate);
            this.seconds = Math.Max(1, seconds);
        }

        internal void Start()
        {
            if (started)
                return;

            // For 16-bit mono, the block is 1 channel × 2 bytes, and the byte rate is sampleRate ×
            // 2, so 16000 Hz gives 32000 bytes per second.
            var format = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = 1,
                nSamplesPerSec = (uint)sampleRate,
                wBitsPerSample = 16,
                nBlockAlign = 2,
                nAvgBytesPerSec = (uint)(sampleRate * 2),
                cbSize = 0
            };

            int result = waveInOpen(out handle, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, CallbackNull);
            if (result != 0 || handle == IntPtr.Zero)
                throw new InvalidOperationException($"Windows-Mikrofon konnte nicht geöffnet werden (WinMM {result}).");

            // Checked arithmetic throws on overflow instead of wrapping to a wrong size. Example:
            // 44100 Hz × 5 s × 2 = 441000 bytes.
            int bufferSize = checked(sampleRate * seconds * 2);
            buffer = Marshal.AllocHGlobal(bufferSize);
            headerMemory = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
            header = new WaveHeader
            {
                lpData = buffer,
                dwBufferLength = (uint)bufferSize
            };

            uint headerSize = (uint)Marshal.SizeOf<WaveHeader>();
            // The header must be prepared before it is queued, and it must stay at this native
            // address until it is unprepared.
            result = waveInPrepareHeader(handle, headerMemory, headerSize);
            if (result != 0)
                throw new InvalidOperationException($"Mikrofonpuffer konnte nicht vorbereitet werden (WinMM {result}).");

            result = waveInAddBuffer(handle, headerMemory, headerSize);
            if (result != 0)
                throw new InvalidOperationException($"Mikrofonpuffer konnte nicht aktiviert werden (WinMM {result}).");

            result = waveInStart(handle);
            if (result != 0)
                throw new InvalidOperationException($"Windows-Aufnahme konnte nicht gestartet werden (WinMM {result}).");

            // Set only after every WinMM step has succeeded, so IsRunning never reports a device
            // that failed to start.
            started = true;
        }

        internal float[] StopAndGetSamples()
        {
            // With no open device there is nothing to stop or read.
            if (handle == IntPtr.Zero)
                return Array.Empty<float>();

            try
            {
                waveInStop(handle);
                // waveInReset returns the queued buffer to the application, and dwBytesRecorded
                // then holds what was captured so far.
                waveInReset(handle);
                started = false;

                // Clamped to the buffer length so the copy never reads past the allocation.
                int length = Math.Max(0, Math.Min((int)header.dwBytesRecorded, (int)header.dwBufferLength));
                if (length < 2)
                    return Array.Empty<float>();

                byte[] raw = new byte[length];
                Marshal.Copy(buffer, raw, 0, length);

                // An odd trailing byte is dropped. Example: bytes 0x00 0x80 form 0x8000 = −32768,
                // which gives −1.0, and bytes 0xFF 0x7F give 32767, about 0.99997.
                int sampleCount = length / 2;
                float[] samples = new float[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    short value = (short)(raw[i * 2] | (raw[i * 2 + 1] << 8));
                    samples[i] = value / 32768f;
                }

                return samples;
            }
            finally
            {
                // Runs on every exit path, including the early empty return and any copy failure.
                Cleanup();
            }
        }

        /// <summary>
        /// Returns the peak amplitude of the most recently written 4 KB of the active
        /// capture buffer.
        /// </summary>
        internal float MeasureRecentPeak()
        {
            if (!started || buffer == IntPtr.Zero)
                return 0f;

            // dwBytesRecorded is non-zero only once the driver has finished the buffer, at which
            // point the tail of the full buffer is measured.
            int recorded = (int)header.dwBytesRecorded;
            if (recorded == 0)
            {
                // The byte count in the header is only set when the buffer completes, so the
                // device position is used while the buffer is still being filled.
                var time = new MmTime { wType = TimeBytes };
                if (waveInGetPosition(handle, ref time, (uint)Marshal.SizeOf<MmTime>()) == 0 && time.wType == TimeBytes)
                    recorded = (int)(Math.Min(time.cb, (uint)int.MaxValue) & ~1u);
            }

            int total = Math.Max(0, Math.Min(recorded, (int)header.dwBufferLength));
            // 4096 bytes is 2048 samples, about 128 ms at 16000 Hz.
            int length = Math.Min(total, 4096);
            if (length < 2)
                return 0f;

            byte[] raw = new byte[length];
            // Copies the window that ends at the current write position, so the newest audio is
            // measured.
            Marshal.Copy(IntPtr.Add(buffer, total - length), raw, 0, length);

            float peak = 0f;
            for (int i = 0; i + 1 < raw.Length; i += 2)
            {
                // −32768 produces an amplitude of exactly 1.0, the largest possible peak.
                short value = unchecked((short)(raw[i] | (raw[i + 1] << 8)));
                float amplitude = Math.Abs(value / 32768f);
                if (amplitude > peak)
                    peak = amplitude;
            }

            return peak;
        }

        public void Dispose()
        {
            try
            {
                // Reset is attempted only while capture runs, and any exception it throws is
                // swallowed so Cleanup still runs.
                if (started)
                    waveInReset(handle);
            }
            catch
            {
            }

            started = false;
            Cleanup();
        }
    }
}
