// Stand-in for the Windows DirectSound device (Microsoft.DirectX.DirectSound): it makes no sound.
// The Device keeps, in order, each play it was asked for, so that a run can show what was played.
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace Microsoft.DirectX.DirectSound
{
    public enum BufferPlayFlags
    {
        Default = 0
    }

    public class Device
    {
        /// <summary>
        /// The file and the volume (hundredths of a dB, 0 full, -10000 silent) of each play.
        /// </summary>
        public List<(string Filename, int Volume)> Plays { get; } = new List<(string Filename, int Volume)>();
    }

    public class BufferDescription : IDisposable
    {
        public bool GlobalFocus { get; set; }
        public bool ControlVolume { get; set; }

        public void Dispose() {}
    }

    public class SecondaryBuffer : IDisposable
    {
        private readonly string _filename;
        private readonly Device _device;

        /// <summary>
        /// Reads the WAV file's header, so a file that is no WAV throws.
        /// </summary>
        public SecondaryBuffer(string filename, BufferDescription description, Device device)
        {
            using (new WaveFileReader(filename)) {}
            _filename = filename;
            _device = device;
        }

        public int Volume { get; set; }

        public void Play(int priority, BufferPlayFlags flags)
        {
            lock (_device.Plays)
                _device.Plays.Add((_filename, Volume));
        }

        public void Stop() {}

        public void SetCurrentPosition(int position) {}

        public void Dispose() {}
    }
}
