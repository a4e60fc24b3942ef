/*
 * Runs each job of the plug-in end to end through Host.Fire: registering its command, inserting
 * new music over a time selection, the round trip that replaces tagged music, the errors for a
 * missing or incomplete native library, and the wait dialog closing on a message or on Cancel.
 * Tests that fire the command start from a fresh project folder from NewVegas. They check the
 * dialog texts Fire collects along with the timeline afterwards.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ScriptPortal.Vegas;
using Xunit;
using static AddTorbeRioMusic.Tests.Host;

namespace AddTorbeRioMusic.Tests
{
    /// <summary>One test a job, through the plug-in as the host fires it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Fixed path of the native library. One test moves this file aside, so the test process
        /// needs write access to it.
        /// </summary>
        const string Library = "/usr/share/TorbeRio Software Inc/Vegas Plugin/TorbeRioSonyVegasInterface.dll";

        [Fact]
        public void RegistersOneEditCommand()
        {
            SampleModule module = new SampleModule();
            module.InitializeModule(new Vegas());
            CustomCommand command = module.GetCustomCommands().Cast<CustomCommand>().Single();
            Assert.Equal(CommandCategory.Edit, command.Category);
            Assert.Equal("TorbeRioToolCommand", command.Name);
            Assert.Equal("Add - Edit TorbeRio Music", command.DisplayName);
        }

        [Fact]
        public void NewMusicGoesAtTheSelectionStart()
        {
            Vegas vegas = NewVegas();
            AudioTrack track = vegas.Project.AddAudioTrack();
            AddClip(track, 0, 2);    // ends where the music starts: room enough
            vegas.Project.Markers.Add(new Marker(S(2), "on the start"));
            vegas.Project.Markers.Add(new Marker(S(3), "inside"));
            vegas.Transport.SelectionStart = S(2);
            vegas.Transport.SelectionLength = S(4);

            // The selection length is shown as seconds;frames, here 4 s and 0 frames. Fire returns
            // one text because only the wait dialog opened.
            Assert.Equal(new[] { "Selection is 4;00\nWaiting on Sonicfire Pro..." }, Fire(vegas));

            AudioEvent music = (AudioEvent)track.Events[1];
            Assert.Equal(S(2), music.Start);
            Assert.Equal(S(4), music.Length);
            Assert.False(music.Loop);
            Media media = music.ActiveTake.Media;
            Assert.Equal("Imported from Sonicfire Pro", media.Comment);
            Assert.Equal(Path.GetDirectoryName(vegas.Project.FilePath), Path.GetDirectoryName(media.FilePath));
            // The marker at 3 s lies 1 s into music that starts at 2 s, so sound is expected
            // there. The marker on the start itself leaves offset 0 silent.
            Assert.True(SoundAt(media.FilePath, 1.0));
            Assert.False(SoundAt(media.FilePath, 0.0));
        }

        [Fact]
        public void RoundTripReplacesTaggedMusic()
        {
            Vegas vegas = NewVegas();
            TrackEvent music = TaggedMusic(vegas);
            // Shortened to 1 s so that the round trip resetting the length to the new file's 4 s
            // can be seen.
            music.Length = S(1);
            string before = music.ActiveTake.Media.FilePath;

            Assert.Equal(new[] { "Will edit " + before + " in Sonicfire Pro.\nLaunching Sonicfire Pro..." }, Fire(vegas));

            Media media = music.ActiveTake.Media;
            Assert.NotEqual(before, media.FilePath);
            // The new media is a byte-for-byte copy of the old file under a new name.
            Assert.Equal(File.ReadAllBytes(before), File.ReadAllBytes(media.FilePath));
            Assert.Equal("Imported from Sonicfire Pro", media.Comment);
            Assert.Equal(S(4), music.Length);

            // Re-tagged, so it goes round again; Cancel leaves it as it is.
            Assert.StartsWith("Will edit " + media.FilePath, Fire(vegas, cancel: true).Single());
            // Cancelling the second round trip keeps the same Media object on the take.
            Assert.Same(media, music.ActiveTake.Media);
        }

        [Fact]
        public void MissingLibraryShowsErrorAndChangesNothing()
        {
            Vegas vegas = NewVegas();
            vegas.Transport.SelectionLength = S(4);
            // With the real library moved aside, loading fails. A library that loads but lacks the
            // interface functions then gives the second error. The finally block puts the real
            // file back even when an assertion fails.
            File.Move(Library, Library + ".aside");
            try
            {
                Assert.Equal(new[] { "Error: Required .dll '" + Library + "' failed to load." }, Fire(vegas));
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(JobTests).Assembly.Location), "libwin32stub.so"), Library);
                Assert.Equal(new[] { "Error: Failed to find one or more .dll interface functions." }, Fire(vegas));
            }
            finally
            {
                File.Delete(Library);
                File.Move(Library + ".aside", Library);
            }
            // Neither failure may add a track.
            Assert.Empty(vegas.Project.Tracks);
        }

        [Fact]
        public void WaitDialogClosesOnTheRegisteredMessage()
        {
            string wav = Path.Combine(Path.GetDirectoryName(NewVegas().Project.FilePath), "music.wav");
            // A file of 44 zero bytes, the size of a plain WAV header, with no sample data.
            File.WriteAllBytes(wav, new byte[44]);
            VegasInterface native = new VegasInterface();
            string error;
            Assert.True(native.Load(out error));
            native.InitPlugInRoundTrip(wav, 1, 30);
            native.ConnectPlugIn();
            Assert.True(native.LaunchSonicfirePro());
            WaitDialog dialog = new WaitDialog();
            // ShowDialog blocks until the dialog closes. No button is clicked, so it returns only
            // when the registered message closes it, as WasOK then shows.
            dialog.ShowDialog();
            string exported = native.GetPathFromPlugIn();
            native.DisconnectPlugIn();
            native.Unload();

            Assert.True(dialog.WasOK());
            Assert.False(dialog.WasCancel());
            Assert.True(File.Exists(exported));
        }

        [Fact]
        public void WaitDialogCancelButton()
        {
            WaitDialog dialog = new WaitDialog();
            dialog.SetTitle("Title");
            dialog.Shown += delegate
            {
                // Runs once the dialog is visible: the image must be loaded, and clicking the only
                // button closes the dialog as cancelled.
                Assert.NotNull(dialog.Controls.OfType<PictureBox>().Single().Image);
                dialog.Controls.OfType<Button>().Single().PerformClick();
            };
            dialog.ShowDialog();

            Assert.True(dialog.WasCancel());
            Assert.False(dialog.WasOK());
            Assert.Equal("Title", dialog.Text);
        }
    }
}
