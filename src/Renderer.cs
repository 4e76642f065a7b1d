/*
 * Mixes a project's first song into WAV output offline. MixDown prepares each pad's sample, plus a
 * metronome click and a periodic nag sound, as cached in-memory WAV bytes. Render then walks the
 * song's parts, pattern repeats and steps, advancing a shared song-time offset and placing each
 * hit into a PlacementMixer keyed by pad. RenderSong trims the mixers and writes one file per pad,
 * a mixed master file, or a left/right pair. The temp folder, byte cache and mixers are shared
 * across these calls, and Cleanup tears them down when MixDown ends, whether it succeeds or
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RhythmRascal.Data;
using RhythmRascal.Util;
using Tordevex.Sounds.NAudioUtil;

namespace Tordevex.Sounds
{
    public class Renderer
    {
        /// <summary>
        /// Every PlacementMixer is created with this IEEE-float format, so each hit stream AddHit
        /// places must report 32 bits per sample.
        /// </summary>
        readonly WaveFormat _outputFormat = WaveFormat.CreateIeeeFloatWaveFormat(SoundConstants.DEFAULT_OUTPUT_SAMPLE_RATE, SoundConstants.DEFAULT_OUTPUT_CHANNELS);
        
        /// <summary>
        /// Both stay zero unless randomization is enabled in ConfigOptions, and zero turns off
        /// timing and volume jitter in RenderPattern.
        /// </summary>
        private readonly int _maxRandomTimingPercent;
        private readonly int _maxRandomVolumePercent;
        private readonly ProjectDataSet _project;

        private readonly MixdownOptions _options;
        private readonly MixdownResults _results;
        /// <summary>
        /// Seeded with 1 in the constructor, so two Renderer instances given the same project draw
        /// the same jitter sequence. A second MixDown on one instance continues the sequence
        /// instead of restarting it.
        /// </summary>
        private readonly Random _random;
        private readonly SamplePreparer _samplePreparer;

        private ProjectDataSet.PatternRow _currentPattern;
        private ProjectDataSet.SongRow _currentSong;
        /// <summary>
        /// Song position in sample frames at _sampleRate, advanced in step with
        /// _currentSongOffsetTimeSpan. Hits are placed using the TimeSpan.
        /// </summary>
        private double _currentSongOffset;
        private TimeSpan _currentSongOffsetTimeSpan = new TimeSpan();
        private bool _isAbort;
        private bool _isRendering;
        /// <summary>
        /// Written by each PrepareSample call with the sample rate of the source file it read.
        /// </summary>
        private int _sampleRate;
        private string _tempDirectory;
        private bool _unregistered;

        /// <summary>
        /// Holds one mixer per pad ID when pad tracks are split. Otherwise AddHit routes every hit
        /// to key 0, giving a single mixer.
        /// </summary>
        private readonly Dictionary<int, PlacementMixer> _mixersByPadID = new Dictionary<int, PlacementMixer>();
        private readonly string _metronomeFilename;
        /// <summary>
        /// Holds complete prepared WAV files keyed by pad ID, including the fake IDs for the
        /// metronome and the nag sound. AddHit reads from it, so it must be filled before
        /// rendering.
        /// </summary>
        private readonly Dictionary<int, byte[]> _padByteCache = new Dictionary<int, byte[]>();
        
        public Renderer(ProjectDataSet project, MixdownOptions options, string metronomeFilename)
        {
            _metronomeFilename = metronomeFilename;
            _options = options;
            _results = new MixdownResults {Options = options};

            _project = project;
            // Cleanup deletes this whole folder recursively, including the prepared sample files
            // under it.
            _tempDirectory = Path.Combine(Util.GetTempFolderRootForThisProcess(), "Mixdown");
            _samplePreparer = new SamplePreparer(_tempDirectory);

            _random = new Random(1);

            if(ConfigOptions.EnableRandomization) {
                _maxRandomTimingPercent = ConfigOptions.TimingRandomization;
                _maxRandomVolumePercent = ConfigOptions.VolumeRandomization;
            }
        }

        public MixdownOptions Options
        {
            get { return _options; }
        }

        public MixdownResults Results
        {
            get { return _results; }
        }

        public string TempDirectory
        {
            get { return _tempDirectory; }
            set {_tempDirectory = value; }
        }

        public int NumChannels
        {
            get { return _outputFormat.Channels; }
        }

        public int BitsPerSamples
        {
            get { return _outputFormat.BitsPerSample; }
        }
        
        public int SampleRate
        {
            get { return _outputFormat.SampleRate; }
        }

        public bool IsRendering
        {
            get { return _isRendering; }
        }

        public bool Unregistered
        {
            get { return _unregistered; }
            set { _unregistered = value; }
        }

        public event PercentRenderedEventHandler PercentRendered;
        public event RenderingCompleteEventHandler RenderingComplete;
        public event RenderingPhaseEventHandler RenderingPhase;

        /// <summary>
        /// Returns true when WaveFileReader can open the file. An unreadable file raises the
        /// reader's exception instead of returning false.
        /// </summary>
        public static bool ValidateSampleFile(String filename)
        {
            using (new WaveFileReader(filename))
            {
                return true;
            }
        }
        
        public static bool ValidateSampleFileSize(String filename)
        {
            var fileInfo = new FileInfo(filename);
            const int maximumFileSizeBytes = 1048576; // 1 MB

            // A file of exactly 1048576 bytes still passes, since only larger files are rejected.
            if (fileInfo.Length > maximumFileSizeBytes)
                return false;

            return true;
        }

        #region Event Triggers
        private void OnPercentChanged(int percent)
        {
            if (PercentRendered != null)
                PercentRendered(percent);
        }

        private void OnPhaseChanged(string phase)
        {
            if (RenderingPhase == null) return;

            // During split rendering AdditionalInfo holds the current pad's name, so a phase
            // reads, for example, "Rendering song Kick".
            if (!String.IsNullOrWhiteSpace(AdditionalInfo))
                phase = phase + " " + AdditionalInfo;

            RenderingPhase(phase);
        }

        private void OnRenderingComplete()
        {
            if (RenderingComplete != null)
                RenderingComplete();
        }
#endregion

        #region Rendering Methods
       ///<exception cref="Exception"><c>Exception</c>.</exception>
        public void MixDown()
        {
            try
            {
                _isAbort = false;
                // Each mixdown starts at time zero.
                _currentSongOffset = 0;
                _currentSongOffsetTimeSpan = TimeSpan.Zero;
                if (!Directory.Exists(_tempDirectory))
                    Directory.CreateDirectory(_tempDirectory);

                // This must run before Render, because AddHit looks pads up in _padByteCache and a
                // missing ID throws KeyNotFoundException.
                ProcessKitSamples();
                GC.Collect();

                if (Options.SplitPadTracksToSeparateOutputFiles)
                {
                    // Records every pad's mute flag so the finally block can restore them, even if
                    // a render throws.
                    var mutedPads = new Dictionary<ProjectDataSet.PadRow, bool>();

                    try
                    {
                        foreach (var pad in _project.Pad)
                            mutedPads.Add(pad, pad.IsMute);

                        // Only pads that are unmuted at the start and have at least one track get
                        // their own file. Muted pads stay muted throughout.
                        var unmutedPadsWithTracks = _project.Pad.Where(p => !p.IsMute).Where(p => p.GetTrackRows().Length > 0).ToList();

                        foreach (var pad in unmutedPadsWithTracks)
                        {
                            // Each pass renders the whole song with only this pad audible, because
                            // RenderPattern skips muted pads. Metronome and nag hits land in their
                            // own mixers and are written alongside the pad's file.
                            AdditionalInfo = pad.Name;

                            // Mute all other pads with tracks
                            unmutedPadsWithTracks.Where(p => p != pad).ToList().ForEach(p => p.IsMute = true);

                            // Unmute current
                            pad.IsMute = false;

                            // Reset so every pad's file starts at time zero rather than after the
                            // previous pass.
                            _currentSongOffset = 0;
                            _currentSongOffsetTimeSpan = TimeSpan.Zero;
                            // Only the project's first song is rendered.
                            Render(_project.Song[0]);

                            // RenderSong has already written and disposed these mixers but left
                            // them in the dictionary. Removing them stops the next pass from
                            // writing this pad's, the metronome's or the nag track again, and lets
                            // those tracks start empty.
                            DisposeAndRemovePadMixer(pad.ID);
                            DisposeAndRemovePadMixer(GetFakePadIDForMetronome());
                            DisposeAndRemovePadMixer(GetFakePadIDForUnregisteredSound());
                            GC.Collect();
                        }
                    }
                    finally
                    {
                        // Restore mute status of pads
                        foreach (var pad in mutedPads.Keys)
                            pad.IsMute = mutedPads[pad];

                        AdditionalInfo = null;
                    }
                }
                else
                {
                    Render(_project.Song[0]);
                }

                // Also raised after Stop, because an abort only ends RenderSong early.
                OnRenderingComplete();
            }
            catch (Exception e)
            {
                DebugOut.WriteException(e, "Exception while rendering song");
                // Rethrown unchanged after logging, and the finally block still runs Cleanup.
                throw;
            }
            finally
            {
                Cleanup();
            }
        }
		
        private void DisposeAndRemovePadMixer(int padID)
        {
            // Unknown IDs are ignored. The mixer is disposed after its entry is removed.
            if (_mixersByPadID.ContainsKey(padID))
            {
                using(_mixersByPadID[padID])
                    _mixersByPadID.Remove(padID);
            }
        }

        protected string AdditionalInfo { get; set; }

        public void Cleanup()
        {
            if (Directory.Exists(_tempDirectory))
                Directory.Delete(_tempDirectory, true);

            // Drops the cached sample bytes so the memory can be reclaimed.
            _padByteCache.Clear();

            // The mixers left after a master or stereo file is written, or after an abort.
            foreach (var mixer in _mixersByPadID.Values)
                mixer.Dispose();
            _mixersByPadID.Clear();
        }

        private void ProcessKitSamples()
        {
            OnPhaseChanged("Processing sample data");

            // Master volume as a factor applied to every prepared sample, so 80 gives 0.8.
            var gainFactor = ConfigOptions.MasterMixdownVolume / 100f;

            _padByteCache.Clear();

            // NewPadRow builds a row without adding it to the Pad table. The metronome therefore
            // is not rendered as a regular pad and does not lower the fake-ID minimum.
            var metronomeFakePad = _project.Pad.NewPadRow();
            metronomeFakePad.Filename = _metronomeFilename;
            metronomeFakePad.IsMute = false;
            metronomeFakePad.MidiNote = 0;
            metronomeFakePad.Name = "Metronome";
            metronomeFakePad.Pan = 0;
            metronomeFakePad.Volume = ConfigOptions.DefaultPadVolume;
            var metronomeSample = _samplePreparer.PrepareSample(metronomeFakePad, gainFactor, out _sampleRate);
            // Fake IDs are derived from the smallest real pad ID, so an empty Pad table makes Min
            // throw.
            _padByteCache.Add(GetFakePadIDForMetronome(), File.ReadAllBytes(metronomeSample));

            int fakePadIDForUnregisteredSound = GetFakePadIDForUnregisteredSound();

            // PrepareSample reads from a file path, so the embedded resource is first saved into
            // the temp folder. It is then prepared with pan 0 and gain 1.75.
            using (Stream stream = Utilities.GetResourceStream("Metronome.WAV"))
            {
                var unregisteredNoiseFile = Path.Combine(_tempDirectory, "UnregisteredNoise.WAV");
                Utilities.SaveStreamToFile(unregisteredNoiseFile, stream);
                var hiddenNoiseSample = File.ReadAllBytes(_samplePreparer.PrepareSample(fakePadIDForUnregisteredSound, unregisteredNoiseFile, ConfigOptions.DefaultPadVolume, 0, 1.75f));
                _padByteCache.Add(fakePadIDForUnregisteredSound, hiddenNoiseSample);
            }

            // Pads are prepared concurrently, muted ones included, and each writes its own temp
            // file named by pad ID. The lock serialises access to the Dictionary, which is not
            // thread-safe. A duplicate pad ID makes Add throw, which surfaces as an
            // AggregateException.
            Parallel.ForEach(_project.Pad.Cast<ProjectDataSet.PadRow>(),  pad =>
                                 {
                                     var sampleTempFile = _samplePreparer.PrepareSample(pad, gainFactor, out _sampleRate);
                                     var sampleBytes = File.ReadAllBytes(sampleTempFile);
                                     lock (_padByteCache)
                                         _padByteCache.Add(pad.ID, sampleBytes);
                                 });
        }

        /// <exception cref="Exception"><c>Exception</c>.</exception>
        public void Render(ProjectDataSet.SongRow song)
        {
            _currentSong = song;
            RenderSong();
        }

        /// <summary>
        /// Only sets a flag. RenderPattern checks it after each step and RenderSong after each
        /// repeat, so rendering ends at the next check rather than at once.
        /// </summary>
        public void Stop()
        {
            OnPhaseChanged("Aborting...");
            _isAbort = true;
        }

        private int GetFakePadIDForMetronome()
        {
            // One below the smallest pad ID, so neither fake ID collides with a real pad. For
            // example, pads 1 to 8 give 0 for the metronome and -1 for the nag sound.
            return _project.Pad.Min(pad => pad.ID) - 1;
        }

        private int GetFakePadIDForUnregisteredSound()
        {
            return GetFakePadIDForMetronome() - 1;
        }

        private void RenderSong()
        {
            OnPhaseChanged("Rendering song");

            var songParts = _currentSong.GetSongPartRows();
            if (songParts.Length == 0)
                return;

            // Parts are ordered by SongPartComparer before playback, and the count-in uses the
            // first part's pattern.
            Array.Sort(songParts, new SongPartComparer());

            var part = 0;

            if (_options.IncludeCountIn && songParts.Length > 0)
                RenderCountIn(songParts[0]);

            foreach (var songPart in songParts)
            {
                OnPhaseChanged("Rendering part " + songPart.SortOrder + " [" + songPart.PatternRow.Name + "]");

                // A part with zero repeats renders nothing but still counts toward progress.
                for (var x = 0; x < songPart.Repeats; x++)
                {
                    _currentPattern = songPart.PatternRow;
                    RenderPattern();

                    if (_isAbort)
                    {
                        _isRendering = false;
                        return;
                    }
                }

                part++;
                // Progress is reported per finished part, so 3 parts report 33, 66 and 100.
                var percent = 100f*part/songParts.Length;
                OnPercentChanged((int) percent);
            }

            OnPhaseChanged("Processing WAV data");

            // Trim all the tracks
            foreach (var mixer in _mixersByPadID.Values)
            {
                // Each mixer is trimmed and rewound before any output is read from it.
                mixer.Trim();
                mixer.Position = 0;
            }

            OnPhaseChanged("Saving mixdown to disk");

            if (_unregistered)
            {
                const uint nagInterval = 4;
                var timeBetweenNagSounds = TimeSpan.FromSeconds(nagInterval);
                var fakePadIDForUnregisteredSound = GetFakePadIDForUnregisteredSound();
                
                var gainFactor = ConfigOptions.MasterMixdownVolume/100f;

                // Places a nag hit every 4 seconds, from 4 seconds up to but not including the
                // song end. A 10-second song gets hits at 4 s and 8 s.
                for (var nagSoundTime = timeBetweenNagSounds; nagSoundTime < _currentSongOffsetTimeSpan; nagSoundTime += timeBetweenNagSounds)
                {
                    // The 1.75 factor is applied again here as the hit volume, on top of the gain
                    // already baked into the prepared sample.
                    AddHit(fakePadIDForUnregisteredSound, gainFactor * 1.75f, nagSoundTime);
                }
            }

            if (Options.SplitPadTracksToSeparateOutputFiles)
            {
                foreach (var mixerForPad in _mixersByPadID)
                {
                    // Each mixer is disposed after writing but stays in _mixersByPadID until
                    // MixDown or Cleanup removes it.
                    using (var mixer = mixerForPad.Value)
                    {
                        mixer.Position = 0;
                        WaveFileWriter.CreateWaveFile(GetPadTrackName(mixerForPad.Key), mixer);
                    }
                }
            }
            else
            {
                // Sums all mixers. Without pad splitting there is only the key-0 mixer.
                var masterMixer = new WaveMixerStream32();
                foreach (var track in _mixersByPadID.Values)
                {
                    masterMixer.Position = 0;
                    track.Position = 0;
                    masterMixer.AddInputStream(track);
                }

                masterMixer.Position = 0;

                // Stereo splitting takes precedence over the master file. With neither option set,
                // nothing is written.
                if (_options.SplitStereoTracksToSeparateOutputFiles)
                {
                    masterMixer.Position = 0;
                    var stereoSplitter = new StereoSplitter(masterMixer, GetTrackFileName("Left"), GetTrackFileName("Right"));
                    OnPhaseChanged("Splitting stereo track");
                    stereoSplitter.SplitStereoTrackToMonoTracks();
                }
                else if (_options.GenerateMasterOutputFile)
                {
                    masterMixer.Position = 0;
                    WaveFileWriter.CreateWaveFile(_options.MasterOutputFilename, masterMixer);
                    // The file is listed only once, even if several renders produce it.
                    if(!_results.FilesGenerated.Contains(_options.MasterOutputFilename))
                        _results.FilesGenerated.Add(_options.MasterOutputFilename);
                }
            }

            _isRendering = false;
        }

        private string GetPadTrackName(int padID)
        {
            var pad = _project.Pad.FirstOrDefault(p => p.ID == padID);
            // Real pads use their name. Of the fake IDs, the metronome's gets "Metronome" and any
            // other ID gets "_unregistered_".
            var trackName = pad != null ? pad.Name : (padID == GetFakePadIDForMetronome()) ? "Metronome" : "_unregistered_";
            return GetTrackFileName(trackName);
        }

        private string GetTrackFileName(string trackName)
        {
            var trackFileName = Util.AppendTextToFilenameWithSameExtension(_options.MasterOutputFilename, " (" + trackName + ")");
            // Calling this also records the file in the results, without duplicates across pad
            // passes.
            if(!_results.FilesGenerated.Contains(trackFileName))
                _results.FilesGenerated.Add(trackFileName);

            return trackFileName;
        }

        /// <summary>
        /// Plays one bar of the first pattern on the metronome before the song, whether or not
        /// IncludeMetronome is set, and advances the song offset past it.
        /// </summary>
        private void RenderCountIn(ProjectDataSet.SongPartRow songPartRow)
        {
            int padID = GetFakePadIDForMetronome();

            var pattern = songPartRow.PatternRow;
            var stepLengthMillis = CalculatePatternStepLengthMillis(pattern);

            // Capped at ProjectDataSet.StepCount. For example, 4 beats by 4 divisions gives 16
            // steps, with clicks at step 0 (volume 1) and at steps 4, 8 and 12 (volume 0.75).
            for (var patternStep = 0; patternStep < Math.Min(pattern.Beats * pattern.Divisions, ProjectDataSet.StepCount); patternStep++)
            {
                if (patternStep == 0)
                    AddHitAtCurrentPosition(padID, 1, TimeSpan.Zero);
                else if (patternStep % pattern.Divisions == 0)
                    AddHitAtCurrentPosition(padID, .75f, TimeSpan.Zero);

                _currentSongOffset += stepLengthMillis*_sampleRate/1000.0;
                _currentSongOffsetTimeSpan += Utilities.FromMillisecondsHighPrecision(stepLengthMillis);
            }
        }

        private void RenderPattern()
        {
            var pattern = _currentPattern;

            // True only while a pattern is being walked, and cleared on every exit, including
            // abort.
            _isRendering = true;

            var stepLengthMillis = CalculatePatternStepLengthMillis(pattern);

            // array tracks
            var tracks = pattern.GetTrackRows();

            // loop for patterns...
            for (var patternStep = 0; patternStep < Math.Min(pattern.Beats * pattern.Divisions, ProjectDataSet.StepCount); patternStep++)
            {
                // Metronome clicks follow the count-in rule: accented on the first step and softer
                // on each later beat.
                if (_options.IncludeMetronome && patternStep % pattern.Divisions == 0)
                {
                    if (patternStep == 0)
                        AddHitAtCurrentPosition(GetFakePadIDForMetronome(), 1, TimeSpan.Zero);
                    else if (patternStep % pattern.Divisions == 0)
                        AddHitAtCurrentPosition(GetFakePadIDForMetronome(), .75f, TimeSpan.Zero);
                }
                // Step on/off flags sit in the track row's columns starting at index 4. A null or
                // false cell means no hit.
                var stepColumnIndex = 4 + patternStep;
                for (var trackIndex = 0; trackIndex < tracks.Length; trackIndex++)
                {
                    var track = tracks[trackIndex];

                    // Tracks without a pad and tracks of muted pads are skipped, which is how
                    // split rendering isolates one pad.
                    if (track.PadRow != null && !track.PadRow.IsMute)
                    {
                        if (!track.IsNull(stepColumnIndex) && (bool) track[stepColumnIndex])
                        {
                            TimeSpan randomTimingOffset = TimeSpan.Zero;
                            if (_maxRandomTimingPercent > 0)
                            {
                                // The cast applies to stepLengthMillis only. For example, 125.0 ms
                                // at 10% gives 125*10/100 = 12, and Next(0, 12) delays the hit by
                                // 0 to 11 ms. Hits are never moved earlier.
                                var maxTimingOffset = (int) stepLengthMillis*_maxRandomTimingPercent/100;
                                randomTimingOffset = Utilities.FromMillisecondsHighPrecision(_random.Next(0, maxTimingOffset));
                            }

                            var randomVolumeOffset = 1f;
                            if (_maxRandomVolumePercent > 0)
                                randomVolumeOffset = _random.Next(100 - _maxRandomVolumePercent, 100 + _maxRandomVolumePercent)/100f;

                            AddHitAtCurrentPosition(track.PadRow.ID, randomVolumeOffset, randomTimingOffset);
                        }
                    }
                }

                // Checked after the step's hits are placed and before the offset advances.
                if (_isAbort)
                {
                    _isRendering = false;
                    return;
                }

                // A 125 ms step at 44100 Hz adds 5512.5 sample frames. The offset is a double, so
                // fractions accumulate.
                _currentSongOffset += stepLengthMillis*_sampleRate/1000.0;
                _currentSongOffsetTimeSpan += Utilities.FromMillisecondsHighPrecision(stepLengthMillis);
            }

            _isRendering = false;
        }

        /// <summary>
        /// The cache lookup uses the real pad ID before it is collapsed, so each hit keeps its own
        /// pad's sound even when all hits share one mixer. The cached bytes are decoded afresh for
        /// every hit.
        /// </summary>
        private void AddHit(int padID, float volumeOffset, TimeSpan time)
        {
            var data = _padByteCache[padID];

            if(!_options.SplitPadTracksToSeparateOutputFiles)
                padID = 0; // Single padID so all sounds go to the same mixer.

            PlacementMixer mixer;
            if (!_mixersByPadID.ContainsKey(padID))
            {
                mixer = new PlacementMixer(_outputFormat);
                _mixersByPadID.Add(padID, mixer);
            }

            mixer = _mixersByPadID[padID];

            using(var stream = new MemoryStream(data))
            using (var waveStream = new WaveFileReader(stream))
            using (var volumeStream = new VolumePanStream(waveStream, volumeOffset, 0))
            {
                // Only 32-bit streams match the mixers' float format. Any other depth throws
                // NotImplementedException and ends the mixdown.
                if(volumeStream.WaveFormat.BitsPerSample == 32)
                {
                    mixer.AddPlacement(volumeStream, time);
                }
                else
                    throw new NotImplementedException("Not supported: " + waveStream.WaveFormat.BitsPerSample);
                waveStream.Close();
            }
        }

        private void AddHitAtCurrentPosition(int padID, float randomVolumeOffset, TimeSpan randomTimingOffset)
        {
            // Timing jitter is added to the current song time. Callers pass TimeSpan.Zero for hits
            // without jitter.
            AddHit(padID, randomVolumeOffset, _currentSongOffsetTimeSpan + randomTimingOffset);
        }

        private double CalculatePatternStepLengthMillis(ProjectDataSet.PatternRow pattern)
        {
            // Passing _currentSong lets patterns set to use the song tempo follow it. With a null
            // song, they fall back to their own tempo.
            return Utilities.CalculatePatternStepLengthMillis(pattern, _currentSong);
        }
        #endregion

        /// <summary>
        /// Sets the song whose tempo the step lengths use, without rendering it.
        /// </summary>
        public void SetCurrentSong(ProjectDataSet.SongRow song)
        {
            _currentSong = song;
        }
    }
}
