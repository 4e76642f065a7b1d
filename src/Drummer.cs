/*
 * Plays drum patterns and songs by triggering DirectSound samples on a dedicated play thread, and
 * reports progress through public events raised on a separate event thread. Each Play overload
 * stores the song, part or pattern in fields, checks the kit, then starts the event thread and the
 * play thread. The play thread walks song parts and pattern steps, triggers pad samples and
 * metronome clicks, and waits out each step. It does not raise events itself but records them in a
 * shared EventInfo. EventLoop polls that record, raises the matching event and clears the slot.
 * Stop sets _isAbort, joins both threads with a timeout and aborts any that are still alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.DirectX.DirectSound;
using NAudio.Wave;
using RhythmRascal.Util;
using RhythmRascal.Data;
using Buffer=Microsoft.DirectX.DirectSound.SecondaryBuffer;

namespace Tordevex.Sounds
{
    public class Drummer : IDisposable
    {
        /// <summary>
        /// Mailbox shared between the play thread and the event thread. Each field holds only the
        /// latest pending notification, so a newer write replaces one that EventLoop has not raised
        /// yet. A value of -1, null or false means nothing is pending.
        /// </summary>
        private class EventInfo
        {
            /// <summary>
            /// EventLoop resets this to -1 after raising StepPlayed, so -1 can never be reported as
            /// a step.
            /// </summary>
            internal int FireStepNumber = -1;
            internal ProjectDataSet.SongPartRow FirePartRow;
            internal SongPartPatternPlayRepeatInfo FireSongPartPatternPlayInfo;
            internal ProjectDataSet.PatternRow FirePatternRow;
            internal bool FireStartedEvent;
            internal bool FireStoppedEvent;
        }

        /// <summary>
        /// Payload of SongPartPatternPlayed. CurrentSongPartPatternPlayNumber is zero-based, so a
        /// part with Repeats 3 reports 0, 1 and 2, each with a total of 3.
        /// </summary>
        public class SongPartPatternPlayRepeatInfo
        {
            public ProjectDataSet.SongPartRow PartRow;
            public int CurrentSongPartPatternPlayNumber;
            public int TotalSongPartPatternPlayNumber;
        }

        private readonly EventInfo _eventInfo = new EventInfo();
        private readonly Device _device;
        /// <summary>
        /// One prepared sample per pad. This dictionary owns the samples and disposes them when a
        /// pad is replaced or removed, and in Cleanup.
        /// </summary>
        private readonly Dictionary<ProjectDataSet.PadRow, Sample> _kit;
        /// <summary>
        /// Folder under the per-process temp root where every SamplePreparer created here writes
        /// its prepared files.
        /// </summary>
        private readonly string _tempFolderRoot = string.Empty;
        private ProjectDataSet.PatternRow _currentPattern;
        private ProjectDataSet.SongRow _currentSong;
        private ProjectDataSet.SongPartRow _currentSongPart;
        /// <summary>
        /// Index of the step most recently started by PlayPattern or PlayCountIn. Other threads
        /// read it through CurrentStep.
        /// </summary>
        private int _currentStep;
        private Thread _eventThread;
        /// <summary>
        /// Cooperative stop flag. Play clears it and Stop sets it. The play loops check it once per
        /// step, and EventLoop exits once it is set and nothing is pending.
        /// </summary>
        private bool _isAbort;
        private bool _isPatternLooping;
        private bool _isPlaying;
        private bool _isSongLooping;
        private bool _metronomeEnabled;
        private bool _countInEnabled;
        private Sample _metronomeFirstBeat;
        private Sample _metronomeOtherBeats;
        private Thread _playThread;
        /// <summary>
        /// Start time of the current step. WaitForNextStep measures from it, so the time spent
        /// triggering samples counts toward the step length instead of being added to it.
        /// </summary>
        private DateTime _stepStarted;


        public Drummer(Device device)
        {
            _tempFolderRoot = Path.Combine(RhythmRascal.Data.Util.GetTempFolderRootForThisProcess(), "Playback");
            _device = device;
            _kit = new Dictionary<ProjectDataSet.PadRow, Sample>();
        }

        public bool MetronomeEnabled
        {
            get { return _metronomeEnabled; }
            set { _metronomeEnabled = value; }
        }

        public bool CountInEnabled
        {
            get { return _countInEnabled; }
            set { _countInEnabled = value; }
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
        }

        public int CurrentStep
        {
            get { return _currentStep; }
        }


        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        public event StepPlayedEventHandler StepPlayed;
        public event PatternPlayedEventHandler PatternPlayed;
        public event SongPartPlayedEventHandler SongPartPlayed;
        public event SongPartPatternPlayInfoEventHandler SongPartPatternPlayed;
        public event EventHandler PlaybackStarted;
        public event EventHandler PlaybackStopped;

        /// <summary>
        /// Replaces any live play thread, then marks PlaybackStarted as pending before the new
        /// thread starts. Because EventLoop checks the started flag first, it is raised ahead of
        /// any part, pattern or step notification pending in the same pass.
        /// </summary>
        private void StartPlayThread(ThreadStart playMethod)
        {
            {
                if (_playThread != null && _playThread.IsAlive)
                {
                    try
                    {
                        _playThread.Abort();
                    }
                    catch (Exception e)
                    {
                        DebugOut.WriteException(e, "Error in Drummer.StartPlayThread");
                    }
                }

                // Runs at the highest priority so that step timing competes less with other
                // threads.
                _playThread = new Thread(playMethod)
                                  {
                                      Priority = ThreadPriority.Highest,
                                      Name = "Drummer Play Thread"
                                  };

                FireStartedEvent();
                _playThread.Start();
            }
        }

        /// <summary>
        /// Starting a new event thread also ends the loop of an old one, because EventLoop keeps
        /// running only while _eventThread refers to its own thread.
        /// </summary>
        private void StartEventThread()
        {
            if (_eventThread != null && _eventThread.IsAlive)
            {
                try
                {
                    _eventThread.Abort();
                }
                catch (Exception e)
                {
                    DebugOut.WriteException(e, "Error in Drummer.StartPlayThread");
                }
            }

            _eventThread = new Thread(EventLoop);
            _eventThread.Name = "Drummer Event Thread";
            _eventThread.Start();
        }

        public void SetCurrentSong(ProjectDataSet.SongRow song)
        {
            _currentSong = song;
        }

        /// <summary>
        /// Sets the click played on step 0. The new sample is prepared and initialized before the
        /// old one is disposed, so if preparation throws, the previous click stays in place.
        /// </summary>
        public void SetMetronomeFirstBeat(string filename)
        {
            var preparer = new SamplePreparer(_tempFolderRoot);
            var metronome = new Sample(preparer.PrepareSample(-1, filename, 100, 0, 1.0f));
            metronome.Initialize(_device);

            if (_metronomeFirstBeat != null)
            {
                // This empty using block exists only to dispose the previous sample.
                using (_metronomeFirstBeat)
                {
                }
            }

            _metronomeFirstBeat = metronome;
        }

        public void SetMetronomeOtherBeats(string filename)
        {
            var preparer = new SamplePreparer(_tempFolderRoot);
            // Works the same way as SetMetronomeFirstBeat but passes -2 and 75. This click is
            // played at the start of each later beat.
            var metronome = new Sample(preparer.PrepareSample(-2, filename, 75, 0, 1.0f));
            metronome.Initialize(_device);

            if (_metronomeOtherBeats != null)
            {
                using (_metronomeOtherBeats)
                {
                }
            }

            _metronomeOtherBeats = metronome;
        }

        /// <summary>
        /// Calls BuildPad for every row. Pads that are already in the kit get a freshly prepared
        /// sample, and the old sample is disposed.
        /// </summary>
        public void BuildDrumKit(ProjectDataSet.PadDataTable padTable)
        {
            foreach (ProjectDataSet.PadRow row in padTable.Rows)
            {
                BuildPad(row);
            }
        }

        public void BuildPad(ProjectDataSet.PadRow padRow)
        {
            var preparer = new SamplePreparer(_tempFolderRoot);
            // Scales the configured volume to a factor, so 80 becomes 0.8.
            float playbackVolume = ConfigOptions.MasterPlaybackVolume/100.0f;
            var s = new Sample(preparer.PrepareSample(padRow, playbackVolume));
            s.Initialize(_device);

            // The existing entry is removed before Add because Dictionary.Add throws on a
            // duplicate key.
            if (_kit.ContainsKey(padRow))
            {
                using (_kit[padRow])
                {
                }
                _kit.Remove(padRow);
            }

            _kit.Add(padRow, s);
        }

        /// <summary>
        /// Returns true when the WaveFileReader constructor can open the file. Any failure to open
        /// it reaches the caller as that constructor's exception.
        /// </summary>
        public bool ValidateSampleFile(string filename)
        {
            using (new WaveFileReader(filename))
            {
                return true;
            }
        }

        public void RemovePad(ProjectDataSet.PadRow padRow)
        {
            if (_kit.ContainsKey(padRow))
            {
                using (_kit[padRow])
                {
                }
                _kit.Remove(padRow);
            }
        }

        /// <summary>
        /// Both song and pattern Play call this before either thread starts. Any pad whose entry is
        /// null is rebuilt through BuildPad.
        /// </summary>
        public void CheckKit()
        {
            foreach (ProjectDataSet.PadRow row in _kit.Keys)
            {
                if (_kit[row] == null)
                {
                    BuildPad(row);
                }
            }
        }


        /// <summary>
        /// Stores the song state before either thread starts, because PlaySongFromPart reads
        /// _currentSong and _currentSongPart when it begins. A playback that is still running is
        /// stopped first, since its thread cannot be aborted.
        /// </summary>
        public void Play(ProjectDataSet.SongPartRow startAtPart, bool loopSong)
        {
            if (_playThread != null && _playThread.IsAlive)
            {
                Stop();
            }
            _isSongLooping = loopSong;
            _isAbort = false;
            _currentSong = startAtPart.SongRow;
            _currentSongPart = startAtPart;

            // The kit is checked on the calling thread before the play thread starts.
            CheckKit();

            StartEventThread();
            StartPlayThread(PlaySongFromPart);
        }

        /// <summary>
        /// Previews a single pattern. PlayPattern reads _currentPattern and _isPatternLooping, and
        /// WaitForNextStep needs _currentSong for the step length.
        /// </summary>
        public void Play(ProjectDataSet.SongRow song, ProjectDataSet.PatternRow pattern, bool loop)
        {
            if (_playThread != null && _playThread.IsAlive)
            {
                Stop();
            }
            _isPatternLooping = loop;
            _isAbort = false;
            _currentSong = song;
            _currentPattern = pattern;

            CheckKit();

            StartEventThread();
            StartPlayThread(PlayPattern);
        }

        /// <summary>
        /// Play loops notice _isAbort after the sounds of their current step and before they wait.
        /// Each join then allows up to one second before the thread is aborted.
        /// </summary>
        public void Stop()
        {
            _isAbort = true;
            _isPlaying = false;

            if (_playThread != null)
            {
                _playThread.Join(1000);
                if (_playThread.IsAlive)
                {
                    try
                    {
                        _playThread.Abort();
                    }
                    catch (Exception e)
                    {
                        DebugOut.WriteException(e, "Error in Drummer.Stop - aborting playThread");
                    }
                }
            }

            if (_eventThread != null)
            {
                _eventThread.Join(1000);
                if (_eventThread.IsAlive)
                {
                    try
                    {
                        _eventThread.Abort();
                    }
                    catch (Exception e)
                    {
                        DebugOut.WriteException(e, "Error2 in StartPlayThread - aborting eventThread");
                    }
                }
            }

            // Both threads have ended, so the event is raised here rather than left pending.
            FireStopEventFromThread(null);
        }

        /// <summary>
        /// Plays one pad immediately on the caller's thread. PlayPattern also calls it for every
        /// hit. A pad that is not in the kit is built on first use, so that hit also pays the
        /// preparation cost.
        /// </summary>
        public void Play(ProjectDataSet.PadRow pad)
        {
            if (!_kit.ContainsKey(pad))
            {
                BuildPad(pad);
            }

            _kit[pad].Play();
        }

        /// <summary>
        /// Plays the part's pattern once per repeat. For each repeat it records repeat info and the
        /// part row, then calls PlayPattern. If Repeats is 0 or less, only the part notification is
        /// recorded. It returns early while _isPlaying is set, which is the flag PlayPattern uses
        /// to refuse re-entry.
        /// </summary>
        private void PlaySongPart(ProjectDataSet.SongPartRow part)
        {
            _currentSongPart = part;
            if (_isPlaying)
            {
                return;
            }
            FireSongPartEvent(part);

            // With Repeats 2, repeat notifications (0, 2) and then (1, 2) are recorded, and the
            // pattern plays twice.
            for (int i = 0; i < part.Repeats; i++)
            {
                FireSongPartRepeatEvent(part, i, part.Repeats);
                _currentPattern = part.PatternRow;
                FireSongPartEvent(part);
                PlayPattern();

                if (_isAbort)
                {
                    _isPlaying = false;
                    _isPatternLooping = false;
                    _currentSongPart = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Sorts the parts with SongPartComparer and plays every part whose SortOrder is at least
        /// that of the starting part, with an optional count-in before each pass. With SortOrders
        /// 1, 2 and 3 and a start at part 2, the first pass plays 2 and 3, and each later pass
        /// plays 1, 2 and 3 while _isSongLooping stays true.
        /// </summary>
        private void PlaySongFromPart()
        {
            ProjectDataSet.SongPartRow[] rows = _currentSong.GetSongPartRows();
            if (rows.Length == 0)
            {
                return;
            }
            Array.Sort(rows, new SongPartComparer());
            ProjectDataSet.SongPartRow startingPart = _currentSongPart;


            do
            {
                if (_countInEnabled && rows.Length > 0)
                {
                    PlayCountIn(startingPart);
                }
                foreach (ProjectDataSet.SongPartRow part in rows)
                {

                    // A null _currentSongPart here means that the abort path in PlaySongPart has
                    // already cleared it.
                    if (_currentSongPart == null)
                    {
                        return;
                    }
                    if (part.SortOrder >= startingPart.SortOrder)
                    {
                       
                        PlaySongPart(part);
                    }
  

                    if (_isAbort)
                    {

                        _isPlaying = false;
                        _isPatternLooping = false;
                        _currentSongPart = null;
                        return;
                    }

                }

                //After the first play-through we set things back to the beginning!
                startingPart = rows[0];
            } while (_isSongLooping);

            // On a normal finish the loop flags are cleared and PlaybackStopped is marked pending.
            // The abort returns skip this, and Stop raises PlaybackStopped itself.
            _isPlaying = false;
            _isPatternLooping = false;
            _currentSongPart = null;


            FireStoppedEvent();
        }


        /// <summary>
        /// Plays one pass of the starting part's pattern with only metronome clicks and no pads,
        /// whether or not _metronomeEnabled is set. Step notifications are still recorded. With 4
        /// beats of 4 divisions, 16 steps run, with the first-beat click at step 0 and the other
        /// click at steps 4, 8 and 12.
        /// </summary>
        private void PlayCountIn(ProjectDataSet.SongPartRow songPartRow)
        {
            FireSongPartEvent(songPartRow);

            ProjectDataSet.PatternRow currentPattern = songPartRow.PatternRow;

            // The step count is capped at ProjectDataSet.StepCount, even when Beats times
            // Divisions is larger.
            for (int currentStep = 0;
                 currentStep < Math.Min(currentPattern.Beats*currentPattern.Divisions, ProjectDataSet.StepCount);
                 currentStep++)
            {
                _stepStarted = DateTime.Now;
                _currentStep = currentStep;
                FireStepEvent(currentStep);
                // If _metronomeFirstBeat is null, step 0 falls through to the other-beat click
                // when one is set.
                if (currentStep%currentPattern.Divisions == 0)
                {
                    if (_metronomeFirstBeat != null && currentStep == 0)
                    {
                        _metronomeFirstBeat.Play();
                    }
                    else if (_metronomeOtherBeats != null && currentStep%currentPattern.Divisions == 0)
                    {
                        _metronomeOtherBeats.Play();
                    }
                }

                if (_isAbort)
                {
                    _isPlaying = false;
                    _isPatternLooping = false;
                    return;
                }

                WaitForNextStep(currentPattern);
            }
        }

        /// <summary>
        /// Plays every step of the pattern once, and again for each pass while _isPatternLooping is
        /// set. It returns at once if _isPlaying is already set. Any exception is logged and
        /// _isPlaying is cleared, so a later Play is not refused.
        /// </summary>
        private void PlayPattern()
        {
            // The pattern is copied into a local, so a later change to _currentPattern does not
            // switch patterns in the middle of this call, including across its looping passes.
            ProjectDataSet.PatternRow currentPattern = _currentPattern;

            if (_isPlaying)
            {
                return;
            }

            _isPlaying = true;

            try
            {
                FirePatternEvent(currentPattern);

                ProjectDataSet.TrackRow[] rows = currentPattern.GetTrackRows();

                do
                {
                    for (int currentStep = 0;
                         currentStep < Math.Min(currentPattern.Beats*currentPattern.Divisions, ProjectDataSet.StepCount);
                         currentStep++)
                    {
                        _stepStarted = DateTime.Now;
                        _currentStep = currentStep;
                        FireStepEvent(currentStep);

                        if (_metronomeEnabled)
                        {
                            if (_metronomeFirstBeat != null && currentStep == 0)
                            {
                                _metronomeFirstBeat.Play();
                            }
                            else if (_metronomeOtherBeats != null && currentStep%currentPattern.Divisions == 0)
                            {
                                _metronomeOtherBeats.Play();
                            }
                        }

                        // Step flags are stored in the track row from column 4 onward, so step 0
                        // is column 4 and step 15 is column 19.
                        int columnIndex = 4 + currentStep;

                        // Index is Track index.
                        for (int i = 0; i < rows.Length; i++)
                        {
                            ProjectDataSet.TrackRow track = rows[i];
                            if (track.PadRow != null)
                            {
                                if (!track.PadRow.IsMute)
                                {
                                    // A null cell counts as no hit.
                                    if (!track.IsNull(columnIndex) && ((bool) track[columnIndex]))
                                    {
                                        Play(track.PadRow);
                                    }
                                }
                            }
                        }

                        // Abort is checked after the step's sounds and before the wait, so Stop
                        // does not have to wait out the rest of the step.
                        if (_isAbort)
                        {
                            _isPlaying = false;
                            _isPatternLooping = false;
                            return;
                        }

                        WaitForNextStep(currentPattern);
                    }
                } while (_isPatternLooping);

                _isPlaying = false;
                _isPatternLooping = false;
            }
            catch (Exception e)
            {
                DebugOut.WriteException(e, "Error in Drummer.PlayPattern");
                _isPlaying = false;
            }
        }


        /// <summary>
        /// Gets the step length from the pattern and _currentSong and subtracts the time elapsed
        /// since _stepStarted. With a 125 ms step and 3 ms already spent, it waits about 122 ms. If
        /// the step has overrun, it does not wait, and the next step starts at once.
        /// </summary>
        private void WaitForNextStep(ProjectDataSet.PatternRow pattern)
        {
            TimeSpan play_length =
                Utilities.FromMillisecondsHighPrecision(Utilities.CalculatePatternStepLengthMillis(pattern, _currentSong));
            TimeSpan wait_time = _stepStarted + play_length - DateTime.Now;
            if (wait_time.TotalMilliseconds > 0)
            {
                TimerService.Wait(wait_time);
            }
        }


        #region EventFires

        /// <summary>
        /// Only records the step, and EventLoop raises StepPlayed. A step that has not yet been
        /// raised is overwritten, so subscribers may miss some step numbers.
        /// </summary>
        private void FireStepEvent(int stepNumber)
        {
            _eventInfo.FireStepNumber = stepNumber;
        }

        private void FirePatternEvent(ProjectDataSet.PatternRow pattern)
        {
            _eventInfo.FirePatternRow = pattern;
        }

        private void FireSongPartEvent(ProjectDataSet.SongPartRow part)
        {
            _eventInfo.FirePartRow = part;
        }

        private void FireSongPartRepeatEvent(ProjectDataSet.SongPartRow part, int currentPlayNumber, int totalPlayNumber)
        {
            var eventInfo = new SongPartPatternPlayRepeatInfo
                                {
                                    CurrentSongPartPatternPlayNumber = currentPlayNumber,
                                    TotalSongPartPatternPlayNumber = totalPlayNumber,
                                    PartRow = part
                                };
            _eventInfo.FireSongPartPatternPlayInfo = eventInfo;
        }

        private void FireStartedEvent()
        {
            _eventInfo.FireStartedEvent = true;
        }

        private void FireStoppedEvent()
        {
            _eventInfo.FireStoppedEvent = true;
        }

        #endregion

        #region Events

        /// <summary>
        /// Handlers run on the event thread. Their exceptions are logged so that one failing
        /// subscriber does not end EventLoop.
        /// </summary>
        private void FireSongPartEventFromThread(object part)
        {
            if (SongPartPlayed != null)
            {
                try
                {
                    SongPartPlayed(part as ProjectDataSet.SongPartRow);
                }
                catch (Exception e)
                {
                    DebugOut.WriteException(e, "Error in Drummer.FireSongPartEventFromThread");
                }
            }
        }

        /// <summary>
        /// The "as" cast passes null to handlers if the object is not a
        /// SongPartPatternPlayRepeatInfo.
        /// </summary>
        private void FireSongPartPatternPlayInfoEventFromThread(object partInfo)
        {
            if (SongPartPatternPlayed != null)
            {
                try
                {
                    SongPartPatternPlayed(partInfo as SongPartPatternPlayRepeatInfo);
                }
                catch (Exception e)
                {
                    DebugOut.WriteException(e, "Error in Drummer.FireSongPartPatternPlayInfoEventFromThread");
                }
            }
        }

        private void FirePatternEventFromThread(object pattern)
        {
            if (PatternPlayed != null)
            {
                try
                {
                    PatternPlayed(pattern as ProjectDataSet.PatternRow);
                }
                catch (Exception e)
                {
                    DebugOut.WriteException(e, "Error in Drummer.FirePatternEventFromThread");
                }
            }
        }

        /// <summary>
        /// Unboxes the int step number that EventLoop passes as an object.
        /// </summary>
        private void FireStepEventFromThread(object stepNumber)
        {
            if (StepPlayed != null)
            {
                try
                {
                    StepPlayed((int) stepNumber);
                }
                catch (Exception e)
                {
                    DebugOut.WriteException(e, "Error in Drummer.FireStepEventFromThread");
                }
            }
        }

        private void FireStartEventFromThread(object junk)
        {
            if (PlaybackStarted != null)
            {
                try
                {
                    PlaybackStarted(this, new EventArgs());
                }
                catch (Exception e)
                {
                    DebugOut.WriteException(e, "Error in Drummer.FireStartEventFromThread");
                }
            }
        }

        /// <summary>
        /// Both EventLoop and Stop call this, so PlaybackStopped handlers can run on either the
        /// event thread or the thread that calls Stop.
        /// </summary>
        private void FireStopEventFromThread(object junk)
        {
            if (PlaybackStopped != null)
            {
                try
                {
                    PlaybackStopped(this, new EventArgs());
                }
                catch (Exception e)
                {
                    DebugOut.WriteException(e, "Error in Drummer.FireStopEventFromThread");
                }
            }
        }

        #endregion

        /// <summary>
        /// Raises at most one event per pass, in a fixed priority order. It sleeps 1 ms only when
        /// nothing is pending. It returns only when no event is pending and _isAbort is set, so
        /// recorded events are raised before it exits, or once a newer event thread has taken its
        /// place, which then raises what is pending.
        /// </summary>
        private void EventLoop()
        {
            // The loop ends once _eventThread refers to a newer thread, or through the abort
            // return below.
            while (_eventThread == Thread.CurrentThread)
            {
                if (_eventInfo.FireStartedEvent)
                {
                    FireStartEventFromThread(null);
                    _eventInfo.FireStartedEvent = false;
                }
                else if (_eventInfo.FirePartRow != null)
                {
                    FireSongPartEventFromThread(_eventInfo.FirePartRow);
                    _eventInfo.FirePartRow = null;
                }
                else if (_eventInfo.FireSongPartPatternPlayInfo != null)
                {
                    FireSongPartPatternPlayInfoEventFromThread(_eventInfo.FireSongPartPatternPlayInfo);
                    _eventInfo.FireSongPartPatternPlayInfo = null;
                }
                else if (_eventInfo.FirePatternRow != null)
                {
                    FirePatternEventFromThread(_eventInfo.FirePatternRow);
                    _eventInfo.FirePatternRow = null;
                }
                else if (_eventInfo.FireStepNumber != -1)
                {
                    FireStepEventFromThread(_eventInfo.FireStepNumber);
                    _eventInfo.FireStepNumber = -1;
                }
                else if (_eventInfo.FireStoppedEvent)
                {
                    FireStopEventFromThread(null);
                    _eventInfo.FireStoppedEvent = false;
                }
                else if (_isAbort)
                {
                    DebugOut.WriteLine("Returning from drummer event loop");
                    return;
                }
                else
                {
                    TimerService.Wait(1);
                }
            }
        }

        /// <summary>
        /// Disposes both metronome samples and every kit sample, then empties the kit. A using
        /// block on a null field does nothing, so unset metronome samples are skipped without
        /// error.
        /// </summary>
        public void Cleanup()
        {
            // The audio is cleaned up so remove all references to it here.
            using (_metronomeFirstBeat)
            {
            }
            using (_metronomeOtherBeats)
            {
            }
            foreach (Sample sample in _kit.Values)
            {
                using (sample)
                {
                }
            }
            _kit.Clear();
        }

        #region Disposable Pattern

        /// <summary>
        /// Stop runs first, so the play thread stops triggering samples before Cleanup disposes
        /// them. Both calls run whatever the value of disposing is.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Stop();
            Cleanup();
        }

        /// <summary>
        /// The finalizer runs the same Stop and Cleanup path.
        /// </summary>
        ~Drummer()
        {
            Dispose(false);
        }
        #endregion
    }

    /// <summary>
    /// Handler signatures for the events declared above. StepPlayedEventHandler receives the
    /// zero-based step index.
    /// </summary>
    public delegate void PatternPlayedEventHandler(ProjectDataSet.PatternRow pattern);
    public delegate void PercentRenderedEventHandler(int percentage);
    public delegate void RenderingCompleteEventHandler();
    public delegate void RenderingPhaseEventHandler(string phase);
    public delegate void SongPartPatternPlayInfoEventHandler(Drummer.SongPartPatternPlayRepeatInfo partPatternPlayRepeatInfo);
    public delegate void SongPartPlayedEventHandler(ProjectDataSet.SongPartRow part);
    public delegate void SoundPlayedEventHandler(int accentLevel);
    public delegate void StepPlayedEventHandler(int stepNumber);
}
