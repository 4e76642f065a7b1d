/*
 * Bakes each pad's volume and pan into a copy of its sample. The source WAV is read, passed
 * through VolumePanStream and written to a temp file in the root folder's TempSampleFiles
 * subfolder, named by process ID and pad number. Callers read back the returned path, and
 * GetTempFileForPad gives the same path without preparing anything. The overloads differ only in
 * whether the source sample rate is returned.
 */
using System.Diagnostics;
using NAudio.Wave;
using RhythmRascal.Data;
using RhythmRascal.Util;
using Tordevex.Sounds.NAudioUtil;

namespace Tordevex.Sounds
{
    public class SamplePreparer
    {
        public const string TEMP_SUB_FOLDER = "TempSampleFiles";
        private readonly string _tempFolderRoot = string.Empty;
        /// <summary>
        /// Part of every file name, so two processes sharing a root folder write different files.
        /// </summary>
        private static readonly int _processId = Process.GetCurrentProcess().Id;

        public SamplePreparer(string tempFolderRoot)
        {
            _tempFolderRoot = tempFolderRoot ;
        }

        public string GetTempFileForPad(ProjectDataSet.PadRow pad)
        {
            return GetTempFileForPad(pad.ID);
        }

        public string GetTempFileForPad(int padNumber)
        {
            var customTempPath = System.IO.Path.Combine(_tempFolderRoot, TEMP_SUB_FOLDER);
            // Process 1234 and pad 5, for example, give pad-1234-5.wav.
            var fileName = string.Format("pad-{0}-{1}.wav", _processId, padNumber);
            return System.IO.Path.Combine(customTempPath, fileName);
        }

        public string PrepareSample(int padNumber, string filename, int padVolume, int padPan, float gainFactor, out int sampleRate)
        {
            var customTempPath = System.IO.Path.Combine(_tempFolderRoot, TEMP_SUB_FOLDER);

            if (!System.IO.Directory.Exists(customTempPath))
                System.IO.Directory.CreateDirectory(customTempPath);

            var tempFile = GetTempFileForPad(padNumber);

            using (var waveFileReader = new WaveFileReader(SamplePathUtil.GetWaveAbsoluteFilename(filename)))
            {
                sampleRate = waveFileReader.WaveFormat.SampleRate;
                
                // Uses float arithmetic throughout, so gain 0.8 and pad volume 75 give 0.6, and
                // pan -50 gives -0.5.
                var volume = gainFactor * padVolume / 100;
                var pan = (float)(padPan / 100d);

                if (System.IO.File.Exists(tempFile))
                {
                    // Attributes are reset first so a read-only leftover file can still be deleted
                    // and replaced.
                    System.IO.File.SetAttributes(tempFile, System.IO.FileAttributes.Normal);
                    System.IO.File.Delete(tempFile);
                }

                using (var volumeStream = new VolumePanStream(waveFileReader, volume, pan))
                {
                    WaveFileWriter.CreateWaveFile(tempFile, volumeStream);
                }
            }

            return tempFile;
        }

        public string PrepareSample(ProjectDataSet.PadRow pad, float gainFactor, out int sampleRate)
        {
            return PrepareSample( pad.ID, pad.Filename, pad.Volume, pad.Pan, gainFactor, out sampleRate);
        }
        
        public string PrepareSample(ProjectDataSet.PadRow pad, float gainFactor)
        {
            int sampleRate;
            return PrepareSample( pad.ID, pad.Filename, pad.Volume, pad.Pan, gainFactor, out sampleRate);
        }

        public string PrepareSample(int padNumber, string filename, int padVolume, int padPan, float gainFactor)
        {
            int sampleRate;
            return PrepareSample(padNumber, filename, padVolume, padPan, gainFactor, out sampleRate);
        }
    }
}
