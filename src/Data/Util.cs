using System.Diagnostics;
using System.IO;

namespace RhythmRascal.Data
{
    public static class Util
    {
        /// <summary>
        /// A folder under the system temp folder, one per process, e.g. /tmp/Tordevex.Sounds/1234.
        /// </summary>
        public static string GetTempFolderRootForThisProcess()
        {
            return Path.Combine(Path.GetTempPath(), "Tordevex.Sounds", Process.GetCurrentProcess().Id.ToString());
        }

        /// <summary>
        /// "dir/mix.wav" with " (Left)" gives "dir/mix (Left).wav".
        /// </summary>
        public static string AppendTextToFilenameWithSameExtension(string filename, string text)
        {
            return Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + text + Path.GetExtension(filename));
        }
    }
}
