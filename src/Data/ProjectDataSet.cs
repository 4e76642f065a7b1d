/*
 * Holds a drum project in memory as linked DataTables: pads, patterns, tracks that join one pad to
 * one pattern and carry its on/off steps, songs, and song parts that each play a pattern a number
 * of times. Every table gets an auto-increment ID key from a shared generic base. Each table
 * creates its own typed row class, whose properties cast column values and follow the named
 * relations to parent or child rows. The constructor adds the tables before the relations, since
 * each relation joins columns of two tables already in the set.
 */
using System;
using System.Data;

namespace RhythmRascal.Data
{
    /// <summary>
    /// The project: pads, patterns with one track per pad, and songs made of parts. A typed
    /// DataSet written by hand; WriteXml and ReadXml keep a project in a file.
    /// </summary>
    public class ProjectDataSet : DataSet
    {
        /// <summary>
        /// The track table makes one bool column per step from this count, so it sets how many
        /// steps any pattern can hold.
        /// </summary>
        public const int StepCount = 64;

        public ProjectDataSet()
        {
            DataSetName = "ProjectDataSet";
            // The table properties are filled by their initializers before this body runs, so none
            // of these is null here.
            Tables.AddRange(new DataTable[] {Pad, Pattern, Track, Song, SongPart});
            // The row classes look relations up by these names in GetChildRows, GetParentRow and
            // ParentRelations, so a name changed here must change there too.
            Relations.Add("Pad_Track", Pad.Columns["ID"], Track.Columns["PadID"]);
            Relations.Add("Pattern_Track", Pattern.Columns["ID"], Track.Columns["PatternID"]);
            Relations.Add("Song_SongPart", Song.Columns["ID"], SongPart.Columns["SongID"]);
            Relations.Add("Pattern_SongPart", Pattern.Columns["ID"], SongPart.Columns["PatternID"]);
        }

        /// <summary>
        /// Get-only and created once with the set, so a reference to a table stays valid for the
        /// set's lifetime.
        /// </summary>
        public PadDataTable Pad { get; } = new PadDataTable();
        public PatternDataTable Pattern { get; } = new PatternDataTable();
        public TrackDataTable Track { get; } = new TrackDataTable();
        public SongDataTable Song { get; } = new SongDataTable();
        public SongPartDataTable SongPart { get; } = new SongPartDataTable();

        /// <summary>
        /// A table of typed rows whose first column is an auto-increment ID.
        /// </summary>
        public abstract class ProjectTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// Every table shares this key: an int ID numbered from 1 and assigned by the table, so
            /// new rows need no ID set by hand; it is also the parent column of all four relations.
            /// </summary>
            protected ProjectTable(string name)
            {
                TableName = name;
                var id = Columns.Add("ID", typeof(int));
                id.AutoIncrement = true;
                id.AutoIncrementSeed = 1;
                PrimaryKey = new[] {id};
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// Indexes by position in Rows, not by ID, so index 0 is the first row held whatever
            /// its ID; the cast holds because each table's NewRowFromBuilder makes TRow rows.
            /// </summary>
            public TRow this[int index]
            {
                get { return (TRow) Rows[index]; }
            }

            /// <summary>
            /// Without a given default a cell starts as DBNull, and the typed getters, which cast
            /// straight to int, string or bool, throw on it until a value is set.
            /// </summary>
            protected void AddColumn(string name, Type type, object defaultValue = null)
            {
                Columns.Add(name, type).DefaultValue = defaultValue ?? DBNull.Value;
            }

            protected override Type GetRowType()
            {
                return typeof(TRow);
            }
        }

        /// <summary>
        /// Only IsMute has a default, false; Volume, Pan and MidiNote start null until set.
        /// </summary>
        public class PadDataTable : ProjectTable<PadRow>
        {
            public PadDataTable() : base("Pad")
            {
                AddColumn("Name", typeof(string));
                AddColumn("Filename", typeof(string));
                AddColumn("Volume", typeof(int));
                AddColumn("Pan", typeof(int));
                AddColumn("MidiNote", typeof(int));
                AddColumn("IsMute", typeof(bool), false);
            }

