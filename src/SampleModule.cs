/*
 * Registers one Edit command with the host. Each run loads the native interface, takes one of two
 * paths, then unloads it. With no time selection and exactly one selected audio event whose media
 * carries the tag in CustomData, that media's file goes out for a round trip and the returned file
 * replaces it. Otherwise a span and markers are worked out from the selection, selected events,
 * loop region or regions and sent out, and the returned file goes on the first audio track with
 * room. Both paths block on the shared static WaitDialog until the external application signals or
 * the user cancels, and every timeline change is wrapped in an UndoBlock so it undoes as one step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using ScriptPortal.Vegas;
using System.Runtime.InteropServices;  // Required for DLL access functions.

namespace AddTorbeRioMusic
{ 
    /// <summary>
    /// Every handler reads m_vegas, so the host must call InitializeModule before the command can
    /// fire.
    /// </summary>
    public class SampleModule : ICustomCommandModule
    {
        /// <summary>
        /// Created fresh in each HandleInvoked run and loaded and unloaded there; every other
        /// method assumes Load succeeded.
        /// </summary>
        protected VegasInterface m_interface;
        protected Vegas m_vegas;
        /// <summary>
        /// Project frame rate captured on each run, with 30.0 used when the project reports zero;
        /// it is sent to the native side and used to count frames in SecondsToTimeStamp.
        /// </summary>
        private double m_frameRate;
        /// <summary>
        /// Static, so methods reach it as SampleModule.Dialog; it is replaced on each run, so its
        /// result always starts out as None.
        /// </summary>
        public static WaitDialog Dialog { get; private set; }

        // Mark SFP media files with custom data.
        private String kSFPMediaTag = "SFPmedia";
        /// <summary>
        /// Key under which the tag bytes are stored in media CustomData; EditMediaWithSFP and
        /// InsertMusic write under it and SelectedMediaIsFromSFP reads under it, all using the
        /// Unicode bytes of kSFPMediaTag.
        /// </summary>
        private Guid kSFPGuid = new Guid("46589086-3785-4545-8796-495735894326");

        // For dialogs
        private string kDialogTitle = "Sonicfire Pro Plug-In";

        public void InitializeModule(Vegas vegas)
        {
            m_vegas = vegas;
        }


        public ICollection GetCustomCommands()
        {
            // One command in the Edit category; attaching the handler here routes every invocation
            // to HandleInvoked.
            CustomCommand sampleCommand = new CustomCommand(CommandCategory.Edit, "TorbeRioToolCommand");
            sampleCommand.DisplayName = "Add - Edit TorbeRio Music";
            sampleCommand.Invoked += new EventHandler(HandleInvoked);
            return new CustomCommand[] { sampleCommand };
        }


        // This is called every time the TorbeRio Tool command is run.
        private void HandleInvoked(object sender, EventArgs args)
        {
            // A new dialog on every run, so a result left over from the previous run can't make
            // WasOK true.
            Dialog = new WaitDialog();

            m_interface = new VegasInterface();
            m_frameRate = m_vegas.Project.Video.FrameRate;
            // A zero rate would give zero frames in every time stamp and would reach the native
            // side, so 30 fps is used instead.
            if( m_frameRate == 0 )
                m_frameRate = 30.0;

            string theMsg;
            try
            {
                // Load binds every native entry point; if any is missing the command stops here and
                // shows the error text instead of calling an unset delegate.
                if( m_interface.Load(out theMsg) )
                {
                    TrackEvent selectedEvent;
                    // The edit path needs no time selection plus exactly one selected, tagged audio
                    // event; any time selection leads to new music even when a tagged event is
                    // selected.
                    if( m_vegas.Transport.SelectionLength.Nanos == 0 && SelectedMediaIsFromSFP(m_vegas, out selectedEvent) )
                    {
                        String filePath = selectedEvent.ActiveTake.Media.FilePath;
                        EditMediaWithSFP(m_vegas, filePath, selectedEvent);
                    }
                    else
                        GetNewMusicFromSFP(m_vegas);
                }
                else
                {
                    MessageBox.Show(theMsg);
                }
            }
            finally
            {
                // Runs on both branches, so the library is released even when Load failed partway
                // or the run threw.
                m_interface.Unload();
            }
        }

        private static double TimecodeToSeconds(Timecode inTimecode)
        {
            // Treats one Nanos unit as 1e-7 s, so 300,000,000 units give 30.0 seconds.
            return inTimecode.Nanos * 0.0000001;
        }


        /// <summary>
        /// Walks every event on every track, keeping the first selected one and counting all of
        /// them; true only when exactly one event is selected, it is audio, and its media's tag
        /// bytes decode to kSFPMediaTag. The out value is the first selected event even when the
        /// result is false, or null when nothing is selected.
        /// </summary>
        private bool SelectedMediaIsFromSFP(Vegas vegas, out TrackEvent selectedEvent)
        {
            bool result = false;
            selectedEvent = null;

            int selectedCount = 0;

            Project vproject = vegas.Project;
            foreach( Track t in vproject.Tracks )
            {
                foreach( TrackEvent te in t.Events )
                {
                    if (te.Selected)
                    {
                        if (selectedCount == 0)
                            selectedEvent = te;
                        ++selectedCount;
                    }
                }
            }

            if (selectedCount == 1 && selectedEvent != null && selectedEvent.IsAudio())
            {
                // A null result means the media was never tagged under kSFPGuid.
                byte[] tagBytes = selectedEvent.ActiveTake.Media.CustomData.GetBytes(kSFPGuid);
                if (tagBytes != null)
                {
                    // Decoded as UTF-16 because both writers encode the tag with Encoding.Unicode;
                    // any other encoding would never match.
                    String theTag = new String(Encoding.Unicode.GetChars(tagBytes));
                    if (theTag == this.kSFPMediaTag)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }


        // Sends music defined by the file path to Sonicfire Pro, with its length and frame rate
        // information too.  When it returns, load the new file that Sonicfire Pro finished
        // editing.
        private void EditMediaWithSFP(Vegas vegas, String filePath, TrackEvent selectedEvent)
        {
            // Groups the media replacement into one undo step; DisconnectPlugIn sits inside, in a
            // finally, so it runs whether the launch succeeded, failed or threw.
            using (UndoBlock undo = new UndoBlock("Edit TorbeRio Music"))
            {
                double theLength = TimecodeToSeconds(selectedEvent.Length);
                // Sets up the round trip before connecting and launching, the same init, connect,
                // launch order GetMusicPath keeps.
                m_interface.InitPlugInRoundTrip(filePath, theLength, m_frameRate);
                m_interface.ConnectPlugIn();
                try
                {
                    // When the launch reports failure nothing is shown or replaced and control goes
                    // straight to the disconnect.
                    if (m_interface.LaunchSonicfirePro())
                    {
                        // Blocks in a modal loop until the registered window message arrives or Cancel
                        // is clicked.
                        ShowRoundTripDialog(filePath);

                        // Only the message from the external application sets OK; after Cancel the
                        // media stays as it was.
                        if (SampleModule.Dialog.WasOK())
                        {
                            String theDest = m_interface.GetPathFromPlugIn();
                            // A returned path equal to the original means nothing new to load; an
                            // empty path, which also covers the 'Default' reply, goes to the error
                            // branch below.
                            if (theDest != filePath && theDest.Length > 0)
                            {
                                // Tag updated media.
                                Media selectedMedia = selectedEvent.ActiveTake.Media;

                                Media newMedia = new Media(theDest);
                                // Media reporting zero length is treated as a failed load.
                                if (newMedia != null && newMedia.Length.Nanos > 0)
                                {
                                    // Flag all SFP-updated media.
                                    byte[] tagBytes = Encoding.Unicode.GetBytes(kSFPMediaTag);
                                    // Re-tags the replacement so the same event can take this edit
                                    // path again on a later run.
                                    newMedia.CustomData.SetBytes(kSFPGuid, tagBytes);
                                    newMedia.Comment = "Imported from Sonicfire Pro";
                                    selectedMedia.ReplaceWith(newMedia);
                                    // The event takes the new media's length, so a longer or shorter
                                    // score is not held to the old duration.
                                    selectedEvent.Length = newMedia.Length; // seems necessary
                                }
                                else
                                {
                                    MessageBox.Show("Error: Failed to create new Media from " + theDest);
                                }
                            }
                            else if (theDest.Length == 0)
                                MessageBox.Show("Error: Failed to get path to music from Sonicfire Pro.");
                        }
                    }
                }
                finally
                {
                    m_interface.DisconnectPlugIn();
                }
            }
        }


        // Display a dialog box that says we're returning to Sonicfire Pro to edit the music.
        private void ShowRoundTripDialog(string filePath)
        {
            string theMessage = "Will edit " + filePath + " in Sonicfire Pro.";
            theMessage += "\nLaunching Sonicfire Pro...";

            Dialog.SetTitle(kDialogTitle);
            Dialog.SetText(theMessage);
            // Modal: returns only after OnOkay or the Cancel button closes the form.
            Dialog.ShowDialog();
        }


        /// <summary>
        /// Launch Sonicfire Pro to start a new composition.
        /// </summary>
        private void GetNewMusicFromSFP(Vegas vegas)
        {
            Timecode startTime;
            Timecode length;
            // Collected first because the count decides between event edges and the usual span
            // precedence.
            List<TrackEvent> selectedEvents = GetSelectedEvents(vegas);

            List<PlugInMarker> markers = new List<PlugInMarker>();

            // Several selected events with no time selection give a span covering all of them,
            // with each event's start and end as markers; one event, or any time selection, goes
            // through GetLengthToGenerate.
            if (selectedEvents.Count > 1 && vegas.Transport.SelectionLength.Nanos == 0)
            {
                GetEventEdges(selectedEvents, out startTime, out length, ref markers);
            }
            else
            {
                GetLengthToGenerate(vegas, selectedEvents, out startTime, out length);
            }

            // Timeline markers are appended after any event-edge markers, all in absolute seconds;
            // SendMarkers later shifts them to be relative to startTime.
            AddTimelineMarkers(vegas, startTime, length, ref markers);

            // Select a music file.
            String musicPath = GetMusicPath(vegas, markers, startTime, length);

            // An empty path, from a failed launch or the 'Default' reply, inserts nothing.
            if (musicPath.Length > 0)
            {
                InsertMusic(vegas, musicPath, startTime);
            }
        }


        /// <summary>
        /// Create a list of all selected events (usually only found when there is no time selection).
        /// </summary>
        /// <param name="vegas"></param>
        /// <returns></returns>
        private List<TrackEvent> GetSelectedEvents(Vegas vegas)
        {
            List<TrackEvent> selectedEvents = new List<TrackEvent>();
            Project vproject = vegas.Project;

            // Order is track order, then event order within a track; GetEventEdges scans for
            // minimum and maximum, so it does not depend on this order.
            foreach (Track t in vproject.Tracks)
            {
                foreach (TrackEvent te in t.Events)
                {
                    if (te.Selected)
                        selectedEvents.Add(te);
                }
            }

            return selectedEvents;
        }


        /// <summary>
        /// Determine the length for new music.  Order of precedence: selection, selected event, 
        /// loop range, current region, 30 seconds.
        /// </summary>
        /// <param name="vegas"></param>
        /// <param name="selectedEvents"></param>
        /// <param name="startTime"></param>
        /// <param name="length"></param>
        private void GetLengthToGenerate(Vegas vegas, 
                                         List<TrackEvent> selectedEvents,
                                         out Timecode startTime, 
                                         out Timecode length)
        {
            // Defaults of 30 s from time zero; whichever source below matches first overwrites
            // both.
            Timecode startLength = Timecode.FromSeconds(30.0);
            startTime = Timecode.FromSeconds(0.0);

            bool foundLength = false;

            Project vproject = vegas.Project;
            TransportControl transport = vegas.Transport;

            // Use selection.
            if (transport.SelectionLength.Nanos != 0)
            {
                // A time selection wins over every other source, including selected events.
                startTime = transport.SelectionStart;
                startLength = transport.SelectionLength;
                foundLength = true;
            }

            // Use selected event.  A selected event counts.  Multiple selected events don't.
            if (!foundLength)
            {
                // Only a single selected event sets the span; with none, the loop region is tried
                // next.
                if (selectedEvents.Count == 1)
                {
                    TrackEvent theEvent = selectedEvents[0];
                    startTime = theEvent.Start;
                    startLength = theEvent.Length;
                    foundLength = true;
                }
            }

            // If there's no selection or selected event, check for loop region.
            if (!foundLength)
            {
                // Both ends are inclusive: with a loop from 10 s to 20 s, a cursor at exactly 20 s
                // still uses the loop.
                if (transport.LoopRegionLength.Nanos != 0               // defined
                    && transport.LoopRegionStart <= transport.CursorPosition    // cursor is in or at an end of loop region
                    && (transport.LoopRegionStart + transport.LoopRegionLength) >= transport.CursorPosition)
                {
                    startTime = transport.LoopRegionStart;
                    startLength = transport.LoopRegionLength;
                    foundLength = true;
                }
            }

            // If no selection and no loop region, see if cursor is in a region.
            if (!foundLength)
            {
                // The first region in collection order that contains the cursor wins, ends
                // inclusive, so on a shared boundary the earlier listed region is used.
                foreach (Region r in vproject.Regions)
                {
                    if (r.Position <= transport.CursorPosition &&
                        r.End >= transport.CursorPosition)
                    {
                        startTime = r.Position;
                        startLength = r.Length;
                        foundLength = true;
                        break;
                    }
                }
            }

            // Otherwise, default to a 30 second length starting at the cursor.
            if (!foundLength)
            {
                // Unlike the initial default, this 30 s span starts at the cursor, not at zero.
                startTime = transport.CursorPosition;
                startLength = Timecode.FromSeconds(30.0);
            }

            // A negative length is flipped so the span runs forward: start 20 s with length -5 s
            // becomes start 15 s with length 5 s.
            if (startLength.Nanos < 0)
            {
                startLength = Timecode.FromNanos(-startLength.Nanos);
                startTime = startTime - startLength;
            }

            length = startLength;
        }


        /// <summary>
        /// Get the earliest start time and length out of a list of events.  Also make PlugInMarker
        /// objects out of each event's start and end.
        /// </summary>
        /// <param name="events"></param>
        /// <param name="earliest"></param>
        /// <param name="length"></param>
        /// <param name="markers"></param>
        private void GetEventEdges(List<TrackEvent> events, out Timecode earliest, out Timecode length, ref List<PlugInMarker> markers)
        {
            // An empty list gives a zero span at time zero and adds no markers.
            if (events.Count == 0)
            {
                earliest = Timecode.FromSeconds(0.0);
                length = Timecode.FromSeconds(0.0);
                return;
            }

            Timecode earliestEvent = events[0].Start;
            Timecode latestEvent = events[0].Start + events[0].Length;

            // Earliest start and latest end are tracked separately, so gaps don't matter: events
            // at 5–8 s and 12–20 s give earliest 5 s and length 15 s.
            foreach (TrackEvent theEvent in events)
            {
                if (theEvent.Start < earliestEvent)
                    earliestEvent = theEvent.Start;
                Timecode testTime = theEvent.Start + theEvent.Length;
                if (testTime > latestEvent)
                    latestEvent = testTime;
            }

            earliest = earliestEvent;
            length = latestEvent - earliestEvent;

            // Also mark the edges of the clips.
            foreach (TrackEvent theEvent in events)
            {
                Timecode endTime = theEvent.Start + theEvent.Length;
                string eventName = theEvent.Name;
                // Unnamed events get a fallback name, so edge markers read as 'Event start' and
                // 'Event end'.
                if (eventName == null || eventName.Length == 0)
                    eventName = "Event";

                string markerName = eventName + " start";
                // Positions are absolute timeline seconds here; SendMarkers turns them into
                // offsets from the span start.
                PlugInMarker aMarker = new PlugInMarker(TimecodeToSeconds(theEvent.Start), markerName);
                if (aMarker != null)
                    markers.Add(aMarker);

                markerName = eventName + " end";
                aMarker = new PlugInMarker(TimecodeToSeconds(endTime), markerName);
                if (aMarker != null)
                    markers.Add(aMarker);
            }
        }


        /// <summary>
        /// Package all timeline markers with the specified time range into
        /// a list of PlugInMarker objects.
        /// </summary>
        /// <param name="vegas"></param>
        /// <param name="startTime"></param>
        /// <param name="length"></param>
        /// <param name="markersToSend"></param>
        private void AddTimelineMarkers(Vegas vegas, Timecode startTime, Timecode length, ref List<PlugInMarker> markersToSend)
        {
            Timecode endTime = startTime + length;

            Project vproject = vegas.Project;
            foreach (Marker theMarker in vproject.Markers)
            {
                // Strict comparisons leave out markers exactly at the span's start or end.
                if (theMarker.Position > startTime && theMarker.Position < endTime)
                {
                    PlugInMarker newMarker = new PlugInMarker(theMarker);
                    markersToSend.Add(newMarker);
                }
            }
        }


        /// <summary>
        /// Extract the essential parts of the timeline markers and pack them along
        /// with the cursor position, tempo, and length.
        /// 
        /// Launch SFP for editing.  Get its path when it's done.
        /// </summary>
        /// <param name="vegas">The one and only host interface</param>
        /// <param name="startTime"></param>
        /// <param name="trackLength"></param>
        /// <returns>Path to the edited file</returns>
        private String GetMusicPath(Vegas vegas, List <PlugInMarker> events, Timecode startTime, Timecode trackLength)
        {
            String theResult = "";

            double len = TimecodeToSeconds(trackLength);
            // Keeps the order init, markers, connect, launch, wait, read path, disconnect;
            // DisconnectPlugIn runs even when the launch fails.
            m_interface.InitPlugInGetMusic(vegas, len, m_frameRate);
            SendMarkers(events, startTime);

            m_interface.ConnectPlugIn();
            if (m_interface.LaunchSonicfirePro())
            {
                // The path is read after the dialog closes, whether OK or Cancel closed it.
                ShowWaitDialog(len);

                theResult = m_interface.GetPathFromPlugIn();
            }
            m_interface.DisconnectPlugIn();

            return theResult;
        }


        /// <summary>
        /// Package timeline markers and send them to the plug-in.
        /// </summary>
        /// <param name="events"></param>
        /// <param name="startTime"></param>
        private void SendMarkers(List <PlugInMarker> events, Timecode startTime)
        {
            foreach (PlugInMarker theEvent in events)
            {
                // Example: startTime 12 s and a marker at 15 s send 3.0, an offset from where the
                // new music will start.
                double newPosition = theEvent.Position - TimecodeToSeconds(startTime);
                m_interface.AddMarkerToPlugIn(newPosition, theEvent.Name);
            }
        }

        // Format a number in seconds as a timecode string.
        private string SecondsToTimeStamp(double seconds)
        {
            string result = "";
            int minutes = 0;
            // Example at 30 fps: 75.5 s gives 1 minute with 15.5 s left, frames (int)(0.5 × 30 +
            // 0.5) = 15, so '1:15;15'; 9.25 s has no minutes part and gives '9;08'.
            if (seconds >= 60.0)
            {
                minutes = (int)(seconds / 60.0);
                seconds -= minutes * 60;
                result = minutes + ":";
            }
            int iSeconds = (int)seconds;
            seconds -= iSeconds;
            // Seconds are padded to two digits only when a minutes part comes before them.
            if (minutes > 0)
                result += iSeconds.ToString("00");
            else
                result += iSeconds;
            // The fraction of a second times the frame rate is rounded to nearest by adding 0.5
            // before truncating.
            int iFrames = (int)((seconds * m_frameRate) + 0.5);
            result += ";" + iFrames.ToString("00");
            return result;
        }


        /// <summary>
        /// Display a modal dialog that indiates that Vegas is waiting for 
        /// Sonicfire Pro to finish.
        /// </summary>
        private void ShowWaitDialog(double trackLength)
        {
            // trackLength is in seconds and is shown as minutes, seconds and frames at the project
            // frame rate.
            string theMessage = "Selection is " + SecondsToTimeStamp(trackLength);
            theMessage += "\nWaiting on Sonicfire Pro...";

            Dialog.SetTitle(kDialogTitle);
            Dialog.SetText(theMessage);
            Dialog.ShowDialog();
        }

        /// <summary>
        /// Import new music track based on the path provided, starting at
        /// the given start time.
        /// </summary>
        /// <param name="vegas"></param>
        /// <param name="musicPath"></param>
        /// <param name="startTime"></param>
        private void InsertMusic(Vegas vegas, String musicPath, Timecode startTime)
        {
            // Track creation and event insertion below undo together as one step.
            using (UndoBlock undo = new UndoBlock("Insert TorbeRio Music"))
            {
                Media musicMedia = new Media(musicPath);
                // Media reporting zero length is treated as a failed load.
                if (musicMedia != null && musicMedia.Length.Nanos > 0)
                {
                    // Tag new media with custom data, so we can find it later.
                    byte[] tagBytes = System.Text.Encoding.Unicode.GetBytes(kSFPMediaTag);
                    // The tag lets SelectedMediaIsFromSFP later recognise this clip and send it
                    // back for editing.
                    musicMedia.CustomData.SetBytes(kSFPGuid, tagBytes);

                    musicMedia.Comment = "Imported from Sonicfire Pro";

                    // Returns an audio track with nothing between startTime and startTime plus the
                    // media length, adding a track when none is free.
                    AudioTrack atrack = FindAudioTrackForNewMusic(vegas, startTime, musicMedia.Length);

                    // A null track means no track could be added; FindAudioTrackForNewMusic has
                    // already shown the error.
                    if (atrack != null)
                    {
                        AudioEvent musicEvent = atrack.AddAudioEvent(startTime, musicMedia.Length);
                        musicEvent.Loop = false;    // Not supposed to be required, but without it an entire loop is the default.

                        // As of this time, waveforms will not draw properly without this. (Copied from Vegas sample).
                        Take newTake = musicEvent.AddTake(musicMedia.GetAudioStreamByIndex(0));
                        // Without a take the event holds no media; the early return still leaves
                        // through the using block, so the undo block closes.
                        if (newTake == null)
                        {
                            MessageBox.Show("Error: Failed to create new Take for audio event.");
                            return;
                        }
                    }

                }
                else
                {
                    MessageBox.Show("Failed to create Media from " + musicPath);
                }
            }
        }


        /// <summary>
        /// Sort out whether an audio track has enough space for the new music.  Use the first
        /// one that does.  Add a new track if there's nowhere to put the music.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private AudioTrack FindAudioTrackForNewMusic(Vegas vegas, Timecode startTime, Timecode length)
        {
            Timecode endTime = startTime + length;
            bool gotOne = false;
            AudioTrack foundTrack = null;
            Project vproject = vegas.Project;

            foreach (Track t in vproject.Tracks)
            {
                if (t.IsAudio())
                {
                    // Look for gaps at the start point and length given.
                    bool gapFound = true;
                    foreach (TrackEvent te in t.Events)
                    {
                        Timecode testStart = te.Start;
                        Timecode testEnd = te.End;
                        // Intervals are half-open: an event that ends exactly at startTime or
                        // starts exactly at endTime does not block. Example: an event at 0–10 s
                        // leaves room for music at 10–40 s.
                        if( startTime < testEnd && endTime > testStart )
                        {
                            gapFound = false;
                            break;
                        }
                    }
                    // The first free audio track in project order is used, even when later tracks
                    // are also free.
                    if (gapFound)
                    {
                        // There's empty space on this existing track
                        gotOne = true;
                        foundTrack = (AudioTrack)t;
                        break;
                    }
                }
            }

            // If there's no room in an existing track (or no existing track) add 
            // a new one.
            if (!gotOne || foundTrack == null)
            {
                // Appended when no audio track exists or every audio track overlaps the span.
                foundTrack = vproject.AddAudioTrack();
            }

            if (foundTrack == null)
                MessageBox.Show("Error: Could not create new audio track for imported music.");

            return foundTrack;
        }



        /// <summary>
        /// A position in absolute seconds plus a name, built either from a timeline marker's label
        /// or from an event edge.
        /// </summary>
        private class PlugInMarker
        {
            public double Position { get; set; }
            public string Name { get; set; }

            public PlugInMarker( Marker inVegasMarker )
            {
                // Uses the outer class's static converter, so timeline markers and event-edge
                // markers share one time unit.
                Position = SampleModule.TimecodeToSeconds( inVegasMarker.Position );
                Name = inVegasMarker.Label;
            }

            public PlugInMarker(double position, string name)
            {
                Position = position;
                Name = name;
            }
        }

    }
}
