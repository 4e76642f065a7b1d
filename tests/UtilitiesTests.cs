/*
 * Checks the shared helpers: pattern and step lengths in milliseconds from tempo and meter,
 * sub-millisecond time spans, saving embedded resources to files, and timed waits. Each test
 * builds its own TestProject, so no state carries between them.
 */
using System;
using System.IO;
using Xunit;

namespace Tordevex.Sounds.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void PatternAndStepLengthComeFromTheTempoAndMeter()
        {
            var project = new TestProject(120);
            // Tempo 120 gives 500 ms a beat; four beats make 2000 ms, and sixteen steps make 125
            // ms each.
            Assert.Equal(2000, Utilities.CalculatePatternLengthMillis(project.Pattern, project.Song));
            Assert.Equal(125, Utilities.CalculatePatternStepLengthMillis(project.Pattern, project.Song));

            // A pattern's own tempo, when it does not use the song's; beat unit 8 halves the bar.
            var eighths = project.AddPattern("Eighths", 4, 4, 8, 60);
            // At the pattern's own tempo 60, an eighth is 500 ms, so four eighths take 2000 ms
            // whether or not a song is given.
            Assert.Equal(2000, Utilities.CalculatePatternLengthMillis(eighths, project.Song));
            Assert.Equal(2000, Utilities.CalculatePatternLengthMillis(eighths, null));
            eighths.UseSongTempo = true;
            // At the song's tempo 120, an eighth is 250 ms, and 4 x 250 gives 1000.
            Assert.Equal(1000, Utilities.CalculatePatternLengthMillis(eighths, project.Song));
            // Without a song the pattern's tempo holds; a tempo under 1 is taken as 1.
            eighths.PatternTempo = 0;
            // With UseSongTempo set but no song, tempo 0 becomes 1: an eighth is then 30000 ms,
            // and four of them make 120000.
            Assert.Equal(120000, Utilities.CalculatePatternLengthMillis(eighths, null));

            // Half a millisecond is 5000 ticks of 100 ns, kept exactly rather than rounded to a
            // whole millisecond.
            Assert.Equal(TimeSpan.FromTicks(5000), Utilities.FromMillisecondsHighPrecision(0.5));
        }

        [Fact]
        public void EmbeddedResourcesAreSavedToFiles()
        {
            var project = new TestProject();
            using (var stream = Utilities.GetResourceStream("Metronome.WAV"))
            {
                // A stream that has been read from is still saved whole.
                stream.ReadByte();
                Utilities.SaveStreamToFile(project.Path("click.wav"), stream);
            }
            // The saved copy passes the renderer's sample-file check.
            Assert.True(Renderer.ValidateSampleFile(project.Path("click.wav")));

            Assert.Throws<FileNotFoundException>(() => Utilities.GetResourceStream("Missing.WAV"));
            Utilities.SaveStreamToFile(project.Path("empty.wav"), new MemoryStream());
            // An empty stream creates no file at all.
            Assert.False(File.Exists(project.Path("empty.wav")));
        }

        [Fact]
        public void TimerServiceWaits()
        {
            var started = DateTime.UtcNow;
            TimerService.Wait(20);
            TimerService.Wait(TimeSpan.FromMilliseconds(20));
            // The two waits together last at least 40 ms.
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(40));
        }
    }
}
