/*
 * Plain data holders: MixdownResults pairs the options used with the names of the files produced,
 * and MixdownOptions holds the output filename and the split, count-in and metronome switches.
 */
using System.Collections.Generic;

namespace Tordevex.Sounds {
	public class MixdownResults {
		public MixdownOptions Options { get; set; }
		public List<string> FilesGenerated = new List<string>();
	}

	public class MixdownOptions {
		public string MasterOutputFilename { get; set; }
		public bool GenerateMasterOutputFile { get; set; }
		public bool SplitStereoTracksToSeparateOutputFiles { get; set; }
		public bool IncludeCountIn { get; set; }
		public bool IncludeMetronome { get; set; }
		public bool SplitPadTracksToSeparateOutputFiles { get; set; }
	}
}
