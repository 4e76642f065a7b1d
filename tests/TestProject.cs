/*
 * Builds a small project for tests in a fresh temp folder. The constructor writes the two WAVs,
 * adds both pads and a song at the given tempo, then adds one pattern and one part that plays it
 * once. Tests then fill the pattern with AddTrack, may add more patterns and parts, and read
 * rendered WAV files back with ReadSamples.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using RhythmRascal.Data;

// ConfigOptions is static and the mixdown temp folder is one per process: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tordevex.Sounds.Tests
{
    /// <summary>
    /// A small project as a caller builds one: pads Kick (MIDI 36) and Snare (MIDI 38) on 48 kHz
    /// 16-bit mono WAVs of a constant level (0.5 and 0.25), a song, and a pattern of 4 beats x 4
    /// divisions at the song's tempo that the song plays once.
    /// </summary>
    internal class TestProject
    {
        /// <summary>
        /// Each instance gets its own new temp subfolder, so WAVs written by two projects never
        /// share a path.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("tordevex-test").FullName;
        public readonly ProjectDataSet Data = new ProjectDataSet();
        public readonly ProjectDataSet.PadRow Kick, Snare;
        public readonly ProjectDataSet.SongRow Song;
        public readonly ProjectDataSet.PatternRow Pattern;
        public readonly ProjectDataSet.SongPartRow Part;

        public TestProject(int tempo = 240)
        {
            Kick = AddPad("Kick", WriteWav("kick.wav", 0.5f), 36);
            Snare = AddPad("Snare", WriteWav("snare.wav", 0.25f), 38);
            Song = (ProjectDataSet.SongRow) Data.Song.NewRow();
            Song.Name = "Song";
            Song.Tempo = tempo;
            Data.Song.Rows.Add(Song);
            Pattern = AddPattern("Beat", 4, 4);
            // The pattern follows this song's tempo because AddPattern is called with tempo 0.
            Part = AddPart(Pattern, 1);
        }

        public string Path(string name)
        {
            return System.IO.Path.Combine(Folder, name);
        }

        public string WriteWav(string name, float level, int frames = 100)
        {
            using (var writer = new WaveFileWriter(Path(name), new WaveFormat(48000, 16, 1)))
                writer.WriteSamples(Enumerable.Repeat((short) (level * 32768), frames).ToArray(), 0, frames);
            return Path(name);
        }

        public ProjectDataSet.PadRow AddPad(string name, string filename, int midiNote)
        {
            var pad = Data.Pad.NewPadRow();
            pad.Name = name;
            pad.Filename = filename;
            pad.Volume = 100;
            pad.Pan = 0;
            pad.MidiNote = midiNote;
            Data.Pad.Rows.Add(pad);
            return pad;
        }

        public ProjectDataSet.PatternRow AddPattern(string name, int beats, int divisions, int beatUnit = 4, int tempo = 0)
        {
            var pattern = (ProjectDataSet.PatternRow) Data.Pattern.NewRow();
            pattern.Name = name;
            pattern.Beats = beats;
            pattern.Divisions = divisions;
            pattern.BeatUnit = beatUnit;
            pattern.PatternTempo = tempo;
            // A tempo of 0 marks the pattern as using the song's tempo, and PatternTempo stays 0.
            pattern.UseSongTempo = tempo == 0;
            Data.Pattern.Rows.Add(pattern);
            return pattern;
        }

        public ProjectDataSet.TrackRow AddTrack(ProjectDataSet.PatternRow pattern, ProjectDataSet.PadRow pad, params int[] steps)
        {
            var track = (ProjectDataSet.TrackRow) Data.Track.NewRow();
            track.PatternRow = pattern;
            track.PadRow = pad;
            track.SortOrder = 0;
            foreach (var step in steps)
                track[4 + step] = true;
            Data.Track.Rows.Add(track);
            return track;
        }

        public ProjectDataSet.SongPartRow AddPart(ProjectDataSet.PatternRow pattern, int repeats)
        {
            var part = (ProjectDataSet.SongPartRow) Data.SongPart.NewRow();
            part.SongRow = Song;
            part.PatternRow = pattern;
            // Count is read before the row is added, so the constructor's part gets SortOrder 0
            // and the next added part gets 1.
            part.SortOrder = Data.SongPart.Count;
            part.Repeats = repeats;
            Data.SongPart.Rows.Add(part);
            return part;
        }

        /// <summary>
        /// The samples of a WAV file, as floats, channels interleaved.
        /// </summary>
        public static float[] ReadSamples(string filename)
        {
            using (var reader = new WaveFileReader(filename))
            {
                // The buffer size is SampleCount times the channel count, and the sample provider
                // turns the 16-bit value 16384 back into 0.5.
                var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
                // Read can return fewer samples than asked for, so Take keeps only the ones it
                // filled.
                return samples.Take(reader.ToSampleProvider().Read(samples, 0, samples.Length)).ToArray();
            }
        }
    }
}
