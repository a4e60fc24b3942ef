/*
 * Checks the rules that decide where new music goes and how long it is, when the round trip
 * applies, how the selection text counts frames, and which failures show errors. Each test builds
 * its project through Host and fires the plug-in's command one or more times. It then asserts on
 * the resulting events, on the WAV written, or on a dialog text Fire collected.
 */
using System.IO;
using System.Linq;
using ScriptPortal.Vegas;
using Xunit;
using static AddTorbeRioMusic.Tests.Host;

namespace AddTorbeRioMusic.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>Each source is set up with the lower ones matching too, so only precedence decides.</summary>
        [Theory]
        [InlineData("event", 3, 2)]
        [InlineData("loop", 10, 2)]
        [InlineData("region", 8, 4)]
        [InlineData("cursor", 13, 30)]
        [InlineData("negative selection", 15, 5)]
        public void SpanPrecedence(string source, double start, double length)
        {
            // Cursor 12 sits on the end of the loop from 10 to 12 and of the region from 8 to 12.
            // Expected: a selected event beats the loop, giving 3 and 2; the loop beats the
            // region, giving 10 and 2; with no loop the region gives 8 and 4; a cursor at 13 is
            // past both, so the music runs 30 s from it; a selection from 20 with length -5 covers
            // 15 to 20 and beats the selected event.
            Vegas vegas = NewVegas();
            TransportControl transport = vegas.Transport;
            transport.CursorPosition = S(source == "cursor" ? 13 : 12);
            vegas.Project.Regions.Add(new Region(S(8), S(4), "region"));
            if (source != "region")
            {
                transport.LoopRegionStart = S(10);
                transport.LoopRegionLength = S(2);
            }
            AddClip(vegas.Project.AddAudioTrack(), 3, 2).Selected = source == "event" || source == "negative selection";
            if (source == "negative selection")
            {
                transport.SelectionStart = S(20);
                transport.SelectionLength = S(-5);
            }

            Fire(vegas);

            TrackEvent music = Music(vegas);
            Assert.Equal(S(start), music.Start);
            Assert.Equal(S(length), music.Length);
        }

        [Fact]
        public void SeveralSelectedEventsSpanTheirEdgesAsMarkers()
        {
            Vegas vegas = NewVegas();
            AudioTrack track = vegas.Project.AddAudioTrack();
            AudioEvent named = AddClip(track, 1, 1);
            named.Name = "A";
            named.Selected = true;
            AddClip(track, 3, 2).Selected = true;
            vegas.Project.Markers.Add(new Marker(S(4.5), "inside"));

            Fire(vegas);

            // Events from 1 to 2 and from 3 to 5 give one span from 1 to 5. The first track is
            // occupied there, so the music goes on a second audio track.
            TrackEvent music = vegas.Project.Tracks[1].Events.Single();    // no room on the first track
            Assert.True(vegas.Project.Tracks[1].IsAudio());
            Assert.Equal(S(1), music.Start);
            Assert.Equal(S(4), music.Length);
            string wav = music.ActiveTake.Media.FilePath;
            // Sound is expected at the event edges 1, 2 and 3 s and at the marker at 4.5 s, which
            // are offsets 0, 1, 2 and 3.5 from the start at 1 s. Offset 0.5 lies between them and
            // stays silent.
            foreach (double offset in new[] { 0, 1, 2, 3.5 })
                Assert.True(SoundAt(wav, offset), "no marker at " + offset);
            Assert.False(SoundAt(wav, 0.5));
        }

        [Fact]
        public void ZeroFrameRateCountsThirtyFramesInTheSelectionText()
        {
            Vegas vegas = NewVegas();
            vegas.Project.Video.FrameRate = 0;
            vegas.Transport.SelectionLength = S(75.5);
            // With a frame rate of 0, 30 frames a second are counted: 75.5 s is 1 minute, 15 s,
            // and 0.5 × 30 = 15 frames.
            Assert.Equal("Selection is 1:15;15\nWaiting on Sonicfire Pro...", Fire(vegas, cancel: true).Single());
            vegas.Transport.SelectionLength = S(9.25);
            // 0.25 s at 30 frames a second is 7.5 frames, expected as 08.
            Assert.StartsWith("Selection is 9;08\n", Fire(vegas, cancel: true).Single());
            Assert.Empty(vegas.Project.Tracks);    // cancelled before the export: nothing inserted
        }

        [Fact]
        public void RoundTripOnlyForOneSelectedTaggedAudioEvent()
        {
            Vegas vegas = NewVegas();
            // Each case below breaks one condition for the round trip, so the command falls back
            // to the selection dialog, which is cancelled each time.
            TrackEvent music = TaggedMusic(vegas);
            Media tagged = music.ActiveTake.Media;
            Track video = new Track();
            vegas.Project.Tracks.Add(video);
            TrackEvent picture = new TrackEvent(S(5), S(1));
            picture.AddTake(tagged.GetAudioStreamByIndex(0));
            video.Events.Add(picture);

            vegas.Transport.SelectionLength = S(2);
            Assert.StartsWith("Selection is", Fire(vegas, cancel: true).Single());    // a time selection
            vegas.Transport.SelectionLength = S(0);
            picture.Selected = true;
            Assert.StartsWith("Selection is", Fire(vegas, cancel: true).Single());    // two events
            music.Selected = false;
            Assert.StartsWith("Selection is", Fire(vegas, cancel: true).Single());    // not audio
            picture.Selected = false;
            music.Selected = true;
            // A fresh Media for the same file carries no custom data, so the selected event is no
            // longer tagged.
            music.AddTake(new Media(tagged.FilePath).GetAudioStreamByIndex(0));
            Assert.StartsWith("Selection is", Fire(vegas, cancel: true).Single());    // not tagged
            // Every cancel leaves just the music and the picture event.
            Assert.Equal(2, Events(vegas).Count);
        }

        [Fact]
        public void RoundTripWithNoExportShowsError()
        {
            Vegas vegas = NewVegas();
            TrackEvent music = TaggedMusic(vegas);
            Media media = music.ActiveTake.Media;
            File.Delete(media.FilePath);    // the application has nothing to copy

            // Last is taken because the round-trip dialog opens before the error box.
            Assert.Equal("Error: Failed to get path to music from Sonicfire Pro.", Fire(vegas).Last());
            // After the error the take still has its old media.
            Assert.Same(media, music.ActiveTake.Media);
        }

        [Fact]
        public void EmptyMusicIsNotInserted()
        {
            Vegas vegas = NewVegas();
            AudioTrack track = vegas.Project.AddAudioTrack();
            // Two zero-length events at 2 s give a span of length 0. The expected message names
            // the first numbered music file in the project folder, and no event is added.
            AddClip(track, 2, 0).Selected = true;
            AddClip(track, 2, 0).Selected = true;

            string dir = Path.GetDirectoryName(vegas.Project.FilePath);
            Assert.Equal("Failed to create Media from " + Path.Combine(dir, "TorbeRio Music 1.wav"), Fire(vegas).Last());
            Assert.Equal(2, Events(vegas).Count);
        }
    }
}
