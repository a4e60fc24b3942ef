/*
 * Stand-in for the video editor's scripting host (ScriptPortal.Vegas), which the editor itself
 * supplies and no registry serves. It holds only the members the plug-in calls, plus what a host
 * needs to build a project and fire a registered command. It edits an in-memory timeline; nothing
 * is drawn and UndoBlock records nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace ScriptPortal.Vegas
{
    public interface ICustomCommandModule
    {
        void InitializeModule(Vegas vegas);
        ICollection GetCustomCommands();
    }

    public enum CommandCategory { Edit }

    public class CustomCommand
    {
        public CustomCommand(CommandCategory category, string name) { Category = category; Name = name; }
        public CommandCategory Category { get; }
        public string Name { get; }
        public string DisplayName { get; set; }
        public event EventHandler Invoked;
        /// <summary>What the host does when the user picks the command.</summary>
        public void Invoke() { Invoked?.Invoke(this, EventArgs.Empty); }
    }

    public class Vegas
    {
        public Project Project { get; } = new Project();
        public TransportControl Transport { get; } = new TransportControl();
    }

    public class UndoBlock : IDisposable
    {
        /// <summary>
        /// This stub records nothing. The editor's undo block gathers the changes made while it is
        /// open into one undo step.
        /// </summary>
        public UndoBlock(string name) { }
        public void Dispose() { }
    }

    /// <summary>A time in units of 1e-7 s.</summary>
    public struct Timecode
    {
        public long Nanos { get; }
        private Timecode(long nanos) { Nanos = nanos; }
        public static Timecode FromNanos(long nanos) { return new Timecode(nanos); }
        public static Timecode FromSeconds(double seconds) { return new Timecode((long)Math.Round(seconds * 1e7)); }
        public static Timecode operator +(Timecode a, Timecode b) { return new Timecode(a.Nanos + b.Nanos); }
        public static Timecode operator -(Timecode a, Timecode b) { return new Timecode(a.Nanos - b.Nanos); }
        public static bool operator <(Timecode a, Timecode b) { return a.Nanos < b.Nanos; }
        public static bool operator >(Timecode a, Timecode b) { return a.Nanos > b.Nanos; }
        public static bool operator <=(Timecode a, Timecode b) { return a.Nanos <= b.Nanos; }
        public static bool operator >=(Timecode a, Timecode b) { return a.Nanos >= b.Nanos; }
        public override string ToString() { return (Nanos * 1e-7).ToString("0.###") + " s"; }
    }

    public class TransportControl
    {
        public Timecode CursorPosition { get; set; }
        public Timecode SelectionStart { get; set; }
        public Timecode SelectionLength { get; set; }
        public Timecode LoopRegionStart { get; set; }
        public Timecode LoopRegionLength { get; set; }
    }

    public class ProjectVideo
    {
        public double FrameRate { get; set; } = 29.97;
    }

    public class Project
    {
        public string FilePath { get; set; }
        public ProjectVideo Video { get; } = new ProjectVideo();
        public List<Track> Tracks { get; } = new List<Track>();
        public List<Marker> Markers { get; } = new List<Marker>();
        public List<Region> Regions { get; } = new List<Region>();

        public AudioTrack AddAudioTrack()
        {
            AudioTrack track = new AudioTrack();
            Tracks.Add(track);
            return track;
        }
    }

    public class Marker
    {
        public Marker(Timecode position, string label) { Position = position; Label = label; }
        public Timecode Position { get; set; }
        public string Label { get; set; }
    }

    public class Region : Marker
    {
        public Region(Timecode position, Timecode length, string label) : base(position, label) { Length = length; }
        public Timecode Length { get; set; }
        public Timecode End { get { return Position + Length; } }
    }

    /// <summary>A track that is not audio; the host adds events to Events itself.</summary>
    public class Track
    {
        public List<TrackEvent> Events { get; } = new List<TrackEvent>();
        public bool IsAudio() { return this is AudioTrack; }
    }

    public class AudioTrack : Track
    {
        public AudioEvent AddAudioEvent(Timecode start, Timecode length)
        {
            AudioEvent ev = new AudioEvent(start, length);
            Events.Add(ev);
            return ev;
        }
    }

    public class TrackEvent
    {
        public TrackEvent(Timecode start, Timecode length) { Start = start; Length = length; }
        public string Name { get; set; }
        public bool Selected { get; set; }
        public Timecode Start { get; set; }
        public Timecode Length { get; set; }
        public Timecode End { get { return Start + Length; } }
        public Take ActiveTake { get; private set; }
        public bool IsAudio() { return this is AudioEvent; }

        public Take AddTake(AudioStream stream)
        {
            ActiveTake = new Take(stream.Parent);
            return ActiveTake;
        }
    }

    public class AudioEvent : TrackEvent
    {
        public AudioEvent(Timecode start, Timecode length) : base(start, length) { }
        public bool Loop { get; set; } = true;
    }

    public class Take
    {
        internal Take(Media media) { Media = media; media.takes.Add(this); }
        public Media Media { get; internal set; }
    }

    public class AudioStream
    {
        internal AudioStream(Media parent) { Parent = parent; }
        public Media Parent { get; }
    }

    public class MediaCustomData
    {
        private readonly Dictionary<Guid, byte[]> data = new Dictionary<Guid, byte[]>();
        public byte[] GetBytes(Guid key) { byte[] value; return data.TryGetValue(key, out value) ? value : null; }
        public void SetBytes(Guid key, byte[] value) { data[key] = value; }
    }

    public class Media
    {
        internal readonly List<Take> takes = new List<Take>();

        /// <summary>Takes its length from the file's WAV header; 0 when the file can't be read.</summary>
        public Media(string path)
        {
            // Only a WAV header is read here to get the length. The editor's Media opens any
            // format it can import.
            FilePath = path;
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    r.ReadBytes(12);    // "RIFF", size, "WAVE"
                    long byteRate = 0;
                    while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                    {
                        string id = new string(r.ReadChars(4));
                        long size = r.ReadUInt32();
                        long next = r.BaseStream.Position + size + (size & 1);
                        if (id == "fmt ")
                        {
                            r.ReadBytes(8);
                            byteRate = r.ReadUInt32();
                        }
                        else if (id == "data" && byteRate > 0)
                        {
                            Length = Timecode.FromNanos(size * 10000000 / byteRate);
                            break;
                        }
                        r.BaseStream.Position = next;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public string FilePath { get; }
        public Timecode Length { get; }
        public string Comment { get; set; }
        public MediaCustomData CustomData { get; } = new MediaCustomData();

        /// <summary>
        /// The index is ignored here and a new stream is made on each call. The editor's method
        /// returns the media's stream at that index.
        /// </summary>
        public AudioStream GetAudioStreamByIndex(int index) { return new AudioStream(this); }

        /// <summary>Every take that used this media uses the new one instead.</summary>
        public void ReplaceWith(Media newMedia)
        {
            foreach (Take take in takes)
            {
                take.Media = newMedia;
                newMedia.takes.Add(take);
            }
            takes.Clear();
        }
    }
}
