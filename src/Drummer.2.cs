using NAudio.Wave;
using RhythmRascal.Data;

namespace Tordevex.Sounds
{
    /// <summary>
    /// Callbacks raised during playback and rendering; percentage is an int and phase is a text
    /// label.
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
