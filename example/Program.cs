// The calling program's part, and no more: load a project file, mix its first song down to a WAV
// file and a MIDI file beside it, then play the song once through the stand-in sound device.
// Usage: dotnet run --project example -- example/project.xml out.wav
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.DirectX.DirectSound;
using RhythmRascal.Data;
using Tordevex.Sounds;

var output = Path.GetFullPath(args[1]);
var project = new ProjectDataSet();
project.ReadXml(args[0]);
// The sample files that the project names are relative to its folder.
Directory.SetCurrentDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));

// This library has no registration: the mixdown carries the unregistered click every 4 s.
var renderer = new Renderer(project, new MixdownOptions {MasterOutputFilename = output, GenerateMasterOutputFile = true}, "click.wav") {Unregistered = true};
renderer.RenderingPhase += phase => Console.WriteLine("WAV: " + phase);
renderer.MixDown();
renderer.Results.FilesGenerated.ForEach(file => Console.WriteLine("Wrote " + file));

var midiRenderer = new MidiRenderer(project) {MIDIFileName = Path.ChangeExtension(output, ".mid")};
midiRenderer.RenderingPhase += phase => Console.WriteLine("MIDI: " + phase);
midiRenderer.MixDown();
Console.WriteLine("Wrote " + midiRenderer.MIDIFileName);

var device = new Device();
var stopped = new ManualResetEventSlim();
using (var drummer = new Drummer(device))
{
    drummer.SongPartPlayed += part => Console.WriteLine("Part " + part.SortOrder + ": " + part.PatternRow.Name);
    drummer.StepPlayed += step => Console.Write(step + " ");
    drummer.PlaybackStopped += (sender, e) => stopped.Set();
    drummer.BuildDrumKit(project.Pad);
    var parts = project.Song[0].GetSongPartRows();
    Array.Sort(parts, new SongPartComparer());
    drummer.Play(parts[0], false);
    stopped.Wait();
    Console.WriteLine();
    Console.WriteLine("The sound device was asked to play:");
    foreach (var play in device.Plays.Where(p => p.Volume == 0))
        Console.WriteLine("  " + Path.GetFileName(play.Filename));
}
