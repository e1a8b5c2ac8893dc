/*
 * Exposes this composer's events to a host, moves folder contents and rewrites JSON files in the
 * background, and reads track names from MP4 files. Each ListenTo method subscribes a lambda that
 * widens an event's arguments into a six-slot callback, and the private raisers below feed those
 * events. The migration methods parse a JSON request, run on the thread pool, report progress
 * through LerpNotifyById every fifth item, and finish with one FFMpegResult passed to the
 * callback. ExtractTrackNames walks the moov, trak, udta and name atoms using big-endian readers
 * and CheckAtomSize. The nested types are data contracts and result or option holders used
 * elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace qb_media_composer
{
    public partial class QbMediaComposer
    {
        /// <summary>
        /// Only callback2 is used: the message lands in its first slot and the other five are null,
        /// while jsonString and callback are ignored. Each call adds another handler, so
        /// registering twice delivers every message twice.
        /// </summary>
        public void ListenToSendMessage_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            // The null test runs inside the handler, so a null callback2 still subscribes a
            // handler that does nothing.
            this.sendMessage += delegate(object p1)
            {
                if (callback2 != null)
                {
                    callback2(p1, null, null, null, null, null);
                }
            };
        }

        public void ListenToFFmpegLog_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            // Same forwarding as for sendMessage: the log message goes to slot one of callback2.
            this.OnFFmpegLog += delegate(object p1)
            {
                if (callback2 != null)
                {
                    callback2(p1, null, null, null, null, null);
                }
            };
        }

        public void ListenToProcessingProgress_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            // The progress object goes to slot one of callback2; SendProcessingProgress is the
            // raiser.
            this.OnProcessingProgress += delegate(object p1)
            {
                if (callback2 != null)
                {
                    callback2(p1, null, null, null, null, null);
                }
            };
        }

        public void ListenToFileBuffer_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            // The four event values fill the first four slots; from SendFileBuffer these are the
            // path, the start and end offsets, and the comma-joined bytes.
            this.OnFileBuffer += delegate(object p1, object p2, object p3, object p4)
            {
                if (callback2 != null)
                {
                    callback2(p1, p2, p3, p4, null, null);
                }
            };
        }

        public void ListenToFFmpegRenderProgress_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            // Both event values fill the first two slots of callback2.
            this.OnFFmpegRenderProgress += delegate(object p1, object p2)
            {
                if (callback2 != null)
                {
                    callback2(p1, p2, null, null, null, null);
                }
            };
        }

        public void ListenToMediaDownloadProgress_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            // Both event values fill the first two slots of callback2.
            this.OnMediaDownloadProgress += delegate(object p1, object p2)
            {
                if (callback2 != null)
                {
                    callback2(p1, p2, null, null, null, null);
                }
            };
        }

        public void MigrateFolder_Async(string jsonString, Action<object> callback)
        {
            // A missing key makes the dictionary indexer throw KeyNotFoundException here,
            // synchronously and before any task starts, so the callback is not called.
            Dictionary<string, object> json = this.getJsonObj(jsonString);
            string source = json["source"].ToString();
            string target = json["target"].ToString();
            string progressId = json["progressId"].ToString();
            this.MigrateFolder(source, target, progressId, callback);
        }

        /// <summary>
        /// Only the top level of source is listed; each subfolder moves as a whole with its
        /// contents.
        /// </summary>
        public void MigrateFolder(string source, string target, string progressId, Action<object> callback)
        {
            // Without a callback no work is done at all, since the result could not be delivered.
            if (callback == null) return;
            // The method returns at once; the outcome arrives only through the callback, from a
            // thread-pool thread.
            Task.Run(() =>
            {
                try
                {
                    // Collect the folders and files of the source folder
                    var dirs = Directory.GetDirectories(source).ToList();
                    var files = Directory.GetFiles(source).ToList();

                    // progress
                    float count = dirs.Count + files.Count;
                    // Both counters are floats, so index / count is a fraction and not integer
                    // division. The test uses the value before the increment, so with 3 folders
                    // and 4 files (count 7) the calls report 1/7 after the first folder, 3/7 after
                    // the folders, and 6/7 after the third file; 7/7 is never sent.
                    float index = 0;
                    // Move all folders
                    dirs.ForEach(dir =>
                    {
                        // The moved folder keeps its own name under target.
                        var destDir = Path.Combine(target, Path.GetFileName(dir));
                        // With overwrite true, a folder already at the destination is merged, and
                        // files with the same name are replaced.
                        Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(dir, destDir, true);
                        // progress
                        if ((index++) % 5 == 0)
                            this.LerpNotifyById(progressId, 0.00, 1.00, index / count);
                    });
                    // Progress notify
                    this.LerpNotifyById(progressId, 0.00, 1.00, index / count);
                    // The progress call just before this line runs once after the folders whatever
                    // the every-fifth rule; with an empty source it passes 0/0, which is NaN in
                    // float arithmetic.
                    files.ForEach(file =>
                    {
                        // File.Move throws if the destination file already exists; the catch then
                        // reports an error, and items moved before that point stay moved.
                        File.Move(file, Path.Combine(target, Path.GetFileName(file)));
                        // progress
                        if ((index++) % 5 == 0)
                            this.LerpNotifyById(progressId, 0.00, 1.00, index / count);
                    });
                    // Other fields keep their defaults; file carries the target folder.
                    callback(new FFMpegResult() { exitCode = 0, file = target });
                }
                catch (Exception e)
                {
                    // exitCode keeps its default of 0 here as well, so callers must check error to
                    // tell failure from success.
                    callback(new FFMpegResult() { error = string.Format("Exception MigrateFolder : {0}", e) });
                }
            });
        }

        public void MigrateJsonFiles_Async(string jsonString, Action<object> callback)
        {
            // Every key is required; a missing one throws KeyNotFoundException before the task
            // starts.
            Dictionary<string, object> json = this.getJsonObj(jsonString);
            string fullSourceFolder = json["fullSourceFolder"].ToString();
            string fullTargetFolder = json["fullTargetFolder"].ToString();
            string originalContainer = json["originalContainer"].ToString();
            string targetContainer = json["targetContainer"].ToString();
            string progressId = json["progressId"].ToString();
            this.MigrateJsonFiles(fullSourceFolder, fullTargetFolder, originalContainer, targetContainer, progressId, callback);
        }

        public void MigrateJsonFiles(string fullSourceFolder, string fullTargetFolder, string originalContainer, string targetContainer, string progressId, Action<object> callback)
        {
            // No callback means no work, as in MigrateFolder.
            if (callback == null) return;
            Task.Run(() =>
            {
                try
                {
                    // Create target folder
                    this.CreateOrValidateFolder(fullTargetFolder);

                    // Collect the files of the source folder
                    var files = Directory.GetFiles(fullSourceFolder).ToList();

                    // progress
                    float count = files.Count;
                    // Same every-fifth progress rule as MigrateFolder, but with no call outside
                    // the loop, so an empty source folder sends no progress at all.
                    float index = 0;
                    // Rewrite and move all files
                    files.ForEach(fullSourcePath =>
                    {
                        // The whole file is read into memory as text.
                        var content = File.ReadAllText(fullSourcePath);

                        // The pattern is escaped so the container path matches literally rather
                        // than as a regular expression.
                        content = Regex.Replace(content, Regex.Escape(originalContainer), targetContainer);
                        // Second pass handles the JSON-escaped form, where each backslash is
                        // doubled in both paths: C:\a becomes C:\\a. The plain pass above does not
                        // match that form because the second backslash breaks it.
                        content = Regex.Replace(content, Regex.Escape(Regex.Replace(originalContainer, Regex.Escape(@"\"), @"\\")), Regex.Replace(targetContainer, Regex.Escape(@"\"), @"\\"));
                        // Third pass handles the forward-slash form: C:\a becomes C:/a on both
                        // sides.
                        content = Regex.Replace(content, Regex.Escape(Regex.Replace(originalContainer, Regex.Escape(@"\"), @"/")), Regex.Replace(targetContainer, Regex.Escape(@"\"), @"/"));
                        content = Regex.Replace(content, Regex.Escape(Regex.Replace(originalContainer, Regex.Escape(@"\"), @"//")), Regex.Replace(targetContainer, Regex.Escape(@"\"), @"//"));

                        // Save file
                        File.WriteAllText(Path.Combine(fullTargetFolder, Path.GetFileName(fullSourcePath)), content);

                        // delete
                        File.Delete(fullSourcePath);

                        // progress
                        if ((index++) % 5 == 0)
                            this.LerpNotifyById(progressId, 0.00, 1.00, index / count);
                    });
                    // The target folder is returned in file on success.
                    callback(new FFMpegResult() { exitCode = 0, file = fullTargetFolder });
                }
                catch (Exception e)
                {
                    // As in MigrateFolder, only error marks the failure; exitCode stays 0.
                    callback(new FFMpegResult() { error = string.Format("Exception MigrateJsonFile : {0}", e) });
                }
            });
        }

        /// <summary>
        /// Runs synchronously, unlike the migrations. The callback gets either a JSON array of
        /// names or a string starting with "Error: ".
        /// </summary>
        public void ExtractTrackNames(string filePath, Action<object> callback)
        {
            try {
                if (string.IsNullOrEmpty(filePath))
                {
                    callback("Error: Filepath is not provided or empty.");
                    return;
                }

                // Open the MP4 file in read mode
                var trackNames = new List<string>();
                // Each atom starts with a 4-byte big-endian size that counts its own 8-byte
                // header, then a 4-character type. For example, size 24 with type moov leaves 16
                // bytes of body.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // Iterate through the MP4 file
                    while (fs.Position < fs.Length)
                    {
                        // Read the atom size
                        uint size = ReadUInt32FromStream(fs);
                        // Read the atom type
                        byte[] type = new byte[4];
                        fs.Read(type, 0, 4);
                        // Convert the atom type to a string
                        string atomType = Encoding.ASCII.GetString(type);
                        // A size of 1 means a 64-bit size follows; skip that atom
                        if (size == 1)
                        {
                            // A size of 1 means an 8-byte size follows, and that size counts the
                            // full 16-byte header, so the seek skips realSize - 16 bytes of body.
                            long realSize = ReadInt64FromStream(fs);
                            if (realSize < 16)
                                throw new InvalidDataException("Invalid MP4 atom size: " + realSize);
                            fs.Seek(realSize - 16, SeekOrigin.Current);
                        }
                        else if (size < 8)
                        {
                            // Sizes 0 and 2 to 7 throw here, since none of them covers an 8-byte
                            // header.
                            throw new InvalidDataException("Invalid MP4 atom size: " + size);
                        }
                        // If the atom is the movie atom, iterate through the tracks
                        else if (atomType == "moov")
                        {
                            // The moov atom is checked against the end of the file only, since it
                            // has no parent.
                            CheckAtomSize(fs, size, fs.Length);
                            // The position is already past the 8-byte header. For example, moov at
                            // offset 100 with size 500 gives position 108 and moovEnd 108 + 500 -
                            // 8 = 600.
                            long moovEnd = fs.Position + size - 8;
                            while (fs.Position < moovEnd)
                            {
                                // Read the track size
                                size = ReadUInt32FromStream(fs);
                                // Read the track type
                                type = new byte[4];
                                fs.Read(type, 0, 4);
                                // Each child must fit inside moov as well as the file; the check
                                // runs after the type is read, so remaining is measured from the
                                // child's body.
                                CheckAtomSize(fs, size, moovEnd);
                                // Convert the track type to a string
                                atomType = Encoding.ASCII.GetString(type);
                                // If the atom is a track atom, search for the track name
                                if (atomType == "trak")
                                {
                                    // Bounds the scan to this trak; other trak atoms are found by
                                    // the outer loop.
                                    long trakEnd = fs.Position + size - 8;
                                    while (fs.Position < trakEnd)
                                    {
                                        // Read the track size
                                        size = ReadUInt32FromStream(fs);
                                        // Read the track type
                                        type = new byte[4];
                                        fs.Read(type, 0, 4);
                                        // Children of trak are checked against trakEnd.
                                        CheckAtomSize(fs, size, trakEnd);
                                        // Convert the track type to a string
                                        atomType = Encoding.ASCII.GetString(type);
                                        // If the atom is the user data atom, search it for the name atom
                                        if (atomType == "udta")
                                        {
                                            // Only a udta atom directly inside trak is searched;
                                            // udta atoms directly under moov are skipped.
                                            long udtaEnd = fs.Position + size - 8;
                                            while (fs.Position < udtaEnd)
                                            {
                                                size = ReadUInt32FromStream(fs);
                                                // Read the track type
                                                type = new byte[4];
                                                fs.Read(type, 0, 4);
                                                // Children of udta are checked against udtaEnd, so a
                                                // name atom cannot reach past its parent.
                                                CheckAtomSize(fs, size, udtaEnd);
                                                // Convert the track type to a string
                                                atomType = Encoding.ASCII.GetString(type);
                                                // If the atom is the name atom, read the track name
                                                if (atomType == "name")
                                                {
                                                    // The name body is size - 8 bytes. ASCII decoding
                                                    // turns bytes above 127 into '?' and keeps any zero
                                                    // bytes in the string.
                                                    byte[] name = new byte[size - 8];
                                                    fs.Read(name, 0, (int)size - 8);
                                                    string trackName = Encoding.ASCII.GetString(name);
                                                    // Add track to list
                                                    trackNames.Add(trackName);

                                                }
                                                else
                                                {
                                                    // If the atom is not the name atom, skip to the next atom
                                                    fs.Seek(size - 8, SeekOrigin.Current);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // If the atom is not the user data atom, skip to the next atom
                                            fs.Seek(size - 8, SeekOrigin.Current);

                                        }
                                    }
                                }
                                else
                                {
                                    // If the atom is not the trak atom, skip to the next atom
                                    fs.Seek(size - 8, SeekOrigin.Current);
                                }
                            }
                        }
                        else
                        {
                            // If the atom is not the moov atom, skip to the next atom
                            fs.Seek(size - 8, SeekOrigin.Current);
                        }
                    }
                }
                // The list is serialized as a JSON array of strings, such as ["Video","Audio"]; a
                // file with no name atoms gives [].
                var serializer = new JavaScriptSerializer();
                var jsonstring = serializer.Serialize(trackNames);
                callback(jsonstring);
            } catch (Exception ex) {
                // Covers size errors from the checks above as well as I/O failures; only the
                // message is passed on.
                callback("Error: " + ex.Message);
            }
        }

        // An atom must hold its 8-byte header and fit inside its container and the file
        private static void CheckAtomSize(FileStream fs, uint size, long containerEnd)
        {
            // The space left is measured to whichever ends first, the container or the file. For
            // example, containerEnd 600, file length 1000 and position 120 leave 480 bytes.
            long remaining = Math.Min(containerEnd, fs.Length) - fs.Position;
            // The size < 8 test runs first, so size - 8 is only taken for sizes of at least 8, and
            // the long cast keeps the comparison in signed 64-bit.
            if (size < 8 || (long)size - 8 > remaining)
                throw new InvalidDataException("Invalid MP4 atom size: " + size);
        }

        // Reading from FileStream with Big Endian
        static uint ReadUInt32FromStream (FileStream fs)
        {
            // BitConverter uses the machine's byte order, so reversing the big-endian bytes gives
            // the right value on little-endian hosts. For example, 00 00 01 F4 reads as 500.
            byte[] sizeBytes = new byte[4];
            fs.Read(sizeBytes, 0, 4);
            Array.Reverse(sizeBytes);
            return BitConverter.ToUInt32(sizeBytes, 0);
        }
        static long ReadInt64FromStream (FileStream fs)
        {
            // Same reversal for the 8-byte size that follows a size-1 atom, read as a signed long.
            byte[] sizeBytes = new byte[8];
            fs.Read(sizeBytes, 0, 8);
            Array.Reverse(sizeBytes);
            return BitConverter.ToInt64(sizeBytes, 0);
        }

        /// <summary>
        /// The events carry untyped arguments; the ListenTo methods above widen them into six-slot
        /// callbacks for the host.
        /// </summary>
        public event Action<object> OnTimedEvent;
        public event Action<object> sendMessage;
        public event Action<object> OnFFmpegLog;
        public event Action<object> OnProcessingProgress;
        public event Action<object, object, object, object> OnFileBuffer;
        public event Action<object, object> OnFFmpegRenderProgress;
        public event Action<object, object> OnMediaDownloadProgress;

        /// <summary>
        /// The buffer is sent as decimal byte values joined by commas, so bytes {1, 2, 255} become
        /// "1,2,255".
        /// </summary>
        private void SendFileBuffer(string filePath, byte[] buffer, int from, int to)
        {
            if (this.OnFileBuffer != null)
            {
                // Raising only when the event has subscribers avoids a NullReferenceException on
                // an empty event.
                this.OnFileBuffer(filePath, from, to, string.Join(",", buffer));
            }
        }
        private void SendFFmpegLog(object msg)
        {
            // When VERBOSE_MODE is on, the message is also echoed to the console before it is
            // raised.
            if (VERBOSE_MODE)
                Console.WriteLine(msg);
            if (this.OnFFmpegLog != null)
            {
                this.OnFFmpegLog(msg);
            }
        }

        /// <summary>
        /// Raises sendMessage, which ListenToSendMessage_Async forwards to the host.
        /// </summary>
        private void ExternalMessage(object msg)
        {
            if (VERBOSE_MODE)
                Console.WriteLine(msg);
            if (this.sendMessage != null)
            {
                this.sendMessage(msg);
            }
        }

        /// <summary>
        /// In verbose mode the progress object is printed under a banner before
        /// OnProcessingProgress is raised.
        /// </summary>
        private void SendProcessingProgress(object msg)
        {
            if (VERBOSE_MODE)
            {
                Console.WriteLine("PROGRESS");
                Console.WriteLine("=============");
                Console.WriteLine(msg);
            }
            if (this.OnProcessingProgress != null)
            {
                this.OnProcessingProgress(msg);
            }
        }

        /// <summary>
        /// Gives every request made through this client a 12-second timeout.
        /// </summary>
        class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                // The timeout is set only when the base class returned a request.
                if (w != null)
                    w.Timeout = 12000; // 12 seconds
                return w;
            }
        }

        /// <summary>
        /// The field names double as JSON member names, since no DataMember sets a Name.
        /// </summary>
        [DataContract]
        internal class MediaFileInfo
        {
            [DataMember]
            internal string major_brand;

            [DataMember]
            internal int minor_version;

            [DataMember]
            internal string[] compatible_brands;

            [DataMember]
            internal bool fast_start;
        }

        [DataContract]
        internal class MediaMovieInfo
        {
            [DataMember]
            internal bool fragments;

            [DataMember]
            internal int duration_ms;
        }

        [DataContract]
        internal class MediaTrackSampleDescription
        {
            [DataMember]
            internal string coding;

            [DataMember]
            internal string coding_name;

            [DataMember]
            internal string codecs_string;
        }

        [DataContract]
        internal class MediaTrackInfo
        {
            [DataMember]
            internal string type;

            /// <summary>
            /// Nullable, so a missing size stays null instead of becoming 0.
            /// </summary>
            [DataMember]
            internal float? display_width;

            [DataMember]
            internal float? display_height;

            [DataMember]
            internal MediaTrackSampleDescription[] sample_descriptions;
        }

        [DataContract]
        internal class MediaInfo
        {
            [DataMember]
            internal MediaFileInfo file;

            [DataMember]
            internal MediaMovieInfo movie;

            [DataMember]
            internal MediaTrackInfo[] tracks;
        }

        /// <summary>
        /// Fields not listed here are ignored when a document is read into this contract.
        /// </summary>
        [DataContract]
        internal class FFProbeStream
        {
            // https://github.com/FFmpeg/FFmpeg/blob/master/doc/ffprobe.xsd
            // https://github.com/FFmpeg/FFmpeg/blob/master/doc/ffprobe-all.xsd

            // Found in both, video and audio streams:
            [DataMember]
            internal int index;

            [DataMember]
            internal string codec_type;

            [DataMember]
            internal string codec_name;

            // Video streams:
            [DataMember]
            internal string sample_aspect_ratio;

            /// <summary>
            /// Nullable because non-video streams carry no width or height.
            /// </summary>
            [DataMember]
            internal int? width;

            [DataMember]
            internal int? height;

            /// <summary>
            /// Durations are kept as strings and must be parsed by the caller.
            /// </summary>
            [DataMember]
            internal string duration;

            [DataMember]
            internal string r_frame_rate;
        }

        [DataContract]
        internal class FFProbeFormat
        {
            [DataMember]
            internal string duration;  // "4.688000"

            [DataMember]
            internal string bit_rate;  // "4305333"
        }

        [DataContract]
        internal class FFProbeResult
        {
            [DataMember]
            internal FFProbeStream[] streams;

            [DataMember]
            internal FFProbeFormat format;
        }

        /// <summary>
        /// Holds one frame's index, timestamp and value.
        /// </summary>
        [DataContract]
        class FrameMetadataLine
        {
            [DataMember]
            internal int frame;

            [DataMember]
            internal float pts_time;

            [DataMember]
            internal double value;
        }

        /// <summary>
        /// Defaults are normal speed, no audio delay, unit volume for both tracks, and the original
        /// audio kept.
        /// </summary>
        public class RenderingOptions
        {
            public float speed;
            public int audioDelay;
            public bool isRemoveOriginalAudio;
            public double addedAudioVolume;
            public double clipAudioVolume;

            public RenderingOptions()
            {
                this.speed = 1.0f;
                this.audioDelay = 0;
                this.addedAudioVolume = 1;
                this.clipAudioVolume = 1;
                this.isRemoveOriginalAudio = false;
            }
        }

        public class ResponsiveWaveformParams
        {
            public bool responsiveWaveformMode;
            public int width;
            public int height;
            public string color;
            public string commandSuffix;

            /// <summary>
            /// The empty constructor leaves false, zeros and nulls.
            /// </summary>
            public ResponsiveWaveformParams(){}
            public ResponsiveWaveformParams(bool responsiveWaveformMode, int width, int height, string color, string commandSuffix){
                this.responsiveWaveformMode = responsiveWaveformMode;
                this.width = width;
                this.height = height;
                this.color = color;
                this.commandSuffix = commandSuffix;
            }
        }

        /// <summary>
        /// Pairs a process with its id, a cancellation flag and the callback to call when it is
        /// cancelled.
        /// </summary>
        internal class StatefulProcess {
            internal Guid pid;
            internal Process process;
            internal bool isCancelled;
            internal Action<object> cancellationCallback;
        }

        public struct ComposeProgressStatus
        {
            public int step;
            public string status;
            public string message;

            /// <summary>
            /// message starts as an empty string rather than null.
            /// </summary>
            public ComposeProgressStatus(int _step, string _status)
            {
                step = _step;
                status = _status;
                message = "";
            }

            public ComposeProgressStatus(int _step, string _status, string message)
            {
                step = _step;
                status = _status;
                this.message = message;
            }
        }

        /// <summary>
        /// As a struct, an unset exitCode reads as 0, so error, not exitCode, is what marks a
        /// failure in the migration results.
        /// </summary>
        public struct FFMpegResult
        {
            public string command;
            public string file;
            public string error;
            public string output;
            public string separateOutput;
            public string metadata;
            public bool isCancelled;
            public int exitCode;
            public bool hadEncoderChange;
        }

        /// <summary>
        /// Pairs a pattern that detects an issue with a key, a count threshold and a second pattern
        /// for the stream.
        /// </summary>
        private struct FFMpegRuntimeIssueDescriptor {
            internal Regex discriminator;
            internal string key;
            internal int threshold;
            internal Regex streamMatcher;
        }

        public struct MP4InfoResult
        {
            public string command;
            public string error;
            public string output;
            public string errorOutput;
        }

        public struct SpeechDetectionResult
        {
            public float silencePercentage;
            public int earliestSpeechStartMS;
            public int latestSpeechEndMS;
        }

        /// <summary>
        /// The member is numbered from 1, so the default value 0 names no member.
        /// </summary>
        enum VideoOutros
        {
            IntelMog = 1,
        }

        /// <summary>
        /// Describes a sync file that may have been trimmed, with its original path and a seek
        /// offset in milliseconds.
        /// </summary>
        public struct VideoSyncFileResult
        {
            public bool isTrimmed;
            public string originalFullPath;
            public int seekInMS;
        }
    }
}
