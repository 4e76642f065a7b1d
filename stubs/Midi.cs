// Replacement for the Multimedia.Midi toolkit that src/ was written against: the members that
// src/ calls. MidiFileWriter writes a real Standard MIDI File through NAudio.Midi; OutputDevice is a
// stand-in for a MIDI out device that keeps what it was sent.
using System.Collections.Generic;
using NAudio.Midi;
using NAudioMidiEvent = NAudio.Midi.MidiEvent;

namespace Multimedia.Midi
{
    public enum ChannelCommand
    {
        NoteOn = 0x90
    }

    public abstract class MidiMessage
    {
        internal abstract NAudioMidiEvent ToFileEvent(long absoluteTicks);
    }

    public class ChannelMessage : MidiMessage
    {
        /// <param name="midiChannel">0-15</param>
        public ChannelMessage(ChannelCommand command, int midiChannel, int data1, int data2)
        {
            Command = command;
            MidiChannel = midiChannel;
            Data1 = data1;
            Data2 = data2;
        }

        public ChannelCommand Command { get; }
        public int MidiChannel { get; }
        public int Data1 { get; }
        public int Data2 { get; }

        internal override NAudioMidiEvent ToFileEvent(long absoluteTicks)
        {
            return new NoteEvent(absoluteTicks, MidiChannel + 1, (MidiCommandCode) Command, Data1, Data2);
        }
    }

    public class MetaMessage : MidiMessage
    {
        private readonly System.Func<long, NAudioMidiEvent> _toFileEvent;

        internal MetaMessage(System.Func<long, NAudioMidiEvent> toFileEvent)
        {
            _toFileEvent = toFileEvent;
        }

        internal override NAudioMidiEvent ToFileEvent(long absoluteTicks)
        {
            return _toFileEvent(absoluteTicks);
        }
    }

    public class TempoChange
    {
        /// <summary>
        /// Microseconds a quarter note.
        /// </summary>
        public int Tempo { get; set; }

        public MetaMessage ToMessage()
        {
            return new MetaMessage(ticks => new TempoEvent(Tempo, ticks));
        }
    }

    public class TimeSignature
    {
        public byte Numerator { get; set; }
        /// <summary>
        /// As written, e.g. 4 or 8.
        /// </summary>
        public byte Denominator { get; set; }

        public MetaMessage ToMessage()
        {
            var numerator = Numerator;
            var powerOfTwo = (int) System.Math.Log2(Denominator);
            return new MetaMessage(ticks => new TimeSignatureEvent(ticks, numerator, powerOfTwo, 24, 8));
        }
    }

    public class MidiEvent
    {
        /// <param name="deltaTicks">ticks since the track's previous event</param>
        public MidiEvent(MidiMessage message, int deltaTicks)
        {
            Message = message;
            DeltaTicks = deltaTicks;
        }

        public MidiMessage Message { get; }
        public int DeltaTicks { get; }
    }

    public class Track
    {
        internal readonly List<MidiEvent> Events = new List<MidiEvent>();

        public string Name { get; set; }

        public void Add(MidiEvent midiEvent)
        {
            Events.Add(midiEvent);
        }
    }

    public class Sequence
    {
        internal readonly List<Track> Tracks = new List<Track>();

        /// <summary>
        /// Ticks a quarter note.
        /// </summary>
        public int Division { get; } = 96;

        public void Add(Track track)
        {
            Tracks.Add(track);
        }
    }

    public class MidiFileWriter
    {
        /// <summary>
        /// Writes the sequence to path as a Standard MIDI File of the given format (0 or 1).
        /// </summary>
        public MidiFileWriter(string path, short format, Sequence sequence)
        {
            var collection = new MidiEventCollection(format, sequence.Division);
            foreach (var track in sequence.Tracks)
            {
                var events = collection.AddTrack();
                events.Add(new TextEvent(track.Name, MetaEventType.SequenceTrackName, 0));
                long ticks = 0;
                foreach (var midiEvent in track.Events)
                {
                    ticks += midiEvent.DeltaTicks;
                    events.Add(midiEvent.Message.ToFileEvent(ticks));
                }
            }
            collection.PrepareForExport();
            MidiFile.Export(path, collection);
        }
    }

    /// <summary>
    /// Stand-in for a MIDI out device: Sent keeps, in order, each message and the device it went to.
    /// </summary>
    public class OutputDevice
    {
        public static readonly List<(int DeviceId, ChannelMessage Message)> Sent = new List<(int DeviceId, ChannelMessage Message)>();

        private readonly int _deviceId;

        public OutputDevice(int deviceId)
        {
            _deviceId = deviceId;
        }

        public void Send(ChannelMessage message)
        {
            lock (Sent)
                Sent.Add((_deviceId, message));
        }
    }
}