            /// <summary>
            /// The new row is detached and joins the table only when it is passed to Rows.Add.
            /// </summary>
            public PadRow NewPadRow()
            {
                return (PadRow) NewRow();
            }

            /// <summary>
            /// DataTable calls this for each row it creates, including rows that ReadXml loads,
            /// which is what lets every cast to PadRow succeed.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new PadRow(builder);
            }
        }

        public class PatternDataTable : ProjectTable<PatternRow>
        {
            public PatternDataTable() : base("Pattern")
            {
                AddColumn("Name", typeof(string));
                AddColumn("Beats", typeof(int));
                AddColumn("Divisions", typeof(int));
                // BeatUnit is the one int column of a pattern with a default, 4; Beats, Divisions
                // and PatternTempo start null.
                AddColumn("BeatUnit", typeof(int), 4);
                AddColumn("PatternTempo", typeof(int));
                AddColumn("UseSongTempo", typeof(bool), false);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new PatternRow(builder);
            }
        }

        /// <summary>
        /// Columns 0-3 are ID, PatternID, PadID and SortOrder; the bool step cells Step0..Step63
        /// follow at columns 4-67, null meaning off.
        /// </summary>
        public class TrackDataTable : ProjectTable<TrackRow>
        {
            public TrackDataTable() : base("Track")
            {
                AddColumn("PatternID", typeof(int));
                AddColumn("PadID", typeof(int));
                AddColumn("SortOrder", typeof(int));
                // No default is given, so every step of a new track starts null; a step set false
                // is also off.
                for (var step = 0; step < StepCount; step++)
                    AddColumn("Step" + step, typeof(bool));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new TrackRow(builder);
            }
        }

        public class SongDataTable : ProjectTable<SongRow>
        {
            public SongDataTable() : base("Song")
            {
                AddColumn("Name", typeof(string));
                AddColumn("Tempo", typeof(int));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new SongRow(builder);
            }
        }

        public class SongPartDataTable : ProjectTable<SongPartRow>
        {
            public SongPartDataTable() : base("SongPart")
            {
                // SongID and PatternID are the child columns of Song_SongPart and
                // Pattern_SongPart; SortOrder, not row position, gives the order of the parts in a
                // song.
                AddColumn("SongID", typeof(int));
                AddColumn("PatternID", typeof(int));
                AddColumn("SortOrder", typeof(int));
                // How many times the part's pattern plays; the tests show a part with 0 repeats
                // sounds nothing.
                AddColumn("Repeats", typeof(int));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new SongPartRow(builder);
            }
        }

        public class PadRow : DataRow
        {
            internal PadRow(DataRowBuilder builder) : base(builder) {}

            public int ID { get { return (int) this["ID"]; } set { this["ID"] = value; } }
            public string Name { get { return (string) this["Name"]; } set { this["Name"] = value; } }
            public string Filename { get { return (string) this["Filename"]; } set { this["Filename"] = value; } }
            public int Volume { get { return (int) this["Volume"]; } set { this["Volume"] = value; } }
            public int Pan { get { return (int) this["Pan"]; } set { this["Pan"] = value; } }
            public int MidiNote { get { return (int) this["MidiNote"]; } set { this["MidiNote"] = value; } }
            public bool IsMute { get { return (bool) this["IsMute"]; } set { this["IsMute"] = value; } }

            /// <summary>
            /// Test this before reading MidiNote, which has no default and whose int cast throws on
            /// DBNull.
            /// </summary>
            public bool IsMidiNoteNull()
            {
                return IsNull("MidiNote");
            }

            /// <summary>
            /// Every track that uses this pad, across all patterns; a pad on no track gives an
            /// empty array.
            /// </summary>
            public TrackRow[] GetTrackRows()
            {
                return (TrackRow[]) GetChildRows("Pad_Track");
            }
        }

