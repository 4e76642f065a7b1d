/*
 * Sends a MIDI note-on for a fixed channel and note number through one output device that all
 * instances share. The device is created for device index 0 when the type initializes.
 */
using Multimedia.Midi;

namespace Tordevex.Sounds
{
    public class MidiNote
    {
        private static readonly OutputDevice _outputDevice = new OutputDevice(0);
        private readonly int _drumChannel = 9; // The default drum channel is channel #10 aka 9
        private readonly int _midiNote = 35; // Default to "kick"

        public MidiNote(int drumChannel, int midiNote)
        {
            _drumChannel = drumChannel;
            _midiNote = midiNote;
        }

        public void Play()
        {
            Play(127);
        }

        /// <summary>
        /// The velocity is sent as given. MIDI data bytes range from 0 to 127, which is why Play()
        /// uses 127.
        /// </summary>
        public void Play(int velocity)
        {
            var channelMessage = new ChannelMessage(ChannelCommand.NoteOn /*NoteOn */, _drumChannel, _midiNote, velocity);

            _outputDevice.Send(channelMessage);
        }
    }
}
