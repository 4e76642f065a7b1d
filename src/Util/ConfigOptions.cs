namespace RhythmRascal.Util
{
    /// <summary>
    /// Settings that the calling program sets; volumes and randomization are percentages.
    /// </summary>
    public static class ConfigOptions
    {
        public static int MasterPlaybackVolume { get; set; } = 100;
        public static int MasterMixdownVolume { get; set; } = 100;
        public static int DefaultPadVolume { get; set; } = 100;
        public static bool EnableRandomization { get; set; }
        public static int TimingRandomization { get; set; } = 10;
        public static int VolumeRandomization { get; set; } = 10;
        /// <summary>
        /// 1-based, so 10 is the General MIDI drum channel.
        /// </summary>
        public static int MidiDrumChannel { get; set; } = 10;
        public static int MidiFileFormat { get; set; } = 1;
    }
}
