using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AddTorbeRioMusic;
using ScriptPortal.Vegas;

// The native session, SampleModule.Dialog and the application's broadcast are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AddTorbeRioMusic.Tests
{
    /// <summary>Plays the host's and the user's part.</summary>
    static class Host
    {
        public static Timecode S(double seconds) { return Timecode.FromSeconds(seconds); }

        /// <summary>A host with an empty project saved in a folder of its own.</summary>
        public static Vegas NewVegas()
        {
            string dir = Path.Combine(Path.GetTempPath(), "TorbeRioTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            Vegas vegas = new Vegas();
            vegas.Project.FilePath = Path.Combine(dir, "project.veg");
            return vegas;
        }

        /// <summary>
        /// Fires the plug-in's command as the host does. Returns the text of each wait dialog and
        /// message box that opened; message boxes are closed with their button, and so is the wait
        /// dialog when cancel is set.
        /// </summary>
        public static List<string> Fire(Vegas vegas, bool cancel = false)
        {
            List<string> seen = new List<string>();
            HashSet<Form> handled = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!handled.Add(form))
                            continue;
                        bool wait = form is WaitDialog;
                        seen.Add(wait ? form.Controls.OfType<Label>().Single().Text
                            : (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        if (cancel || !wait)
                            form.Controls.OfType<Button>().First().PerformClick();
                    }
                };
                timer.Start();
                SampleModule module = new SampleModule();
                module.InitializeModule(vegas);
                foreach (CustomCommand command in module.GetCustomCommands())
                    command.Invoke();
            }
            return seen;
        }

        /// <summary>An event of an untagged clip, as the user would add it.</summary>
        public static AudioEvent AddClip(AudioTrack track, double start, double length)
        {
            AudioEvent clip = track.AddAudioEvent(S(start), S(length));
            clip.AddTake(new Media("clip.wav").GetAudioStreamByIndex(0));
            return clip;
        }

        public static List<TrackEvent> Events(Vegas vegas)
        {
            return vegas.Project.Tracks.SelectMany(t => t.Events).ToList();
        }

        /// <summary>The one event of music that the plug-in inserted.</summary>
        public static TrackEvent Music(Vegas vegas)
        {
            return Events(vegas).Single(e => e.ActiveTake.Media.Comment != null);
        }

        /// <summary>Music that the plug-in inserts over a 4 s selection, then selected with no time selection.</summary>
        public static TrackEvent TaggedMusic(Vegas vegas)
        {
            vegas.Transport.SelectionLength = S(4);
            Fire(vegas);
            vegas.Transport.SelectionLength = S(0);
            TrackEvent music = Music(vegas);
            music.Selected = true;
            return music;
        }

        /// <summary>Whether the WAV has sound within 10 ms after the given second.</summary>
        public static bool SoundAt(string wav, double seconds)
        {
            byte[] data = File.ReadAllBytes(wav);
            int rate = BitConverter.ToInt32(data, 24);
            int first = 44 + 2 * (int)(seconds * rate);
            for (int i = first; i < first + rate / 50 && i + 1 < data.Length; i += 2)
                if (BitConverter.ToInt16(data, i) != 0)
                    return true;
            return false;
        }
    }
}
