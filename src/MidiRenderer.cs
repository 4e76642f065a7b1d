/*
 * Renders the first song of a project into a MIDI file made of drum note-on events. MixDown
 * creates the temp directory, renders, raises RenderingComplete, and deletes the temp directory in
 * a finally block, logging and rethrowing any exception. RenderSong sorts the song parts and
 * builds a fresh Sequence: one shared track in format 0, or a tempo track plus one track per pad
 * otherwise. It then plays each part's pattern once per repeat through RenderPattern. Timing lives
 * in per-track tick counters that each step adds to and each written event subtracts from.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Multimedia.Midi;
using RhythmRascal.Data;
using RhythmRascal.Util;

namespace Tordevex.Sounds {
	public class MidiRenderer {
		public string MIDIFileName { get { return _midiFilename; }
			set { _midiFilename = value;
			}
		}
		public int MIDIFileFormat { get { return _midiFileFormat; }
			set { _midiFileFormat = value;}
		}
		public string TempDirectory {
			get { return _tempDirectory; }
			set { _tempDirectory = value; }
		}
		public bool IsRendering {
			get { return _isRendering; }
		}
		public bool Unregistered { get; set; }

		public event PercentRenderedEventHandler PercentRendered;
		public event RenderingCompleteEventHandler RenderingComplete;
		public event RenderingPhaseEventHandler RenderingPhase;

		private readonly ProjectDataSet _project;
		/// <summary>
		/// Ticks elapsed since the last event written on each track, kept as doubles so fractional
		/// step lengths do not drift over many steps.
		/// </summary>
		private readonly Dictionary<Track, double> _eventTimeDeltaByTrack = new Dictionary<Track, double>();
		/// <summary>
		/// In format 0 every pad maps to the same single track.
		/// </summary>
		private readonly Dictionary<ProjectDataSet.PadRow, Track> _tracksByPad = new Dictionary<ProjectDataSet.PadRow, Track>();
		private ProjectDataSet.SongRow _currentSong;

		private ProjectDataSet.PatternRow _currentPattern;
		private bool _isAbort;
		private bool _isRendering;
		/// <summary>
		/// Reset to 0 at the start of each song, so a first pattern with a non-zero tempo and meter
		/// counts as a change and writes both.
		/// </summary>
		private int _lastMidiTempo;
		private int _lastPatternBeats;
		private int _lastPatternBeatUnit;
		private int _maxRandomTimingPercent;
		private int _maxRandomVolumePercent = 100;
		/// <summary>
		/// Stays -1 until RenderSong reads the configuration; a negative value makes RenderSong
		/// return without output.
		/// </summary>
		private int _midiDrumChannel = -1;
		private int _midiFileFormat;
		private string _midiFilename = "mixdown.mid";
		private Random _random;
		private Sequence _sequence;
		private string _tempDirectory;
		private Track _tempoTrack;

		public MidiRenderer(ProjectDataSet project) {
			_project = project;
			_tempDirectory = Path.Combine(Util.GetTempFolderRootForThisProcess(), "Mixdown");
			_random = new Random(1); // we seed this to get the same random results each time
			_midiFileFormat = ConfigOptions.MidiFileFormat;
			if (ConfigOptions.EnableRandomization) {
				_maxRandomTimingPercent = ConfigOptions.TimingRandomization;
				_maxRandomVolumePercent = ConfigOptions.VolumeRandomization;
			}
		}

		private void OnPercentChanged(int percent) {
			if (PercentRendered != null) {
				PercentRendered(percent);
			}
		}

		private void OnPhaseChanged(string phase) {
			if (RenderingPhase != null) {
				RenderingPhase(phase);
			}
		}

		private void OnRenderingComplete() {
			if (RenderingComplete != null) {
				RenderingComplete();
			}
		}

		/// <summary>
		/// Renders only the first song row; Cleanup runs whether rendering succeeds or throws.
		/// </summary>
		public void MixDown() {
			try {
				_isAbort = false;
				if (!Directory.Exists(_tempDirectory)) {
					Directory.CreateDirectory(_tempDirectory);
				}
                Render(_project.Song[0]);
				OnRenderingComplete();
			}
			catch (Exception x) {
				DebugOut.WriteException(x, "Exception while rendering song");
				throw;
			}
			finally {
				Cleanup();
			}
		}

		/// <summary>
		/// Recursive delete, removing everything rendered into the temp directory.
		/// </summary>
		public void Cleanup() {
			if (Directory.Exists(_tempDirectory)) {
				Directory.Delete(_tempDirectory, true);
			}
		}

		/// <summary>
		/// -1 tells RenderPattern to skip the pad entirely.
		/// </summary>
		private static int GetPadMidiNoteID(ProjectDataSet.PadRow pad) {
			if (pad.IsMidiNoteNull())
				return -1;

			return pad.MidiNote;
		}
		/// <summary>
		/// Unlike MixDown, this neither creates the temp directory nor raises RenderingComplete or
		/// cleans up.
		/// </summary>
		public void Render(ProjectDataSet.SongRow song) {
			_currentSong = song;
			RenderSong();
		}
		/// <summary>
		/// Only sets the flag. Rendering stops at the next step or repeat check and returns before
		/// the file is saved.
		/// </summary>
		public void Stop() {
			OnPhaseChanged("Aborting...");
			_isAbort = true;
		}

		/// <summary>
		/// Tempo track first, then pad tracks in the order Select() returns them, each starting
		/// with a zero tick counter.
		/// </summary>
		private void CreateTracks() {
			_tempoTrack = new Track {Name = "Tempo changes"};
			_sequence.Add(_tempoTrack);
			_eventTimeDeltaByTrack.Add(_tempoTrack, 0);
			foreach (ProjectDataSet.PadRow pad in _project.Pad.Select()) {
				var track = new Track {Name = pad.Name};
				_sequence.Add(track);
				_tracksByPad.Add(pad, track);
				_eventTimeDeltaByTrack.Add(track, 0);
			}
		}

		/// <summary>
		/// _tempoTrack is the shared track here, so tempo, meter and notes all draw on one counter.
		/// </summary>
		private void CreateSingleTrack() {
			var trackAll = new Track {Name = "Rhythm Rascal Drums"};
			_sequence.Add(trackAll);
			_tempoTrack = trackAll;
			foreach (ProjectDataSet.PadRow pad in _project.Pad.Select()) {
				_tracksByPad.Add(pad, trackAll);
			}
			_eventTimeDeltaByTrack.Add(trackAll, 0);
		}

		// This doesn't render a single pattern, but rather the whole song as a multi-track MIDI file
		private void RenderSong() {
			OnPhaseChanged("Rendering song");
			// The configured channel is 1-based; a setting of 0 or less gives a negative channel.
			_midiDrumChannel = GetMIDIDrumChannel();
			if (_midiDrumChannel < 0) {
				return;
			}
			var songParts = _currentSong.GetSongPartRows();
			if (songParts.Length == 0) // must be a pattern for this to work
				return;
			// Parts play in SongPartComparer order, not table order.
			Array.Sort(songParts, new SongPartComparer());
			_sequence = new Sequence();
			// A new sequence starts with no tracks, and with no tempo or meter written yet.
			_eventTimeDeltaByTrack.Clear();
			_tracksByPad.Clear();
			_lastMidiTempo = _lastPatternBeats = _lastPatternBeatUnit = 0;
			if (_midiFileFormat == 0)
				CreateSingleTrack();
			else
				CreateTracks();

			int partsRendered = 0;
			foreach (ProjectDataSet.SongPartRow songPart in songParts) {
				OnPhaseChanged("Rendering part " + songPart.SortOrder);
				for (int repeat = 0; repeat < songPart.Repeats; repeat++) {
					_currentPattern = songPart.PatternRow;
					RenderPattern();
					if (_isAbort) {
						_isRendering = false;
						return;
					}
				}
				partsRendered++;
				// Example: with 3 parts the reports are 33, 66 and 100, because the cast truncates
				// 33.3 and 66.7.
				float percent = (100f * partsRendered) / songParts.Length;
				OnPercentChanged((int) percent);
			}
			OnPhaseChanged("Saving mixdown to disk");
			// Saving uses the same format value that chose the track layout above.
			new MidiFileWriter(_midiFilename, ((short)_midiFileFormat), _sequence);
			_isRendering = false;
		}

		private void RenderPattern() {
			ProjectDataSet.PatternRow pattern = _currentPattern;
			_isRendering = true;
			
			// send tempo change event first, even though they aren't first in the queue necessarily
			int midiTempo = (int) ((CalculatePatternStepLengthMillis(pattern)*1000) * pattern.Divisions);
			midiTempo = midiTempo*pattern.BeatUnit/4;
			if (midiTempo != _lastMidiTempo) {
				SendMidiTempoChange(midiTempo);
				_lastMidiTempo = midiTempo;
				// The tempo event used up the elapsed ticks, so the counter restarts from this
				// point. In format 0 this is also the note track's counter.
				_eventTimeDeltaByTrack[_tempoTrack] = 0;
			}
			if (pattern.Beats != _lastPatternBeats || pattern.BeatUnit != _lastPatternBeatUnit) {
				SendMidiTimeSignatureChange(pattern.Beats, pattern.BeatUnit);
				_lastPatternBeats = pattern.Beats;
				_lastPatternBeatUnit = pattern.BeatUnit;
				_eventTimeDeltaByTrack[_tempoTrack] = 0;
			}
			ProjectDataSet.TrackRow[] tracks = pattern.GetTrackRows();
			// Capped at the number of step columns a track row holds.
			int stepsInPattern = Math.Min(pattern.Beats*pattern.Divisions, ProjectDataSet.StepCount);
			for (int step = 0; step < stepsInPattern; step++) {
				// Step columns start at column 4 of a track row.
				int stepColumnIndex = 4 + step;
				foreach (ProjectDataSet.TrackRow track in tracks) {
					// A note is written only for a set step on a pad that exists and is not muted.
					if (track.PadRow != null && !track.PadRow.IsMute && !track.IsNull(stepColumnIndex) && ((bool) track[stepColumnIndex])) {
						int midiNoteID = GetPadMidiNoteID(track.PadRow);
						if (midiNoteID != -1) {
							var eventTrack = _tracksByPad[track.PadRow];
							// Pad volume percent scaled to 0–127 with integer division: 100 gives
							// 127, and 50 gives 63.
							var midiVolume = (127*track.PadRow.Volume)/100;
							var message = new ChannelMessage(ChannelCommand.NoteOn, _midiDrumChannel, midiNoteID,
							                                 midiVolume);
							// Each event carries the whole ticks elapsed since the previous event on
							// the same track, which are taken off that track's counter, so the
							// fraction of a tick left over counts toward the next event.
							var midiEvent = new MidiEvent(message, (int) Math.Round(_eventTimeDeltaByTrack[eventTrack]));
							eventTrack.Add(midiEvent);
							_eventTimeDeltaByTrack[eventTrack] -= midiEvent.DeltaTicks;
						}
					}
				}
				// Checked before this step's time is added, so an aborted render ends on the last
				// written step.
				if (_isAbort) {
					_isRendering = false;
					return;
				}
				// Example: with division 96, 4 divisions and beat unit 4, each step is 24 ticks; a
				// beat unit of 8 gives 12, and 5 divisions give 19.2.
				double deltaForStep = (double) _sequence.Division/pattern.Divisions;
				deltaForStep = deltaForStep*4/pattern.BeatUnit;
				// In format 0 every pad maps to the tempo track. Adding per pad would then advance
				// that one counter once per pad, so the single addition below covers it.
				if (_midiFileFormat != 0) {
					foreach (ProjectDataSet.PadRow pad in _project.Pad.Select()) {
						Track eventTrack = _tracksByPad[pad];
						_eventTimeDeltaByTrack[eventTrack] = _eventTimeDeltaByTrack[eventTrack] + deltaForStep;
					}
				}
				_eventTimeDeltaByTrack[_tempoTrack] = _eventTimeDeltaByTrack[_tempoTrack] + deltaForStep;
			}
			_isRendering = false;
		}

		private void SendMidiTempoChange(int midiTempo) {
			// The counter is rounded here, and the caller then zeroes it, so any fractional tick
			// left at a tempo change is dropped.
			var delta = (int)Math.Round(_eventTimeDeltaByTrack[_tempoTrack]);
			var tempoChange = new TempoChange { Tempo = midiTempo };
			var midiEvent = new MidiEvent(tempoChange.ToMessage(), delta);
			_tempoTrack.Add(midiEvent);
		}

		private void SendMidiTimeSignatureChange(int patternBeats, int patternBeatUnit) {
			var delta = (int)Math.Round(_eventTimeDeltaByTrack[_tempoTrack]);
			// Beats and beat unit are cast to byte, so only values up to 255 keep their meaning.
			var tsChange = new TimeSignature { Numerator = (byte) patternBeats, Denominator = (byte) patternBeatUnit };
			var midiEvent = new MidiEvent(tsChange.ToMessage(), delta);
			_tempoTrack.Add(midiEvent);
		}

		private static int GetMIDIDrumChannel() {
			return ConfigOptions.MidiDrumChannel - 1;
		}

		/// <summary>
		/// Step length depends on the current song as well as the pattern, so _currentSong must be
		/// set before any pattern is rendered.
		/// </summary>
		private double CalculatePatternStepLengthMillis(ProjectDataSet.PatternRow pattern) {
			return Utilities.CalculatePatternStepLengthMillis(pattern, _currentSong);
		}

		/// <summary>
		/// Sets the song used for step-length calculation without rendering anything.
		/// </summary>
		public void SetCurrentSong(ProjectDataSet.SongRow song) {
			_currentSong = song;
		}
	}
}
