/*
 * Drives an external ffmpeg executable for a host that calls in with JSON strings and callbacks.
 * Each *_Async entry point parses its JSON into a dictionary, pulls named fields and hands them to
 * a typed method of the same name, which builds ffmpeg argument text and runs it through RunFFMPEG
 * on a background task. Init_Async must come first: it stores the ffmpeg and resource paths, can
 * hook every event into a polled progress store, and starts a probe that picks a software or
 * hardware encoder. Render methods register a renderer key in m_objActiveRenders while ffmpeg runs
 * and report a result or error through the callback.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace qb_media_composer
{
    public partial class QbMediaComposer
    {
        /// <summary>
        /// Each read calls CreateOrValidateFolder before returning the path, so callers can write
        /// into it straight away.
        /// </summary>
        private string TempFolder
        {
            get
            {
                CreateOrValidateFolder(TEMP_FOLDER);
                return TEMP_FOLDER;
            }
        }
        /// <summary>
        /// Path.GetTempPath ends with a separator and this adds a trailing backslash, so callers
        /// append file names directly, as ConcatVideoOutro does with outro_concat.txt.
        /// </summary>
        private readonly string TEMP_FOLDER = Path.GetTempPath() + "MedalTemp\\";
        /// <summary>
        /// 1024 squared times 450 is 471,859,200 bytes, which still fits in an int.
        /// </summary>
        private readonly int MAX_FULL_LOAD_FILE_SIZE_IN_BYTES = (int)(Math.Pow(1024, 2) * 450); // <-- File with size above 450MB will not be loaded to memory 
        /// <summary>
        /// Entries are lowercase with a leading dot, the same form that
        /// Path.GetExtension(...).ToLower() yields.
        /// </summary>
        private readonly string[] SUPPORTED_VIDEO_FILE_EXTENSIONS = { ".mov", ".mp4", ".asf", ".avi", ".mpeg", ".mpeg4", ".mpg", ".ts", ".mkv" };
        private readonly ConcurrentDictionary<Guid, StatefulProcess> m_objRunningProcesses = new ConcurrentDictionary<Guid, StatefulProcess>();
        /// <summary>
        /// Maps a renderer key such as TrimMediaFile to the Guid of its running render. Each render
        /// adds its key just before ffmpeg starts and removes it after the wait or in its catch
        /// block, so there is one entry per key.
        /// </summary>
        private ConcurrentDictionary<string, System.Guid> m_objActiveRenders = new ConcurrentDictionary<string, Guid>();

        /// <summary>
        /// Fragmented MP4 with an empty initial moov box, a layout that ffmpeg can write without
        /// seeking back in the output.
        /// </summary>
        private const string FRAGMENT_VIDEO_SNIPPET = "-movflags frag_keyframe+empty_moov+default_base_moof";
        /// <summary>
        /// faststart moves the index to the front, frag_keyframe cuts fragments at keyframes, and
        /// -g 30 caps the keyframe interval at 30 frames. The trailing space lets the next snippet
        /// be glued straight on, as TrimMediaFile does.
        /// </summary>
        private const string SEEKABLE_MOVFLAGS_AND_GOP = "-movflags faststart+frag_keyframe -g 30 ";
        private const string SINGLE_FRAME_OUTPUT = "-frames:v 1";
        private const string MULTIPLE_OUTPUTS_SEPARATOR = "|||";
        /// <summary>
        /// Starts as software and is changed by the probe that Init launches. That probe finishes
        /// after Init returns, so work started right away still sees this starting value.
        /// </summary>
        private string encoder = "software";

        private const string WEBM_VIDEO_ENCODING_SNIPPET = "-c:v libvpx-vp9 -b:v 1400K -crf 23 -threads 4 -cpu-used 4 -deadline 1 -speed 2 -tile-columns 6 -frame-parallel 1 -auto-alt-ref 1 -lag-in-frames 4";
        private const string WEBM_AUDIO_ENCODING_SNIPPET = "-c:a libopus -b:a 64k";
        private const string WEBM_FORMAT_SNIPPET = "-f webm";

        /// <summary>
        /// Set once in the constructor from GetAppPath; ConcatVideoOutro uses its plugins subfolder
        /// when no ffmpeg folder is known.
        /// </summary>
        internal readonly string APP_PATH;
        internal string EDITOR_RESOURCES_PATH;
        internal string FFMPEG_FULL_PATH;
        /// <summary>
        /// Derived in Init_Async from FFMPEG_FULL_PATH; stays null when no ffmpeg path was given.
        /// </summary>
        internal string FFMPEG_WORKING_DIR_PATH;
        /// <summary>
        /// Set only by Init_Async; it gates the console logging throughout the class.
        /// </summary>
        internal bool VERBOSE_MODE;
        internal bool FROM_ELECTRON;

        private const float DEFAULT_BITRATE_FACTOR = 8f;
        #region ffmpeg runtime issues

        /// <summary>
        /// The constructor fills this with one descriptor. The descriptor pairs a regex that spots
        /// a known ffmpeg log line with a key, a threshold and a second regex that captures the
        /// stream number.
        /// </summary>
        private readonly List<FFMpegRuntimeIssueDescriptor> runtimeIssueDescriptors;
        #endregion

        /// <summary>
        /// Static, so all instances share it and each constructor call replaces it.
        /// </summary>
        private static CultureInfo serializationSafeCultureInfo;

        HashSet<string> activeFileReads = new HashSet<string>();
        /// <summary>
        /// Latest text per event key; FetchProgressState_Async empties it on each call.
        /// </summary>
        Dictionary<string, string> queryableProgressLastState = new Dictionary<string, string>();
        /// <summary>
        /// Every text per event key in arrival order; FetchProgressStack_Async empties it on each
        /// call. This instance is also the lock object for both progress dictionaries.
        /// </summary>
        Dictionary<string, List<string>> queryableProgressStack = new Dictionary<string, List<string>>();

        /// <summary>
        /// Sets an en-US culture with '.' as the decimal separator on this thread, and as the
        /// default for threads that have not set their own culture. Numbers written into ffmpeg
        /// arguments (TrimMediaFile turns 1500 ms into 1.5) and numbers parsed from ffmpeg output
        /// (SM values in Init) therefore never use a comma.
        /// </summary>
        public QbMediaComposer()
        {
            APP_PATH = GetAppPath();
            serializationSafeCultureInfo = CultureInfo.CreateSpecificCulture("en-US");
            serializationSafeCultureInfo.NumberFormat.NumberDecimalSeparator = ".";
            CultureInfo.DefaultThreadCurrentCulture = serializationSafeCultureInfo;
            Thread.CurrentThread.CurrentCulture = serializationSafeCultureInfo;

            // Forwards each tick's SignalTime to OnTimedEvent, and does nothing when no handler is
            // attached. Only subscribeToAllEvents starts the timer.
            timedEventTimer.Elapsed += (sender, e) => OnTimedEvent?.Invoke(e.SignalTime);

            this.runtimeIssueDescriptors = new List<FFMpegRuntimeIssueDescriptor>();
            // The discriminator matches a single invalid-PNG log line. streamMatcher requires that
            // line followed by the decoding error after a \r\n break, and captures the stream
            // index in the group named stream.
            this.runtimeIssueDescriptors.Add(new FFMpegRuntimeIssueDescriptor
            {
                discriminator = new Regex(@"\[png @ [0-9a-f]{8,16}\] Invalid PNG signature 0x[0-9a-f]{8,16}\."),
                key = "invalid-png",
                threshold = 12,
                streamMatcher = new Regex(@"\[png @ [0-9a-f]{8,16}\] Invalid PNG signature 0x[0-9a-f]{8,16}\.\r\nError while decoding stream #(?<stream>\d+):0: Invalid data found when processing input")
        });
        }

        /// <summary>
        /// Hooks every event into recordProgress so a host can poll instead of receiving callbacks.
        /// Message, log, processing and timer events use fixed key names. File-buffer, render and
        /// download events are keyed by file path, process id or source, so each of these keeps its
        /// own history. Each call adds another set of handlers, so calling it twice records every
        /// event twice.
        /// </summary>
        private void subscribeToAllEvents()
        {
            sendMessage += message => recordProgress("sendMessage", message);
            OnFFmpegLog += log => recordProgress("OnFFmpegLog", log);
            OnProcessingProgress += progress => recordProgress("OnProcessingProgress", progress);
            // from, to and buffer are packed into one array, so they are stored as a single
            // serialized value.
            OnFileBuffer += (filePath, from, to, buffer) => recordProgress(filePath.ToString(), new[] { from, to, buffer });
            OnFFmpegRenderProgress += (id, progress) => recordProgress(id.ToString(), progress);
            OnMediaDownloadProgress += (source, percentage) => recordProgress(source.ToString(), percentage);
            OnTimedEvent += signalTime => recordProgress("OnTimedEvent", signalTime);
            timedEventTimer.Start();
        }

        /// <summary>
        /// Keeps an event's value as text for FetchProgressState_Async and FetchProgressStack_Async.
        /// Events come on several threads, so both dictionaries are used under one lock.
        /// </summary>
        private void recordProgress(string key, object value)
        {
            // Strings are kept as they are; any other value is converted with toJson.
            string text = value as string ?? toJson(value);
            lock (queryableProgressStack)
            {
                queryableProgressLastState[key] = text;
                // The first event for a key creates that key's history list.
                if (!queryableProgressStack.ContainsKey(key)) queryableProgressStack[key] = new List<string>();
                queryableProgressStack[key].Add(text);
            }
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line parsing rules, where backslashes are
        /// literal unless they come before a quote. A run of n backslashes before an embedded quote
        /// becomes 2n+1, so the quote stays literal. A run of n at the end becomes 2n, so the
        /// closing quote still ends the argument. Example: C:\a b\ gives "C:\a b\\", and a"b gives
        /// "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are held back until the next character shows whether they come
                // before a quote.
                if (c == '\\') { backslashes++; continue; }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// An empty string skips all JSON settings and runs only Init, leaving the paths and flags
        /// as they were. The callback fires as soon as Init returns, which is before the encoder
        /// probe has finished.
        /// </summary>
        public void Init_Async(string jsonString, Action<Object> callback)
        {
            if (jsonString.Length > 0)
            {
                Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

                // Any value whose text lowercases to "true" counts, so a JSON true and the string
                // "True" both set the flag. A missing key or any other value gives false.
                FROM_ELECTRON = inputJsonObj.ContainsKey("fromElectron") ? inputJsonObj["fromElectron"].ToString().ToLower().Equals("true") : false;
                VERBOSE_MODE = inputJsonObj.ContainsKey("verboseMode") ? inputJsonObj["verboseMode"].ToString().ToLower().Equals("true") : false;

                FFMPEG_FULL_PATH = inputJsonObj.ContainsKey("ffmpegFullPath") ? inputJsonObj["ffmpegFullPath"].ToString() : null;
                EDITOR_RESOURCES_PATH = inputJsonObj.ContainsKey("editorResourcesFullPath") ? inputJsonObj["editorResourcesFullPath"].ToString() : null;
                    if (FFMPEG_FULL_PATH != null)
                {
                    // The whole path is lowercased, then the executable name is removed after
                    // either slash kind: C:\Tools\FFmpeg.exe becomes c:\tools. A different file
                    // name leaves the lowercased full path.
                    FFMPEG_WORKING_DIR_PATH = FFMPEG_FULL_PATH.ToLower().Replace("/ffmpeg.exe", "").Replace("\\ffmpeg.exe", "");
                }

                if (VERBOSE_MODE)
                {
                    Console.WriteLine("Init: : v3");
                    Console.WriteLine("Init: Set FROM_ELECTRON: " + FROM_ELECTRON);
                    Console.WriteLine("Init: Set FFMPEG_FULL_PATH: " + FFMPEG_FULL_PATH);
                    Console.WriteLine("Init: Set FFMPEG_WORKING_DIR_PATH: " + FFMPEG_WORKING_DIR_PATH);
                    Console.WriteLine("Init: Set EDITOR_RESOURCES_PATH: " + EDITOR_RESOURCES_PATH);
                }

                // Only with the fromElectron flag set are events recorded for
                // FetchProgressState_Async and FetchProgressStack_Async.
                if (FROM_ELECTRON)
                {
                    subscribeToAllEvents();
                }
            }
            
            // This bit so you can run Init from CS code with non-handled FFMPEG and other dependency paths...
            Init();

            if (VERBOSE_MODE)
            {
                Console.WriteLine("Init: Passed init method");
            }
            // An empty string is the only value this callback ever receives.
            callback.Invoke("");
        }

        /// <summary>
        /// Only use directly in a C# code, and make sure FFMPEG_FULL_PATH and EDITOR_RESOURCES_PATH are set first
        /// </summary>
        public void Init()
        {
            SetHighDpiValuesToRegistry();
            if (VERBOSE_MODE)
            {
                Console.WriteLine("Init: Passed SetHighDpiValuesToRegistry()");
            }
            // Asks the h264_nvenc encoder to list GPUs while encoding a null source to a null
            // output, so no file is written.
            var arguments = $"-f lavfi -i nullsrc -c:v h264_nvenc -gpu list -f null -";

            // The task is not awaited. Init returns at once, and the continuation sets encoder
            // later on a pool thread.
            RunFFMPEG(
                arguments, "", "", false
            ).ContinueWith(task =>
            {
                // Matches lines of the form [h264_nvenc @ ...] [ GPU #0 - <name> has Compute SM
                // 8.6 ] and captures the SM number. Only a single-digit GPU index fits \d.
                var regexPattern = Regex.Escape("[") + "h264_nvenc @ .*] " + Regex.Escape("[") + " GPU #\\d - <.*> has Compute SM (?<SM>[\\d\\.]*) ]";
                var r = new Regex(regexPattern);
                // Matches are sorted by SM value, but only whether any line matched decides the
                // encoder. float.Parse reads the '.' correctly because of the culture set in the
                // constructor.
                var nvidiaCodecVersions = new List<Match>(r.Matches(task.Result.output).Cast<Match>()).Where(match =>
                    match.Groups["SM"].Success
                ).OrderBy(match =>
                    float.Parse(match.Groups["SM"].Value)
                ).ToList();
                // One matching GPU line is enough to switch to the hardware encoder and announce
                // it through ExternalMessage; with no match, the encoder is set back to software.
                if (nvidiaCodecVersions.Count > 0)
                {
                    encoder = "nvidia";
                    ExternalMessage("set ffmpeg hardware flag to " + encoder);
                }
                else
                {
                    encoder = "software";
                }
            });
        }

        /// <summary>
        /// Copies the latest text for each key, then empties that map under the shared lock. Each
        /// call therefore reports only keys updated since the previous call, and the history map is
        /// left alone. jsonString is not read.
        /// </summary>
        public void FetchProgressState_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, string> copy;
            lock (queryableProgressStack)
            {
                copy = queryableProgressLastState.ToDictionary(entry => entry.Key, entry => (string)entry.Value.Clone());
                queryableProgressLastState.Clear();
            }
            callback.Invoke(copy);
        }

        /// <summary>
        /// Copies every recorded text per key, oldest first, then empties the history under the
        /// shared lock. The latest-state map is left alone.
        /// </summary>
        public void FetchProgressStack_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, List<string>> copy;
            lock (queryableProgressStack)
            {
                copy = queryableProgressStack.ToDictionary(entry => entry.Key, entry => entry.Value.Select(item => (string)item.Clone()).ToList());
                queryableProgressStack.Clear();
            }
            callback.Invoke(copy);
        }

        /// <summary>
        /// A missing required key throws from the dictionary indexer. Only cropBox may be left out,
        /// and null is passed on in that case. bitrateFactor is parsed with the constructor's
        /// culture, so it uses '.'.
        /// </summary>
        public string CreateRichHighlight_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

            string[] inputJsons = ObjectToStringArray(inputJsonObj["inputJsons"]);
            string[] filterJsons = ObjectToStringArray(inputJsonObj["filterJsons"]);
            string resolution = inputJsonObj["resolution"].ToString();
            string canvasResolution = inputJsonObj["canvasResolution"].ToString();
            string targetFolder = inputJsonObj["targetFolder"].ToString();
            string targetFileName = inputJsonObj["targetFileName"].ToString();
            float bitrateFactor = float.Parse(inputJsonObj["bitrateFactor"].ToString());
            string cropBox = inputJsonObj.ContainsKey("cropBox") ? inputJsonObj["cropBox"].ToString() : null; // <-- Optional

            return CreateRichHighlight(inputJsons, filterJsons, resolution, canvasResolution, cropBox, targetFolder, targetFileName, bitrateFactor, callback);
        }

        /// <summary>
        /// A bitrateFactor of -1 prefixes the file name with uncapped_, so clip becomes
        /// uncapped_clip. The -1 is also passed through unchanged as the bitrate argument, and the
        /// returned string is whatever HandleCreateRichHighlight returns.
        /// </summary>
        public string CreateRichHighlight(string[] inputJsons, string[] filterJsons, string resolution, string canvasResolution, string cropBox, string targetFolder, string targetFileName, float bitrateFactor, Action<Object> callback)
        {
            return HandleCreateRichHighlight(
                "RichHighlight",
                ".mp4",
                String.Empty,
                 inputJsons,
                filterJsons,
                resolution,
                canvasResolution,
                cropBox,
                targetFolder,
                (bitrateFactor == -1 ? "uncapped_" : "") + targetFileName,
                callback,
                null,
            default(int?),
            default(int?),
            -1,
                false,
                false,
                true,
                true,
            false,
            bitrateFactor,
            0.4f);
        }

        public void CreateRichHighlightThumbnail_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

            string[] inputJsons = ObjectToStringArray(inputJsonObj["inputJsons"]);
            string[] filterJsons = ObjectToStringArray(inputJsonObj["filterJsons"]);
            string resolution = inputJsonObj["resolution"].ToString();
            string canvasResolution = inputJsonObj["canvasResolution"].ToString();
            string targetFolder = inputJsonObj["targetFolder"].ToString();
            string targetFileName = inputJsonObj["targetFileName"].ToString();
            int trimStart = int.Parse(inputJsonObj["trimStart"].ToString());

            CreateRichHighlightThumbnail(inputJsons, filterJsons, resolution, canvasResolution, targetFolder, targetFileName, trimStart, callback);
        }

        /// <summary>
        /// Renders a single .jpg frame. The string that HandleCreateRichHighlight returns is
        /// dropped, so results arrive only through callback.
        /// </summary>
        public void CreateRichHighlightThumbnail(string[] inputJsons, string[] filterJsons, string resolution, string canvasResolution, string targetFolder, string targetFileName, int trimStart, Action<Object> callback)
        {
            // Currently only for preview thumbnails
            string additionalSnippet = $" {SINGLE_FRAME_OUTPUT}";
            // trimStart goes to -ss unchanged, so ffmpeg reads it as seconds, unlike
            // TrimMediaFile, which divides by 1000. trimStart 5 gives " -frames:v 1 -ss 5"; zero
            // or less adds no seek.
            if (trimStart > 0)
            {
                additionalSnippet += $" -ss {trimStart}";
            }

            HandleCreateRichHighlight(
                "RichHighlightThumbnail",
                ".jpg",
                additionalSnippet,
                 inputJsons,
                filterJsons,
                resolution,
                canvasResolution,
                "",
                targetFolder,
                targetFileName,
                callback,
                null,
            default(int?),
            default(int?),
            -1,
                true,
                true,
                false,
                false,
                false,
                0f,
                0f);
        }

        /// <summary>
        /// A parsing error, or a synchronous exception from the render call, is caught and sent to
        /// the callback as exception text instead of propagating.
        /// </summary>
        public void CreateRichHighlightWithTrimAndSecondaryOutputs_Async(string jsonString, Action<Object> callback)
        {
            try
            {
                Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

                string[] inputJsons = ObjectToStringArray(inputJsonObj["inputJsons"]);
                string[] filterJsons = ObjectToStringArray(inputJsonObj["filterJsons"]);
                string resolution = inputJsonObj["resolution"].ToString();
                string canvasResolution = inputJsonObj["canvasResolution"].ToString();
                string targetFolder = inputJsonObj["targetFolder"].ToString();
                int trimStart = int.Parse(inputJsonObj["trimStart"].ToString());
                int trimEnd = int.Parse(inputJsonObj["trimEnd"].ToString());
                string[] secondaryOutputs = ObjectToStringArray(inputJsonObj["secondaryOutputs"]);
                string cropBox =  inputJsonObj.ContainsKey("cropBox") ? inputJsonObj["cropBox"].ToString() : null; // <-- Optional

                CreateRichHighlightWithTrimAndSecondaryOutputs(inputJsons, filterJsons, resolution, canvasResolution, cropBox, targetFolder, trimStart, trimEnd, secondaryOutputs, callback);
            }
            catch (Exception e)
            {
                callback.Invoke(e.ToString());
            }
        }

        /// <summary>
        /// The output name comes from the current DateTime ticks, so callers cannot choose it. The
        /// trim bounds are passed as values here, where the untrimmed variants pass null.
        /// </summary>
        public void CreateRichHighlightWithTrimAndSecondaryOutputs(string[] inputJsons, string[] filterJsons, string resolution, string canvasResolution, string cropBox, string targetFolder, int trimStart, int trimEnd, string[] secondaryOutputs, Action<Object> callback)
        {
            HandleCreateRichHighlight(
                "TrimmmedRichHighlight",
                ".mp4",
                $" {SEEKABLE_MOVFLAGS_AND_GOP} ", // Required for the WL editor to load the file, especially relevant in long clips
                inputJsons,
                filterJsons,
                resolution,
                canvasResolution,
                cropBox,
                targetFolder,
                "trimmed_rich_highlight_" + DateTime.Now.Ticks,
                callback,
                secondaryOutputs,
                trimStart,
                trimEnd,
                -1,
                false,
                false,
                false,
                false,
                false,
                0f,
                0f);
        }

        private void w2log(string msg)
        {
        }

        /// <summary>
        /// cbResult is wrapped in a lambda before being passed on. On any exception the text is
        /// both sent to cbResult and returned, so the error shows whichever way the caller reads
        /// the result.
        /// </summary>
        public string CreateRichHighlight_WebPAndSecondaryOutputs_Async(string jsonString, Action<Object> cbResult)
        {
            try
            {
                Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

                string[] inputJsons = ObjectToStringArray(inputJsonObj["inputJsons"]);
                string[] filterJsons = ObjectToStringArray(inputJsonObj["filterJsons"]);
                string resolution = inputJsonObj["resolution"].ToString();
                string canvasResolution = inputJsonObj["canvasResolution"].ToString();
                string targetFolder = inputJsonObj["targetFolder"].ToString();
                string targetFile = inputJsonObj["targetFile"].ToString();
                string[] secondaryOutputs = ObjectToStringArray(inputJsonObj["secondaryOutputs"]);
                int trimStart = int.Parse(inputJsonObj["trimStart"].ToString());
                int trimEnd = int.Parse(inputJsonObj["trimEnd"].ToString());
                int fps = int.Parse(inputJsonObj["fps"].ToString());

                return CreateRichHighlight_WebPAndSecondaryOutputs(inputJsons, filterJsons, resolution, canvasResolution, targetFolder, targetFile, secondaryOutputs, trimStart, trimEnd, fps, s1 => { cbResult(s1); });
            }
            catch (Exception e)
            {
                cbResult(e.ToString());
                return e.ToString();
            }
        }

        /// <summary>
        /// Renders an animated .webp. -loop 0 makes it loop endlessly, and fps and the trim bounds
        /// are passed on to HandleCreateRichHighlight.
        /// </summary>
        public string CreateRichHighlight_WebPAndSecondaryOutputs(string[] inputJsons, string[] filterJsons, string resolution, string canvasResolution, string targetFolder, string targetFile, string[] secondaryOutputs, int trimStart, int trimEnd, int fps, Action<Object> callback)
        {
            return HandleCreateRichHighlight(
                "RichHighlight_WebP",
                ".webp",
               " -qscale 30 -loop 0",
                inputJsons,
                filterJsons,
                resolution,
                canvasResolution,
                String.Empty,
                targetFolder,
                targetFile,
                callback,
                secondaryOutputs,
                trimStart,
                trimEnd,
                fps,
                true,
                true,
                false,
                false,
                true,
                0f,
                0f);
        }

        public string CreateRichHighlight_WebP_Async(string jsonString, Action<Object> callback)
        {
            try
            {
                Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

                string[] inputJsons = ObjectToStringArray(inputJsonObj["inputJsons"]);
                string[] filterJsons = ObjectToStringArray(inputJsonObj["filterJsons"]);
                string resolution = inputJsonObj["resolution"].ToString();
                string canvasResolution = inputJsonObj["canvasResolution"].ToString();
                string targetFolder = inputJsonObj["targetFolder"].ToString();
                string targetFile = inputJsonObj["targetFile"].ToString();
                int trimStart = int.Parse(inputJsonObj["trimStart"].ToString());
                int trimEnd = int.Parse(inputJsonObj["trimEnd"].ToString());
                int fps = int.Parse(inputJsonObj["fps"].ToString());

                return CreateRichHighlight_WebP(inputJsons, filterJsons, resolution, canvasResolution, targetFolder, targetFile, trimStart, trimEnd, fps, callback);
            }
            catch (Exception e)
            {
                callback.Invoke(e.ToString());
                return e.ToString();
            }
        }

        /// <summary>
        /// Same render as the variant with secondary outputs, called with an empty output list.
        /// </summary>
        public string CreateRichHighlight_WebP(string[] inputJsons, string[] filterJsons, string resolution, string canvasResolution, string targetFolder, string targetFile, int trimStart, int trimEnd, int fps, Action<Object> callback)
        {
            return CreateRichHighlight_WebPAndSecondaryOutputs(inputJsons, filterJsons, resolution, canvasResolution, targetFolder, targetFile,
                new string[0], trimStart, trimEnd, fps, callback
            );
        }

        ////////////////////////////////////////////////////////////////////
        // Rest

        public void ClearTempFolder_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);
            ClearTempFolder(callback);
        }

        /// <summary>
        /// Reading TempFolder runs CreateOrValidateFolder before deletion starts. The wait happens
        /// on a new dedicated thread, so this method returns at once. The callback later runs on
        /// that thread with DeleteFolderAsync's result.
        /// </summary>
        public void ClearTempFolder(Action<Object> callback)
        {
            string targetFolder = TempFolder;
            if (VERBOSE_MODE) Console.WriteLine("Executing ClearTempFolder " + targetFolder);

            Thread t = new Thread(() => 
            {
                Task<object> deleteFolderAsyncResult = DeleteFolderAsync(targetFolder);

                Task.WaitAll(new Task[] { deleteFolderAsyncResult });

                if (VERBOSE_MODE) Console.WriteLine("Finished exec ClearTempFolder");

                callback.Invoke(deleteFolderAsyncResult.Result);
            });

            t.Start();
        }

        public String GenerateWatermark_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

            string watermarkFilterJson = inputJsonObj["filterJson"].ToString();
            string targetFolder = inputJsonObj["targetFolder"].ToString();
            string targetFile = inputJsonObj["targetFile"].ToString();
            return GenerateWatermark(watermarkFilterJson, targetFolder, targetFile, callback);
        }

        /// <summary>
        /// A null callback returns an empty string and starts nothing. Otherwise the process id is
        /// returned at once, the render runs on a pool task, and it reports only through callback.
        /// </summary>
        public String GenerateWatermark(string filterJson, string targetFolder, string targetFile, Action<Object> callback)
        {
            if (callback == null) return string.Empty;

            Guid pid = Guid.NewGuid();
            string rendererKey = "GenerateWatermark";
            Task.Run(() =>
            {
                FFMpegResult result = new FFMpegResult();

                string name = Path.GetFileNameWithoutExtension(targetFile);
                string extension = Path.GetExtension(targetFile);

                // Folder and name are passed by ref, so the output path below uses whatever values
                // PrepareToCreateHighlight leaves. If it returns false, the task ends here without
                // running ffmpeg.
                if (!PrepareToCreateHighlight(result, ref targetFolder, ref name, extension, callback, rendererKey)) return;
                bool isRendererRegistered = false; // <-- This is so we'll be able to unset the registered renderer if there's an exception

                try
                {
                    string inputArgs = RichMediaComposition.GetWatermarkOnlyCommand(filterJson) + SINGLE_FRAME_OUTPUT;
                    ExternalMessage(inputArgs);

                    // The key is registered only around the ffmpeg run. isRendererRegistered tells
                    // the catch block whether a removal is still owed.
                    m_objActiveRenders.AddOrUpdate(rendererKey, pid, RetainExistingPidForRendererOnUpdate);
                    isRendererRegistered = true;

                    // QuoteArgument keeps spaces and quotes in the folder or file name from
                    // splitting the command line.
                    string outputArg = QuoteArgument(targetFolder + name + extension);
                    Task<FFMpegResult> t = RunFFMPEG(inputArgs, pid, outputArg);
                    Task.WaitAll(new Task[] { t });
                    m_objActiveRenders.TryRemove(key: rendererKey, out _);
                    isRendererRegistered = false;

                    if (VERBOSE_MODE) Console.WriteLine("Done");

                    result = t.Result;
                    CheckFFmpegResultAndCallback(inputArgs, result, callback);
                }
                catch (Exception e)
                {
                    callback.Invoke(new FFMpegResult { error = $"Exception {rendererKey} : {e}" });
                    if (isRendererRegistered) m_objActiveRenders.TryRemove(key: rendererKey, out _);
                }

            });

            return pid.ToString();
        }

        public String ConcatVideoOutro_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

            string inputFile = inputJsonObj["inputFile"].ToString();
            // The int is later cast to VideoOutros by ConcatVideoOutro.
            int outro = int.Parse(inputJsonObj["outro"].ToString());
            string targetFolder = inputJsonObj["targetFolder"].ToString();
            string targetFile = inputJsonObj["targetFile"].ToString();
            return ConcatVideoOutro(inputFile, outro, targetFolder, targetFile, callback);
        }

        /// <summary>
        /// Only one outro enum value is accepted. Any other value throws on the calling thread
        /// before the task starts, so the caller gets an exception rather than a callback.
        /// </summary>
        public String ConcatVideoOutro(string inputFile, int outro, string targetFolder, string targetFile, Action<Object> callback)
        {
            if (callback == null) return string.Empty;

            string outroRelPath = "";

            VideoOutros requestedOutro = (VideoOutros)outro;
            if (requestedOutro == VideoOutros.IntelMog)
            {
                outroRelPath = "./fonts/intel_outro.mp4";
            }
            else
            {
                throw new Exception("Illegal value");
            }

            Guid pid = Guid.NewGuid();
            Task.Run(() =>
            {
                string extension = Path.GetExtension(targetFile);
                string name = Path.GetFileNameWithoutExtension(targetFile);
                FFMpegResult result = new FFMpegResult();

                if (!PrepareToCreateHighlight(result, ref targetFolder, ref name, extension, callback, "ConcatVideoOutro")) return;
                string outputArg = targetFolder + name + extension;
                bool isRendererRegistered = false; // <-- This is so we'll be able to unset the registered renderer if there's an exception

                try
                {
                    string tempConcatFilePath = TempFolder + "outro_concat.txt";
                    // Writes a concat demuxer list with one input per line, each path wrapped in
                    // single quotes. A quote inside a path is escaped as '\'', so O'Neil.mp4
                    // becomes 'O'\''Neil.mp4'. The outro is resolved under the ffmpeg folder, or
                    // under APP_PATH's plugins folder when no ffmpeg path was set.
                    File.WriteAllLines(tempConcatFilePath, new[]
                    {
                        "file '" + inputFile.Replace("'", "'\\''") + "'",
                        "file '" + Path.Combine(FFMPEG_WORKING_DIR_PATH ?? Path.Combine(APP_PATH, "plugins"), outroRelPath).Replace("'", "'\\''") + "'"
                    });
                    // -safe 0 lets the list hold absolute paths. -c copy joins the streams without
                    // re-encoding, so both files need matching codec parameters.
                    string inputArg = $"-f concat -safe 0 -i \"{tempConcatFilePath}\" -c copy ";
                    ExternalMessage(inputArg);

                    m_objActiveRenders.AddOrUpdate("ConcatVideoOutro", pid, RetainExistingPidForRendererOnUpdate);
                    isRendererRegistered = true;

                    Task<FFMpegResult> t = RunFFMPEG(inputArg, pid, outputArg);
                    Task.WaitAll(new Task[] { t });
                    m_objActiveRenders.TryRemove(key: "ConcatVideoOutro", out _);
                    isRendererRegistered = false;

                    if (VERBOSE_MODE) Console.WriteLine("Done");

                    CheckFFmpegResultAndCallback(inputArg, t.Result, callback);
                }
                catch (Exception e)
                {
                    callback.Invoke(new FFMpegResult { error = $"Exception ConcatVideoOutro : {e}" });
                    if (isRendererRegistered) m_objActiveRenders.TryRemove(key: "ConcatVideoOutro", out _);
                }

            });

            return pid.ToString();
        }

        public void TrimMediaFile_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

            string inputFile = inputJsonObj["inputFile"].ToString();
            string targetFolder = inputJsonObj["targetFolder"].ToString();
            string targetFile = inputJsonObj["targetFile"].ToString();
            int trimStart = int.Parse(inputJsonObj["trimStart"].ToString());
            int trimEnd = int.Parse(inputJsonObj["trimEnd"].ToString());

            TrimMediaFile(inputFile, targetFolder, targetFile, trimStart, trimEnd, callback);
        }

        /// <summary>
        /// Returns nothing, and does nothing when callback is null. trimStart and trimEnd are
        /// milliseconds.
        /// </summary>
        public void TrimMediaFile(string inputFile, string targetFolder, string targetFile, int trimStart, int trimEnd, Action<Object> callback)
        {
            if (callback == null) return;

            Task.Run(() =>
            {
                // Lowercased so the extension comparisons and switch cases below match whatever
                // the case of the file name.
                string extension = Path.GetExtension(targetFile).ToLower();
                string name = Path.GetFileNameWithoutExtension(targetFile);

                if (!PrepareToCreateHighlight(new FFMpegResult(), ref targetFolder, ref name, extension, callback, "TrimMediaFile")) return;
                bool isRendererRegistered = false; // <-- This is so we'll be able to unset the registered renderer if there's an exception

                try
                {
                    string inputFileExtension = Path.GetExtension(inputFile).ToLower();

                    string encodingSnippet = "-c copy";
                    string decodingSnippet = "";
                    // A changed extension means conversion. An .ogg target gets Vorbis audio, and
                    // an .mp4 target gets a seekable re-encode. Any other target gets empty
                    // options so ffmpeg picks codecs for that container, adding the decoding
                    // snippet when the source is .mp4.
                    if (inputFileExtension != extension) // This is a conversion operation
                    {
                        switch (extension)
                        {
                            case ".ogg":
                                encodingSnippet = "-c:a libvorbis -b:a 160k";
                                break;
                            case ".mp4":
                                encodingSnippet = $"{SEEKABLE_MOVFLAGS_AND_GOP}{GetVideoEncodingSnippet(8f)}";
                                break;
                            default:
                                encodingSnippet = "";
                                if (inputFileExtension == ".mp4")
                                {
                                    decodingSnippet = GetVideoDecodingSnippet();
                                }
                                break;
                        }
                    }
                    else
                    {
                        // Same extension: .wav drops -c copy, and .mp4 re-encodes when trimming
                        // from a later start, since stream copy can only cut at keyframes. Other
                        // extensions keep -c copy.
                        switch (extension)
                        {
                            case ".wav":
                                encodingSnippet = "";
                                break;
                            case ".mp4":
                                if (trimStart > 0) // If trimStart is 0, we wish to have duration 0 - trimEnd, meaning it is an indexing friendly preprocess for the WL editor.
                                {
                                    encodingSnippet = $"{SEEKABLE_MOVFLAGS_AND_GOP}{GetVideoEncodingSnippet(8f)}";
                                    if (Path.GetExtension(inputFile).ToLower() == ".mp4") // <-- Means NOT only processing for WL editor play
                                    {
                                        decodingSnippet = GetVideoDecodingSnippet();
                                    }
                                }
                                else
                                {
                                    encodingSnippet = SEEKABLE_MOVFLAGS_AND_GOP + "-c copy";
                                }
                                break;
                        }
                    }

                    string trimStartFormatted = String.Empty;
                    // A start of zero omits -ss, so the clip runs from the beginning for
                    // trimEnd/1000 seconds.
                    if (trimStart > 0)
                    {
                        trimStartFormatted = $"-ss {((float)trimStart / 1000)} ";
                    }

                    // Seek and duration come before -i, making them input options. Example:
                    // trimStart 1500 and trimEnd 4000 give -ss 1.5 -t 2.5 <decoding> -i "in.mp4"
                    // <encoding>.
                    string inputArg = String.Format("{0}-t {1} {2} -i {3} {4}", trimStartFormatted, ((float)(trimEnd - trimStart) / 1000), decodingSnippet, QuoteArgument(inputFile), encodingSnippet);
                    ExternalMessage(inputArg);

                    // The entry holds a fresh Guid; this render hands no id back to its caller.
                    m_objActiveRenders.AddOrUpdate("TrimMediaFile", Guid.NewGuid(), RetainExistingPidForRendererOnUpdate);
                    isRendererRegistered = true;

                    string outputArg = QuoteArgument(targetFolder + name + extension);
                    Task<FFMpegResult> taskResult = RunFFMPEG(inputArg, outputArg);
                    Task.WaitAll(new Task[] { taskResult });
                    m_objActiveRenders.TryRemove(key: "TrimMediaFile", out _);
                    isRendererRegistered = false;

                    if (VERBOSE_MODE) Console.WriteLine("Done");
                    CheckFFmpegResultAndCallback(inputArg, taskResult.Result, callback);
                }
                catch (Exception e)
                {
                    callback.Invoke(new FFMpegResult { error = $"Exception TrimMediaFile : {e}" });
                    if (isRendererRegistered) m_objActiveRenders.TryRemove(key: "TrimMediaFile", out _);
                }
            });
        }

        // The unstable processing has shown great promise solving editor crashes and improving performance
        public void ProcessUnstableMedia(string inputFile, Action<Object> callback)
        {
            // A null callback starts nothing. The file is re-encoded to a sibling with _seekable
            // before the extension, so C:\v\clip.mp4 goes to C:\v\clip_seekable.mp4, and that copy
            // then takes the original's place.
            if (callback == null) return;

            Task.Run(() =>
            {
                try
                {
                    string inputFilenameNoExt = Path.GetFileNameWithoutExtension(inputFile);
                    string parameterizedOutputFilePath = Path.Combine(Path.GetDirectoryName(inputFile), inputFilenameNoExt + $"_seekable{Path.GetExtension(inputFile)}");
                    // Audio is copied, and video is re-encoded with a keyframe at least every 30
                    // frames, fast start and keyframe fragments.
                    string encodingSnippet = $"-movflags faststart+frag_keyframe -g 30  -c:a copy {GetVideoEncodingSnippet(8f)}";

                    string inputArg = $"-i {QuoteArgument(inputFile)} {encodingSnippet}";
                    ExternalMessage(inputArg);

                    Task<FFMpegResult> taskResult = RunFFMPEG(inputArg, parameterizedOutputFilePath);
                    Task.WaitAll(new Task[] { taskResult });

                    // A failed run can leave a partial file, which must not replace the input.
                    if (taskResult.Result.exitCode != 0 || !File.Exists(parameterizedOutputFilePath)) {
                        // File.Delete does nothing when the file is missing, so this line also
                        // covers a run that wrote no output.
                        File.Delete(parameterizedOutputFilePath);
                        callback(new FFMpegResult { error = "file-not-generated"});
                        return;
                    }

                    try
                    {
                        // The original is deleted first because File.Move with two arguments
                        // throws when the target already exists.
                        File.Delete(inputFile);
                        File.Move(parameterizedOutputFilePath,
                              inputFile);
                        callback(new FFMpegResult { file = inputFile, command = inputArg });
                        return;
                    }
                    catch(Exception e2)
                    {
                        // If the swap fails, the callback still reports a file, but it points at
                        // the _seekable copy, so callers must read file rather than assume the
                        // original path.
                        ExternalMessage("Failed file replacement post ProcessUnstableMedia " + e2);
                      callback(new FFMpegResult { file = parameterizedOutputFilePath, command = inputArg });
                    }
                }
                catch (Exception e)
                {
                    callback(new FFMpegResult { error = $"Exception ProcessUnstableMedia : {e}" });
                }
            });
        }
   

        /// <summary>
        /// Passes inputFile, targetFolder, targetFile and resolution to DownscaleMediaFile. A
        /// missing key throws from the dictionary indexer before that call.
        /// </summary>
        public void DownscaleMediaFile_Async(string jsonString, Action<Object> callback)
        {
            Dictionary<string, object> inputJsonObj = getJsonObj(jsonString);

            string inputFile = inputJsonObj["inputFile"].ToString();
            string targetFolder = inputJsonObj["targetFolder"].ToString();
            string targetFile = inputJsonObj["targetFile"].ToString();
            string resolution = inputJsonObj["resolution"].ToString();

            DownscaleMediaFile(inputFile, targetFolder, targetFile, resolution, callback);
        }
    }
}
