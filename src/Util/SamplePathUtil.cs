using System.IO;

namespace RhythmRascal.Util
{
    public static class SamplePathUtil
    {
        /// <summary>
        /// A relative name is taken from the current folder.
        /// </summary>
        public static string GetWaveAbsoluteFilename(string filename)
        {
            return Path.GetFullPath(filename);
        }
    }
}
