/*
 * Tests the Drummer, which plays pads, patterns and songs from a TestProject at tempo 480 on a
 * Device that only records each play. Each test drives it through Play, Stop and kit calls, then
 * checks two records in order: the sounding plays, read back as sample numbers from their file
 * names, and the event names that the handlers collect under a lock. Play returns before the music
 * ends, so tests wait with SpinWait, up to 10 seconds, for an event or a play count before
 * asserting. The constructor installs two click files, so every test has a metronome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.DirectX.DirectSound;
using Multimedia.Midi;
using RhythmRascal.Util;
using Xunit;

namespace Tordevex.Sounds.Tests
{
    /// <summary>
    /// Plays through the stand-in sound device at tempo 480 (31.25 ms steps), reading what the
    /// device was asked to play and the events that the Drummer raised.
    /// </summary>
    public class DrummerTests : IDisposable
    {
        /// <summary>
        /// The sample numbers that Played reports for the two click files.
        /// </summary>
        private const int MetronomeFirstBeat = -1, MetronomeOtherBeats = -2;
        /// <summary>
        /// xUnit makes a new instance for each test, so each gets its own project, device and
        /// Drummer, and Dispose releases that Drummer.
        /// </summary>
        private readonly TestProject _project = new TestProject(480);
        private readonly Device _device = new Device();
        private readonly Drummer _drummer;
        private readonly List<string> _events = new List<string>();

        public DrummerTests()
        {
            _drummer = new Drummer(_device);
            _drummer.PlaybackStarted += (s, e) => Record("started");
            _drummer.PlaybackStopped += (s, e) => Record("stopped");
            _drummer.PatternPlayed += pattern => Record("pattern " + pattern.Name);
            _drummer.StepPlayed += step => Record("step " + step);
            _drummer.SongPartPlayed += part => Record("part " + part.SortOrder);
            _drummer.SongPartPatternPlayed += info => Record("repeat " + info.CurrentSongPartPatternPlayNumber + "/" + info.TotalSongPartPatternPlayNumber);
            // Loading both click files here primes two buffers before any test starts, which the
            // kit test skips over.
            _drummer.SetMetronomeFirstBeat(_project.WriteWav("first.wav", 0.4f));
            _drummer.SetMetronomeOtherBeats(_project.WriteWav("other.wav", 0.2f));
        }

        public void Dispose()
        {
            _drummer.Dispose();
        }

        private void Record(string text)
        {
            // The lock lets handlers and the test's own reads use the list from different threads.
            lock (_events)
                _events.Add(text);
        }

        private string[] Events()
        {
            lock (_events)
                return _events.ToArray();
        }

        private void WaitFor(string text, int count = 1)
        {
            // Waits until text has been recorded count times in all, counting earlier plays in the
            // same test, and fails with "no" and the text after 10 seconds.
            Assert.True(SpinWait.SpinUntil(() => Events().Count(e => e == text) >= count, 10000), "no " + text);
        }

        /// <summary>
        /// The sample number of each sounding play, in order: a pad's ID, or -1 and -2 for the
        /// metronome's first-beat and other-beat clicks. A buffer is primed once with a silent play
        /// when it is loaded.
        /// </summary>
        private int[] Played()
        {
            lock (_device.Plays)
                return _device.Plays.Where(p => p.Volume == 0).Select(p => SampleNumber(p.Filename)).ToArray();
        }

        private static int SampleNumber(string filename)
        {
            // Names look like pad-<process id>-<number>.wav, so in process 1234 pad-1234-2.wav
            // gives 2 and pad-1234--1.wav gives -1.
            return int.Parse(Path.GetFileNameWithoutExtension(filename).Substring(("pad-" + Environment.ProcessId + "-").Length));
        }

        private static float Level(string filename)
        {
            // The file's first sample, which for a stereo file is the left channel.
            return TestProject.ReadSamples(filename)[0];
        }

        [Fact]
        public void HittingAPadBuildsItsSampleOnFirstUseAndPlaysIt()
        {
            // Two hits build the kick once: one silent prime numbered 1, then two sounding plays.
            _drummer.Play(_project.Kick);
            _drummer.Play(_project.Kick);

            Assert.Equal(new[] {1, 1}, Played());
            Assert.Single(_device.Plays, p => p.Volume == -10000 && SampleNumber(p.Filename) == 1);
            Assert.Equal(0.5f, Level(_device.Plays.Last().Filename));
        }

        [Fact]
        public void TheKitIsBuiltFromThePadTableAndShapedByVolumePanAndMasterVolume()
        {
            // ConfigOptions is static and shared by every test, so the finally restores 100 even
            // if building throws.
            ConfigOptions.MasterPlaybackVolume = 80;
            try
            {
                _project.Kick.Volume = 50;
                _project.Kick.Pan = 100;
                _drummer.BuildDrumKit(_project.Data.Pad);
            }
            finally
            {
                ConfigOptions.MasterPlaybackVolume = 100;
            }
            var primed = _device.Plays.Where(p => p.Volume == -10000).Select(p => p.Filename).ToList();
            // The first two primes are the constructor's click files, so the kit's pads 1 and 2
            // follow them.
            Assert.Equal(new[] {1, 2}, primed.Skip(2).Select(SampleNumber));

            // Hard right at 50% of 80%: the left channel is silent, the right one is 0.5 x 0.4.
            var kick = TestProject.ReadSamples(primed[2]);
            Assert.Equal(0, kick[0]);
            Assert.Equal(0.2f, kick[1], 3);

            // A rebuilt pad replaces its sample; a removed pad is built again on its next hit.
            _project.Kick.Volume = 100;
            _project.Kick.Pan = 0;
            _drummer.BuildPad(_project.Kick);
            _drummer.CheckKit();
            _drummer.Play(_project.Kick);
            Assert.Equal(0.5f, Level(_device.Plays.Last().Filename));
            // Five primes: two clicks, two kit pads and the rebuilt kick; CheckKit and the hit add
            // none.
            Assert.Equal(5, _device.Plays.Count(p => p.Volume == -10000));
            _drummer.RemovePad(_project.Kick);
            _drummer.Play(_project.Kick);
            // Removing the kick makes its next hit prime it again, the sixth.
            Assert.Equal(6, _device.Plays.Count(p => p.Volume == -10000));
            _drummer.Cleanup();
            _drummer.Play(_project.Snare);
            // After Cleanup the snare, built with the kit, is primed again on its hit, the
            // seventh.
            Assert.Equal(7, _device.Plays.Count(p => p.Volume == -10000));
        }

        [Fact]
        public void APatternPlaysUnmutedPadsOnTrueStepsWithTheMetronomeOnTheBeats()
        {
            // Index 4 + 4 is column Step4, past the four key columns, so that cell is set false
            // rather than left null and still does not sound; the snare's pad is muted, so none of
            // its steps sound.
            _project.AddTrack(_project.Pattern, _project.Kick, 0, 9)[4 + 4] = false;
            _project.AddTrack(_project.Pattern, _project.Snare, 4, 9).PadRow.IsMute = true;
            _drummer.MetronomeEnabled = true;

            _drummer.Play(_project.Song, _project.Pattern, false);
            WaitFor("step 15");
            _drummer.Stop();

            // Clicks fall on steps 0, 4, 8 and 12 and the kick on 0 and 9, giving click, kick,
            // click, click, kick, click, with the first-beat click before the kick on step 0.
            Assert.Equal(new[] {MetronomeFirstBeat, 1, MetronomeOtherBeats, MetronomeOtherBeats, 1, MetronomeOtherBeats}, Played());
            Assert.Equal(new[] {"started", "pattern Beat"}.Concat(Enumerable.Range(0, 16).Select(s => "step " + s)).Append("stopped"), Events());
            // The first-beat click is the louder one.
            var clicks = _device.Plays.Where(p => p.Volume == 0).Select(p => p.Filename).Distinct().Where(f => SampleNumber(f) < 0).ToList();
            Assert.Equal(new[] {0.4, 0.15}, clicks.Select(f => Math.Round(Level(f), 3)));
        }

        [Fact]
        public void ALoopingPatternPlaysUntilStopped()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0);

            _drummer.Play(_project.Song, _project.Pattern, true);
            // A third step 2 means the pattern is in its third pass, so at least three kicks on
            // step 0 have sounded.
            WaitFor("step 2", 3);
            _drummer.Stop();

            Assert.True(Played().Length >= 3);
            Assert.All(Played(), sample => Assert.Equal(1, sample));
            Assert.False(_drummer.IsPlaying);
            Assert.Equal("stopped", Events().Last());
        }

        [Fact]
        public void ASongPlaysItsPartsInOrderFromTheStartingPartWithTheCountIn()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0);
            var fill = _project.AddPattern("Fill", 2, 2);
            _project.AddTrack(fill, _project.Snare, 1);
            _project.Part.Repeats = 2;
            _project.AddPart(fill, 3);
            _project.AddPart(_project.Pattern, 0);
            // SortOrder, not row order, decides: this part comes first.
            _project.AddPart(fill, 1).SortOrder = -1;
            _drummer.CountInEnabled = true;

            // Play starts from _project.Part, so the part sorted to -1 is never played: after the
            // count-in come Beat twice (kick 1) and Fill three times (snare 2).
            _drummer.Play(_project.Part, false);
            WaitFor("stopped");

            // The count-in bar of the starting part's pattern, then parts 0 and 1; part 2 has no repeats.
            var countIn = new[] {MetronomeFirstBeat, MetronomeOtherBeats, MetronomeOtherBeats, MetronomeOtherBeats};
            Assert.Equal(countIn.Concat(new[] {1, 1, 2, 2, 2}), Played());
            // A part and its repeat are recorded together, so they may be raised in either order.
            Assert.Equal(new[] {"started", "repeat 0/2", "pattern Beat", "repeat 1/2", "pattern Beat", "repeat 0/3", "pattern Fill",
                                "repeat 1/3", "pattern Fill", "repeat 2/3", "pattern Fill", "stopped"},
                         Events().Where(e => !e.StartsWith("step") && !e.StartsWith("part")));
            var parts = Events().Where(e => e.StartsWith("part")).ToArray();
            // A part may be raised more than once, so runs of the same part are collapsed first;
            // part 2 is raised although its pattern never plays.
            Assert.Equal(new[] {"part 0", "part 1", "part 2"}, parts.Where((e, i) => i == 0 || e != parts[i - 1]));
        }

        [Fact]
        public void ALoopingSongStartsAgainFromItsFirstPart()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0);
            var fill = _project.AddPattern("Fill", 1, 1);
            _project.AddTrack(fill, _project.Snare, 0);
            var second = _project.AddPart(fill, 1);

            // Starting at the second part, the song plays the fill (2), loops back to the first
            // part's kick (1), then plays the fill again.
            _drummer.Play(second, true);
            Assert.True(SpinWait.SpinUntil(() => Played().Length >= 3, 10000));
            _drummer.Stop();

            Assert.Equal(new[] {2, 1, 2}, Played().Take(3));
        }

        [Fact]
        public void PlayingASongAgainAfterItEndedRaisesEachEventOnce()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0);
            _project.Part.Repeats = 2;
            // A handler that takes a while, as one that waits for a window's thread does.
            _drummer.PatternPlayed += pattern => Thread.Sleep(20);

            for (int i = 1; i <= 3; i++)
            {
                _drummer.Play(_project.Part, false);
                WaitFor("stopped", i);
                Thread.Sleep(100);

                // Totals since the test began: Repeats 2 gives two pattern events a play, so 2, 4
                // and then 6.
                Assert.Equal(2 * i, Events().Count(e => e == "pattern Beat"));
                Assert.Equal(i, Events().Count(e => e == "stopped"));
            }
        }

        [Fact]
        public void PlayingAnotherPatternWhileOneLoopsEndsTheFirstAndPlaysTheSecond()
        {
            _project.AddTrack(_project.Pattern, _project.Kick, 0);
            var fill = _project.AddPattern("Fill", 1, 1);
            _project.AddTrack(fill, _project.Snare, 0);

            _drummer.Play(_project.Song, _project.Pattern, true);
            // The second step 1 means Beat has looped at least once before the switch.
            WaitFor("step 1", 2);
            _drummer.Play(_project.Song, fill, true);
            Assert.True(SpinWait.SpinUntil(() => Played().Count(sample => sample == 2) >= 2, 10000), "no snare");
            _drummer.Stop();

            // Only kicks before the first snare may sound; once the fill starts, no kick follows.
            Assert.All(Played().SkipWhile(sample => sample == 1), sample => Assert.Equal(2, sample));
        }

        [Fact]
        public void APadThatFailsToBuildEndsThePatternAndTheNextPlaySounds()
        {
            File.WriteAllText(_project.Path("bad.wav"), "no wave");
            // The bad pad is the project's third pad, so its sample number is 3.
            _project.AddTrack(_project.Pattern, _project.AddPad("Bad", _project.Path("bad.wav"), 40), 0);
            _project.AddTrack(_project.Pattern, _project.Kick, 1);

            _drummer.Play(_project.Song, _project.Pattern, false);
            WaitFor("step 0");
            // The pattern ends on its own after the bad pad fails at step 0, before the kick on
            // step 1.
            Assert.True(SpinWait.SpinUntil(() => !_drummer.IsPlaying, 10000), "still playing");

            _project.WriteWav("bad.wav", 0.3f);
            _drummer.Play(_project.Song, _project.Pattern, false);
            WaitFor("step 15");
            // Two plays in all: the failed run sounded nothing, and the second run played the
            // rewritten pad 3 and then the kick.
            Assert.Equal(new[] {3, 1}, Played());
        }

        [Fact]
        public void ABadMetronomeFileThrowsAndTheOldClickStays()
        {
            File.WriteAllText(_project.Path("bad.wav"), "no wave");

            // Both setters throw on a file that is not a WAV, and the clicks set in the
            // constructor stay in use.
            Assert.ThrowsAny<Exception>(() => _drummer.SetMetronomeFirstBeat(_project.Path("bad.wav")));
            Assert.ThrowsAny<Exception>(() => _drummer.SetMetronomeOtherBeats(_project.Path("bad.wav")));
            _drummer.CountInEnabled = true;
            _drummer.Play(_project.Part, false);
            WaitFor("stopped");

            Assert.Equal(new[] {MetronomeFirstBeat, MetronomeOtherBeats, MetronomeOtherBeats, MetronomeOtherBeats}, Played());
            // The first-beat click still reads 0.4, the level of the file set in the constructor.
            Assert.Equal(0.4f, Level(_device.Plays.Last(p => p.Volume == 0 && SampleNumber(p.Filename) == MetronomeFirstBeat).Filename), 3);
        }

        [Fact]
        public void SampleFilesAreValidated()
        {
            File.WriteAllText(_project.Path("bad.wav"), "no wave");
            // The size limit is 1048576 bytes: a file of exactly that passes and one byte more
            // fails, and limit.wav passes the size check though it holds no WAV header.
            File.WriteAllBytes(_project.Path("big.wav"), new byte[1048577]);
            File.WriteAllBytes(_project.Path("limit.wav"), new byte[1048576]);

            Assert.True(_drummer.ValidateSampleFile(_project.Kick.Filename));
            Assert.True(Renderer.ValidateSampleFile(_project.Kick.Filename));
            Assert.ThrowsAny<Exception>(() => _drummer.ValidateSampleFile(_project.Path("bad.wav")));
            Assert.ThrowsAny<Exception>(() => Renderer.ValidateSampleFile(_project.Path("bad.wav")));
            Assert.True(Renderer.ValidateSampleFileSize(_project.Path("limit.wav")));
            Assert.False(Renderer.ValidateSampleFileSize(_project.Path("big.wav")));
        }

        [Fact]
        public void AMidiNoteIsSentToOutputDeviceZero()
        {
            // Channel 9 is zero-based, the tenth channel; Play without a velocity sends 127.
            new MidiNote(9, 36).Play();
            new MidiNote(9, 38).Play(64);

            // Sent is static and keeps the messages of every test, so only the last two are
            // checked.
            var sent = OutputDevice.Sent.TakeLast(2).Select(s => (s.DeviceId, s.Message.Command, s.Message.MidiChannel, s.Message.Data1, s.Message.Data2));
            Assert.Equal(new[] {(0, ChannelCommand.NoteOn, 9, 36, 127), (0, ChannelCommand.NoteOn, 9, 38, 64)}, sent);
        }
    }
}
