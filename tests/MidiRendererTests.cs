/*
 * Checks that the MIDI renderer turns a two-part song into a MIDI file. The constructor builds the
 * song, and Render saves the project to XML and reads it into a fresh data set before mixing down.
 * Events turns each written track into text lines of absolute tick and event kind, so whole tracks
 * can be compared at once. Phase, percent and completion notices are collected in _log in the
 * order they are raised. Tests that change the static ConfigOptions put the defaults back in
 * finally blocks, because those settings outlive a single test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Midi;
using RhythmRascal.Data;
using RhythmRascal.Util;
using Xunit;

namespace Tordevex.Sounds.Tests
{
    /// <summary>
    /// A song of a 4/4 bar at the song's tempo 120 (24 ticks a step) and a 3/8 bar of 3 x 2 steps
    /// at tempo 90 (24 ticks a step), kept in a project file and read back, as the program does.
    /// </summary>
    public class MidiRendererTests
    {
        /// <summary>
        /// Song tempo 120 is written to the tempo track as 500000 microseconds a quarter note.
        /// </summary>
        private readonly TestProject _project = new TestProject(120);
        private readonly List<string> _log = new List<string>();

        public MidiRendererTests()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0, 8);
            // Snare volume 50 is written as velocity 63, half of 127 rounded down.
            _project.AddTrack(_project.Pattern, _project.Snare, 4).PadRow.Volume = 50;
            // Three beats of two steps, with beat unit 8, at tempo 90: each step is 24 ticks, and
            // this part starts at tick 384, after the 16 steps of the first bar.
            var waltz = _project.AddPattern("Waltz", 3, 2, 8, 90);
            // Step 2 of the waltz is one eighth-note beat in, so 384 + 48 gives tick 432.
            _project.AddTrack(waltz, _project.Kick, 2);
            _project.AddPart(waltz, 1);
            // Left out: a pad without a MIDI note, and a muted pad.
            var noNote = _project.AddPad("Shaker", _project.Kick.Filename, 0);
            // With the note cleared, the pad still gets a named track, but that track holds no
            // notes.
            noNote["MidiNote"] = System.DBNull.Value;
            _project.AddTrack(_project.Pattern, noNote, 1);
            // The muted Tom likewise gets a named track holding only its end event.
            _project.AddTrack(waltz, _project.AddPad("Tom", _project.Kick.Filename, 45), 0).PadRow.IsMute = true;
        }

        private string Render(int? format = null, bool stop = false)
        {
            // The round trip through XML makes the renderer work on the project as it is loaded
            // from disk, not on the in-memory test data.
            _project.Data.WriteXml(_project.Path("project.xml"));
            var project = new ProjectDataSet();
            project.ReadXml(_project.Path("project.xml"));

            var renderer = new MidiRenderer(project) {MIDIFileName = _project.Path("song.mid")};
            if (format.HasValue)
                renderer.MIDIFileFormat = format.Value;
            // With stop set, Stop is called from inside the first part's phase notice, which halts
            // the renderer partway through the mixdown.
            renderer.RenderingPhase += phase =>
                                       {
                                           _log.Add(phase);
                                           if (stop && phase.StartsWith("Rendering part"))
                                               renderer.Stop();
                                       };
            renderer.PercentRendered += percent => _log.Add(percent + "%");
            renderer.RenderingComplete += () => _log.Add("complete");
            renderer.MixDown();
            return renderer.MIDIFileName;
        }

        private static string[] Events(IEnumerable<MidiEvent> events)
        {
            // Each line is the absolute tick followed by the note's channel, number and velocity,
            // the microseconds a quarter note, the time signature, or the text; any other event,
            // such as the end of a track, falls back to its command code.
            return events.Select(e => e.AbsoluteTime + " " + (e is NoteEvent note ? "note " + note.Channel + " " + note.NoteNumber + " " + note.Velocity
                                                          : e is TempoEvent tempo ? "tempo " + tempo.MicrosecondsPerQuarterNote
                                                          : e is TimeSignatureEvent meter ? "meter " + meter.TimeSignature
                                                          : e is TextEvent text ? "name " + text.Text : e.CommandCode.ToString())).ToArray();
        }

        [Fact]
        public void TheFirstSongIsWrittenAsAFormatOneFileWithATempoTrackAndATrackPerPad()
        {
            var file = new MidiFile(Render(), false);

            Assert.Equal(1, file.FileFormat);
            Assert.Equal(96, file.DeltaTicksPerQuarterNote);
            // Tempo 90 gives 60000000 / 90 = 666666 microseconds, set at tick 384 where the waltz
            // begins; each track's end event sits on its last event's tick.
            Assert.Equal(new[] {"0 name Tempo changes", "0 tempo 500000", "0 meter 4/4", "384 tempo 666666", "384 meter 3/8", "384 MetaEvent"}, Events(file.Events[0]));
            Assert.Equal(new[] {"0 name Kick", "0 note 10 36 127", "192 note 10 36 127", "432 note 10 36 127", "432 MetaEvent"}, Events(file.Events[1]));
            Assert.Equal(new[] {"0 name Snare", "96 note 10 38 63", "96 MetaEvent"}, Events(file.Events[2]));
            Assert.Equal(new[] {"0 name Shaker", "0 MetaEvent"}, Events(file.Events[3]));
            Assert.Equal(new[] {"0 name Tom", "0 MetaEvent"}, Events(file.Events[4]));
            Assert.Equal(5, file.Tracks);
            // With two parts, each finished part adds 50%.
            Assert.Equal(new[] {"Rendering song", "Rendering part 0", "50%", "Rendering part 1", "100%", "Saving mixdown to disk", "complete"}, _log);
        }

        [Fact]
        public void FormatZeroPutsEverythingOnOneTrackOnTheConfiguredChannel()
        {
            // These are static settings, so the finally block restores format 1 and drum channel
            // 10 for the tests that follow.
            ConfigOptions.MidiFileFormat = 0;
            ConfigOptions.MidiDrumChannel = 1;
            string filename;
            try
            {
                filename = Render();
            }
            finally
            {
                ConfigOptions.MidiFileFormat = 1;
                ConfigOptions.MidiDrumChannel = 10;
            }

            var file = new MidiFile(filename, false);
            Assert.Equal(0, file.FileFormat);
            Assert.Equal(1, file.Tracks);
            // A single track holds every pad's notes in time order on channel 1; Skip(1) leaves
            // out the track's first event.
            Assert.Equal(new[] {"0 tempo 500000", "0 meter 4/4", "0 note 1 36 127", "96 note 1 38 63", "192 note 1 36 127",
                                "384 tempo 666666", "384 meter 3/8", "432 note 1 36 127", "432 MetaEvent"}, Events(file.Events[0]).Skip(1));
        }

        [Fact]
        public void StepsOfAFractionOfATickDoNotDriftAndTheSameRendererMixesDownAgain()
        {
            // 96 ticks a beat in five steps: 19.2 ticks a step, from tick 528 on.
            var fives = _project.AddPattern("Fives", 2, 5);
            _project.AddTrack(fives, _project.Kick, 5, 9);
            _project.AddPart(fives, 1);
            // This renderer reads the in-memory data directly, without the XML round trip.
            var renderer = new MidiRenderer(_project.Data) {MIDIFileName = _project.Path("song.mid")};

            renderer.MixDown();
            var first = File.ReadAllBytes(renderer.MIDIFileName);
            // A second MixDown on the same renderer must produce identical bytes, so nothing from
            // the first run may carry over.
            renderer.MixDown();

            Assert.Equal(first, File.ReadAllBytes(renderer.MIDIFileName));
            // The kick at step 5 lands at 528 + 96 = 624, and at step 9 at 528 + 172.8 = 700.8,
            // rounded to 701, whereas nine whole steps of 19 ticks would give 699. Skip(4) drops
            // the track name and the three earlier kicks.
            Assert.Equal(new[] {"624 note 10 36 127", "701 note 10 36 127", "701 MetaEvent"}, Events(new MidiFile(renderer.MIDIFileName, false).Events[1]).Skip(4));
        }

        [Fact]
        public void NoFileIsWrittenWhenStoppedOrWithoutADrumChannel()
        {
            // Format 0, stopped on the first part: no file is left behind and the abort is logged.
            Render(0, true);
            Assert.False(File.Exists(_project.Path("song.mid")));
            Assert.Contains("Aborting...", _log);

            // A drum channel of 0 also leaves no file.
            ConfigOptions.MidiDrumChannel = 0;
            try
            {
                Render();
            }
            finally
            {
                ConfigOptions.MidiDrumChannel = 10;
            }
            Assert.False(File.Exists(_project.Path("song.mid")));
        }
    }
}
