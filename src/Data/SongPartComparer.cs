/*
 * Compares song parts by SortOrder alone, so Array.Sort puts a song's parts in ascending order;
 * equal orders tie.
 */
using System.Collections.Generic;

namespace RhythmRascal.Data
{
    /// <summary>
    /// Orders song parts by SortOrder.
    /// </summary>
    public class SongPartComparer : IComparer<ProjectDataSet.SongPartRow>
    {
        public int Compare(ProjectDataSet.SongPartRow x, ProjectDataSet.SongPartRow y)
        {
            return x.SortOrder.CompareTo(y.SortOrder);
        }
    }
}
