/*
 * Checks the audio mixdown. Each test adds tracks to the test project, builds a Renderer with
 * mixdown options and a click file written at level 0.2, then checks the WAV files written and the
 * renderer's Results. Onsets finds where sounds start in one channel of a written file, so hit
 * times can be compared in frames against multiples of Step. Every renderer's phase, percent and
 * completion notices go to _log in the order raised. The randomization test switches the static
 * ConfigOptions and resets it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RhythmRascal.Util;
using Xunit;

namespace Tordevex.Sounds.Tests
{
    /// <summary>
    /// Mixes the test project down at tempo 240: a step is 62.5 ms, 3000 frames at 48 kHz.
    /// </summary>
    public class RendererTests
    {
        /// <summary>
        /// Sixteen steps make a bar of 48000 frames, one second, which the count-in and
        /// unregistered tests rely on.
        /// </summary>
        private const int Step = 3000;
        private readonly TestProject _project = new TestProject();
        private readonly List<string> _log = new List<string>();

        private string Master
        {
            get { return _project.Path("mix.wav"); }
        }

        private Renderer NewRenderer(MixdownOptions options)
        {
            // Split outputs take their names from this path, as mix (name).wav beside it.
            options.MasterOutputFilename = Master;
            // The third argument is a click file written at level 0.2.
            var renderer = new Renderer(_project.Data, options, _project.WriteWav("click.wav", 0.2f));
            renderer.RenderingPhase += phase => _log.Add(phase);
            renderer.PercentRendered += percent => _log.Add(percent + "%");
            renderer.RenderingComplete += () => _log.Add("complete");
            return renderer;
        }

        private Renderer MixDown(MixdownOptions options)
        {
            var renderer = NewRenderer(options);
            renderer.MixDown();
            return renderer;
        }

        /// <summary>
        /// Where each sound starts in one channel of a file: the frame after ten or more silent
        /// ones, and its level.
        /// </summary>
        private static (int Frame, float Level)[] Onsets(string filename, int channels = 1, int channel = 0)
        {
            var onsets = new List<(int Frame, float Level)>();
            // Starting the count at 10 lets a sound on frame 0 count as an onset.
            var silentFrames = 10;
            var samples = TestProject.ReadSamples(filename);
            for (var frame = 0; frame < samples.Length / channels; frame++)
            {
                // Samples are interleaved, so frame f of channel c sits at f * channels + c.
                var sample = samples[frame * channels + channel];
                // Sound that resumes after fewer than ten zeros belongs to the previous onset, and
                // sounds that overlap add up, as the 0.7 of kick plus click in the count-in test
                // shows.
                if (sample != 0 && silentFrames >= 10)
                    onsets.Add((frame, (float) Math.Round(sample, 3)));
                silentFrames = sample == 0 ? silentFrames + 1 : 0;
            }
            return onsets.ToArray();
        }

        private static int Frames(string filename)
        {
            // Halving the sample count assumes a stereo file.
            return TestProject.ReadSamples(filename).Length / 2;
        }

        [Fact]
        public void TheFirstSongIsMixedDownToOneFileWithHitsAtTheirStepTimes()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0, 6);
            _project.AddTrack(_project.Pattern, _project.Snare, 4);

            var renderer = MixDown(new MixdownOptions {GenerateMasterOutputFile = true});

            // Without a split, only the master file is listed.
            Assert.Equal(new[] {Master}, renderer.Results.FilesGenerated);
            // The kick at steps 0 and 6 has level 0.5 and the snare at step 4 has 0.25, the same
            // on both channels.
            var hits = new[] {(0, 0.5f), (4 * Step, 0.25f), (6 * Step, 0.5f)};
            Assert.Equal(hits, Onsets(Master, 2, 0));
            Assert.Equal(hits, Onsets(Master, 2, 1));
            // The silent tail is trimmed: the file ends with the last hit.
            Assert.Equal(6 * Step + 100, Frames(Master));
            // A single part takes progress straight to 100%.
            Assert.Equal(new[] {"Processing sample data", "Rendering song", "Rendering part 0 [Beat]", "100%", "Processing WAV data", "Saving mixdown to disk", "complete"}, _log);
            // The temporary directory is removed once the mixdown ends.
            Assert.False(Directory.Exists(renderer.TempDirectory));

            // The same renderer mixes down again from the start.
            var first = File.ReadAllBytes(Master);
            renderer.MixDown();
            Assert.Equal(first, File.ReadAllBytes(Master));
        }

        [Fact]
        public void TheMixdownIsSplitIntoLeftAndRightFiles()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0);
            _project.AddTrack(_project.Pattern, _project.Snare, 4);
            // Pan -100 puts the kick only in the left file, while the snare reaches both.
            _project.Kick.Pan = -100;

            var renderer = MixDown(new MixdownOptions {GenerateMasterOutputFile = true, SplitStereoTracksToSeparateOutputFiles = true});

            Assert.Equal(new[] {_project.Path("mix (Left).wav"), _project.Path("mix (Right).wav")}, renderer.Results.FilesGenerated);
            // With the stereo split, the combined master file is not written.
            Assert.False(File.Exists(Master));
            Assert.Equal(new[] {(0, 0.5f), (4 * Step, 0.25f)}, Onsets(renderer.Results.FilesGenerated[0]));
            Assert.Equal(new[] {(4 * Step, 0.25f)}, Onsets(renderer.Results.FilesGenerated[1]));
        }

        [Fact]
        public void EachUnmutedPadWithTracksGetsItsOwnFileAndMuteStatesAreRestored()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0, 6);
            _project.AddTrack(_project.Pattern, _project.Snare, 4);
            var muted = _project.AddPad("Hat", _project.Kick.Filename, 42);
            _project.AddTrack(_project.Pattern, muted, 2).PadRow.IsMute = true;
            _project.AddPad("Tom", _project.Kick.Filename, 45);

            // The muted Hat and the Tom without tracks get no file, and the metronome file comes
            // first.
            var renderer = MixDown(new MixdownOptions {SplitPadTracksToSeparateOutputFiles = true, IncludeMetronome = true});

            Assert.Equal(new[] {"Metronome", "Kick", "Snare"}.Select(name => _project.Path("mix (" + name + ").wav")), renderer.Results.FilesGenerated);
            Assert.Equal(new[] {(0, 0.5f), (6 * Step, 0.5f)}, Onsets(_project.Path("mix (Kick).wav"), 2));
            Assert.Equal(new[] {(4 * Step, 0.25f)}, Onsets(_project.Path("mix (Snare).wav"), 2));
            Assert.Contains("Rendering song Snare", _log);
            // After the per-pad passes, the mute flags match their starting values in pad order
            // Kick, Snare, Hat, Tom.
            Assert.Equal(new[] {false, false, true, false}, _project.Data.Pad.Select(pad => pad.IsMute));
        }

        [Fact]
        public void TheCountInAndTheMetronomeClickOnTheBeatsTheFirstLouder()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0, 6);

            MixDown(new MixdownOptions {GenerateMasterOutputFile = true, IncludeCountIn = true, IncludeMetronome = true});

            // The count-in bar of 16 steps comes first, so the song starts one second in.
            var bar = 16 * Step;
            // Clicks fall every four steps, at 0.2 on a bar's first beat and 0.15 on the others;
            // on the song's first beat, the kick's 0.5 and the click's 0.2 add up to 0.7.
            Assert.Equal(new[] {(0, 0.2f), (4 * Step, 0.15f), (8 * Step, 0.15f), (12 * Step, 0.15f),
                                (bar, 0.7f), (bar + 4 * Step, 0.15f), (bar + 6 * Step, 0.5f), (bar + 8 * Step, 0.15f), (bar + 12 * Step, 0.15f)},
                         Onsets(Master, 2));
        }

        [Fact]
        public void RandomizationDelaysHitsAndVariesTheirVolumeTheSameOnEveryRun()
        {
            // A kick on every step gives one onset per step, so each hit's index is its step.
            _project.AddTrack(_project.Pattern, _project.Kick, Enumerable.Range(0, 16).ToArray());
            ConfigOptions.EnableRandomization = true;
            try
            {
                MixDown(new MixdownOptions {GenerateMasterOutputFile = true});
                // Moving the first file away makes the second run write a new master to compare
                // against.
                File.Move(Master, _project.Path("first.wav"));
                MixDown(new MixdownOptions {GenerateMasterOutputFile = true});
            }
            finally
            {
                ConfigOptions.EnableRandomization = false;
            }

            // Byte-equal files show that the random offsets repeat from run to run.
            Assert.Equal(File.ReadAllBytes(_project.Path("first.wav")), File.ReadAllBytes(Master));
            var hits = Onsets(Master, 2);
            Assert.Equal(16, hits.Length);
            // Up to 10% of a step late (6 ms, 288 frames), never early; 90% to 110% of the volume.
            Assert.All(hits.Select((hit, step) => hit.Frame - step * Step), delay => Assert.InRange(delay, 0, 288));
            Assert.All(hits, hit => Assert.InRange(hit.Level, 0.45f, 0.55f));
            // Differing levels and off-grid frames show that randomization did take effect.
            Assert.True(hits.Select(hit => hit.Level).Distinct().Count() > 1);
            Assert.True(hits.Count(hit => hit.Frame % Step != 0) > 1);
        }

        [Fact]
        public void AnUnregisteredMixdownCarriesTheEmbeddedClickEveryFourSeconds()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 2);
            // Ten repeats of the one-second bar make a ten-second mixdown holding ten kicks.
            _project.Part.Repeats = 10;
            var renderer = NewRenderer(new MixdownOptions {SplitPadTracksToSeparateOutputFiles = true});
            // Unregistered adds a further file of clicks beside the pad files.
            renderer.Unregistered = true;

            renderer.MixDown();

            var nag = _project.Path("mix (_unregistered_).wav");
            Assert.Equal(new[] {_project.Path("mix (Kick).wav"), nag}, renderer.Results.FilesGenerated);
            // Clicks fall at 4 and 8 seconds, frames 192000 and 384000, with none at the start.
            Assert.Equal(new[] {4 * 48000, 8 * 48000}, Onsets(nag, 2).Select(hit => hit.Frame));
            Assert.Equal(10, Onsets(_project.Path("mix (Kick).wav"), 2).Length);
        }

        [Fact]
        public void StopAbortsTheMixdown()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0);
            var renderer = NewRenderer(new MixdownOptions {GenerateMasterOutputFile = true});
            // This handler is added after the logging one, so the phase is logged before Stop is
            // called.
            renderer.RenderingPhase += phase =>
                                       {
                                           if (phase.StartsWith("Rendering part"))
                                               renderer.Stop();
                                       };

            renderer.MixDown();

            Assert.False(File.Exists(Master));
            // An aborted run lists no files.
            Assert.Empty(renderer.Results.FilesGenerated);
            Assert.Contains("Aborting...", _log);
        }
    }
}
