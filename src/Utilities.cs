/*
 * Static helpers for timing math, copying a stream to a file and opening embedded resources.
 */
using System;
using System.IO;
using System.Reflection;
using RhythmRascal.Data;

namespace Tordevex.Sounds
{
    public static class Utilities
    {
        public static TimeSpan FromMillisecondsHighPrecision(double milliseconds)
        {
            // Converts through ticks, 10000 per millisecond, keeping precision down to one tick.
            // For example, 5.5 ms gives 55000 ticks.
            return TimeSpan.FromTicks((long)(TimeSpan.TicksPerSecond * milliseconds / 1000));
        }

        public static double CalculatePatternLengthMillis(ProjectDataSet.PatternRow pattern, ProjectDataSet.SongRow song)
        {
            int tempo;
            if (pattern.UseSongTempo && song != null)
                tempo = song.Tempo;
            else
                tempo = pattern.PatternTempo;

            var beatUnit = 4;
            if (!pattern.IsBeatUnitNull())
                beatUnit = pattern.BeatUnit;

            // Tempo and beat unit are raised to at least 1, so the division below never divides by
            // zero.
            if (tempo < 1)
                tempo = 1;
            if (beatUnit < 1)
                beatUnit = 1;

            // For example, 4 beats at tempo 120 with beat unit 4 gives 4*4*60000/(120*4) = 2000
            // ms. With beat unit 8, the bar halves to 1000 ms.
            return (pattern.Beats * 4 * 60 * 1000) / (double)(tempo * beatUnit);
        }

        public static double CalculatePatternStepLengthMillis(ProjectDataSet.PatternRow pattern, ProjectDataSet.SongRow song)
        {
            // Continuing the example, 2000 ms over 4 beats of 4 divisions gives 125 ms per step.
            return CalculatePatternLengthMillis(pattern, song) / pattern.Beats / pattern.Divisions;
        }
        
        public static void SaveStreamToFile(string fileFullPath, Stream stream)
        {
            // An empty stream creates no file. The stream must support Length and Position.
            if (stream.Length == 0)
                return;

            // Create a FileStream object to write a stream to a file
            using (var fileStream = File.Create(fileFullPath, (int)stream.Length))
            {
                // Fill the bytes[] array with the stream data, all of it from its start
                var bytesInStream = new byte[stream.Length];
                stream.Position = 0;
                // Throws if the stream ends before Length bytes are read.
                stream.ReadExactly(bytesInStream, 0, bytesInStream.Length);

                // Use FileStream object to write to the specified file
                fileStream.Write(bytesInStream, 0, bytesInStream.Length);
            }
        }
        
        public static Stream GetResourceStream(string filename)
        {
            var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            // Manifest resource names are the assembly name, a dot, then the file name. A missing
            // resource throws FileNotFoundException.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(assemblyName + "." + filename);
            if (stream == null)
                throw new FileNotFoundException("Resource file not found", filename);
            
            return stream;
        }
    }
}
