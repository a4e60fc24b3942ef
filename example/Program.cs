/*
 * Builds a small in-memory project and runs every command the sample module registers, as the host
 * would when the user picks it. It then prints each track and event so the module's changes can be
 * seen. The module is initialized with the host before its commands are asked for, and every
 * command is invoked in the order the module returns them.
 */
using System;
using System.IO;
using AddTorbeRioMusic;
using ScriptPortal.Vegas;

class Program
{
    static void Main()
    {
        // A small project: one audio track with an event, a marker, and a 10 s time selection.
        Vegas vegas = new Vegas();
        string dir = Path.Combine(Path.GetTempPath(), "TorbeRio example");
        Directory.CreateDirectory(dir);
        // The tests expect inserted music in the project file's folder, so the folder is created
        // before the path is set.
        vegas.Project.FilePath = Path.Combine(dir, "example.veg");
        vegas.Project.AddAudioTrack().AddAudioEvent(Timecode.FromSeconds(0), Timecode.FromSeconds(4)).Name = "Voice";
        vegas.Project.Markers.Add(new Marker(Timecode.FromSeconds(8), "Cut"));
        vegas.Transport.SelectionStart = Timecode.FromSeconds(5);
        vegas.Transport.SelectionLength = Timecode.FromSeconds(10);

        SampleModule module = new SampleModule();
        module.InitializeModule(vegas);
        foreach (CustomCommand command in module.GetCustomCommands())
        {
            Console.WriteLine("Command: " + command.Name + " (\"" + command.DisplayName + "\")");
            command.Invoke();
        }

        int number = 0;
        foreach (Track track in vegas.Project.Tracks)
        {
            Console.WriteLine("Track " + ++number + (track.IsAudio() ? " (audio)" : ""));
            foreach (TrackEvent ev in track.Events)
            {
                Media media = ev.ActiveTake == null ? null : ev.ActiveTake.Media;
                // The Voice event has no take, so it prints no media. A media is marked tagged
                // when it holds custom data under this key.
                Console.WriteLine("  " + (ev.Name ?? "event") + ": start " + ev.Start + ", length " + ev.Length
                    + (media == null ? "" : ", media " + media.FilePath + (media.CustomData.GetBytes(new Guid("46589086-3785-4545-8796-495735894326")) != null ? " (tagged)" : "")));
            }
        }
    }
}