        public class PatternRow : DataRow
        {
            internal PatternRow(DataRowBuilder builder) : base(builder) {}

            public int ID { get { return (int) this["ID"]; } set { this["ID"] = value; } }
            public string Name { get { return (string) this["Name"]; } set { this["Name"] = value; } }
            public int Beats { get { return (int) this["Beats"]; } set { this["Beats"] = value; } }
            public int Divisions { get { return (int) this["Divisions"]; } set { this["Divisions"] = value; } }
            public int BeatUnit { get { return (int) this["BeatUnit"]; } set { this["BeatUnit"] = value; } }
            public int PatternTempo { get { return (int) this["PatternTempo"]; } set { this["PatternTempo"] = value; } }
            public bool UseSongTempo { get { return (bool) this["UseSongTempo"]; } set { this["UseSongTempo"] = value; } }

            /// <summary>
            /// BeatUnit defaults to 4, so this is true only once the cell has been set to null.
            /// </summary>
            public bool IsBeatUnitNull()
            {
                return IsNull("BeatUnit");
            }

            /// <summary>
            /// The tracks come in relation order and are not sorted by their SortOrder here.
            /// </summary>
            public TrackRow[] GetTrackRows()
            {
                return (TrackRow[]) GetChildRows("Pattern_Track");
            }
        }

        public class TrackRow : DataRow
        {
            internal TrackRow(DataRowBuilder builder) : base(builder) {}

            public int ID { get { return (int) this["ID"]; } set { this["ID"] = value; } }
            public int SortOrder { get { return (int) this["SortOrder"]; } set { this["SortOrder"] = value; } }
            /// <summary>
            /// The getter follows Pad_Track through PadID and gives null when no pad has that ID;
            /// the setter copies the given pad's ID into PadID.
            /// </summary>
            public PadRow PadRow { get { return (PadRow) GetParentRow("Pad_Track"); } set { SetParentRow(value, Table.ParentRelations["Pad_Track"]); } }
            public PatternRow PatternRow { get { return (PatternRow) GetParentRow("Pattern_Track"); } set { SetParentRow(value, Table.ParentRelations["Pattern_Track"]); } }
        }

        public class SongRow : DataRow
        {
            internal SongRow(DataRowBuilder builder) : base(builder) {}

            public int ID { get { return (int) this["ID"]; } set { this["ID"] = value; } }
            public string Name { get { return (string) this["Name"]; } set { this["Name"] = value; } }
            public int Tempo { get { return (int) this["Tempo"]; } set { this["Tempo"] = value; } }

            /// <summary>
            /// Returned unsorted; callers put them in SortOrder, as the program does with
            /// SongPartComparer before playing the first.
            /// </summary>
            public SongPartRow[] GetSongPartRows()
            {
                return (SongPartRow[]) GetChildRows("Song_SongPart");
            }
        }

        public class SongPartRow : DataRow
        {
            internal SongPartRow(DataRowBuilder builder) : base(builder) {}

            public int ID { get { return (int) this["ID"]; } set { this["ID"] = value; } }
            public int SortOrder { get { return (int) this["SortOrder"]; } set { this["SortOrder"] = value; } }
            public int Repeats { get { return (int) this["Repeats"]; } set { this["Repeats"] = value; } }
            public SongRow SongRow { get { return (SongRow) GetParentRow("Song_SongPart"); } set { SetParentRow(value, Table.ParentRelations["Song_SongPart"]); } }
            /// <summary>
            /// Both parents are found through this row's own key columns, SongID and PatternID, so
            /// a part can point at a pattern of any song.
            /// </summary>
            public PatternRow PatternRow { get { return (PatternRow) GetParentRow("Pattern_SongPart"); } set { SetParentRow(value, Table.ParentRelations["Pattern_SongPart"]); } }
        }
    }
}
