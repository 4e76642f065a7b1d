/*
 * Plays one WAV file through a DirectSound secondary buffer for live triggering. Initialize stores
 * the device and loads the file into a new buffer. Play then restarts that buffer from its
 * beginning, assigning Filename reloads it on the stored device, and Dispose releases the buffer.
 */
using System;
using Microsoft.DirectX.DirectSound;

namespace Tordevex.Sounds
{
    public class Sample : IDisposable
    {
        private SecondaryBuffer _buffer;
        private Device _device;
        private string _filename;
        private BufferPlayFlags _playFlags;
        private bool _needToSetVolume;

        public Sample(String filename)
        {
            _filename = filename;
        }

        public SecondaryBuffer BufferObject
        {
            get { return _buffer; }
        }
        
        public String Filename
        {
            get
            {
                return _filename;
            }
            set 
            {
                _filename = value;
                // Reloads at once using the device from the last Initialize. Before any
                // Initialize, that device is null.
                Initialize(_device);
            }
        }
        
        ///<exception cref="Exception"><c>Exception</c>.</exception>
        public void Initialize(Device device)
        {
            _device = device;
            _playFlags = BufferPlayFlags.Default;
            LoadSound();
        }

        ///<exception cref="Exception"><c>Exception</c>.</exception>
        private void LoadSound()
        {
            using(var bufferDescription = new BufferDescription())
            {
                bufferDescription.GlobalFocus = true;

                // Any earlier buffer is released before a new one is created, so a reload never
                // holds two.
                if(_buffer != null)
                {
                    _buffer.Dispose();
                    _buffer = null;
                }

                try
                {
                    // Volume control must be requested at creation for the Volume assignments
                    // below and in Play to work.
                    bufferDescription.ControlVolume = true;
                    _buffer = new SecondaryBuffer(_filename, bufferDescription, _device);
                }
                catch(Exception buffException)
                {
                    throw new Exception("Could not load the sample file " + _filename, buffException);
                }

                _needToSetVolume = true;

                //this trick will fix the initial volume bug... i think
                _buffer.Volume = -10000;
                _buffer.Play(0, BufferPlayFlags.Default);
            }
        }

        public void Play()
        {
            try
            {
                // Stopping and rewinding lets a retrigger restart the sound even while it is still
                // playing.
                _buffer.Stop();
                if(_needToSetVolume)
                {
                    _needToSetVolume = false;
                    _buffer.Volume = 0;
                }

                _buffer.SetCurrentPosition(0);
                _buffer.Play(0, _playFlags);
            }
            catch(Exception ex)
            {
                // Playback errors are logged and swallowed, so Play never throws to the caller.
                RhythmRascal.Util.DebugOut.WriteException(ex, "Exception while playing sound");
            }
        }

        ~Sample()
        {
            Dispose(false);
        }

#region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
#endregion
        
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the buffer, and the finalizer path does nothing. A
            // null buffer is allowed by using.
            if(disposing)
            {
                using (_buffer) { }
            }
        }
    }
}
