/*
 * Probes media with ffprobe, runs ffmpeg renders and handles the files and downloads around them,
 * for the QbMediaComposer partial class. HealthCheckFileForAudio blocks while it probes.
 * HandleGetMediaFileInfo and HandleCreateRichHighlight start their work on Task.Run, return a Guid
 * string at once and report through the callback later. A render goes through
 * PrepareToCreateHighlight, HandleExtraOutputs, a RichMediaComposition command, RunFFMPEG,
 * HandleEncoderFallback when enabled, and CheckFFmpegResultAndCallback. Renders share the
 * m_objActiveRenders map, keyed by renderer key, and the current encoder setting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using static qb_media_composer.RichMediaComposition;
using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

namespace qb_media_composer
{
    public partial class QbMediaComposer
    {
        /// <summary>
        /// Turns a JSON object string into a string-keyed dictionary. Malformed JSON makes
        /// Deserialize throw, and nothing here catches it, so the exception reaches the caller.
        /// </summary>
        private Dictionary<string, object> getJsonObj(string jsonString)
        {
            var serializer = new JavaScriptSerializer();
            if (VERBOSE_MODE)
            {
                Console.WriteLine("Trying to parse string to json-dic from string:");
                Console.WriteLine(jsonString);
            }

            return serializer.Deserialize<Dictionary<string, object>>(jsonString);
        }

        /// <summary>
        /// Raises OnFFmpegRenderProgress with the id and the value RichMediaComposition.LERP
        /// returns for a, b and t. When there are no subscribers, the value is never computed.
        /// </summary>
        private void LerpNotifyById(string id, double a, double b, double t)
        {
            if (OnFFmpegRenderProgress != null)
            {
                var value = RichMediaComposition.LERP(a, b, t);
                // Progress is raised asynchronously and is not awaited, to each subscriber on its
                // own, as BeginInvoke takes a delegate with a single subscriber.
                foreach (Action<object, object> singleCallback in OnFFmpegRenderProgress.GetInvocationList())
                {
                    singleCallback.BeginInvoke(id, value, new AsyncCallback(singleCallback.EndInvoke), null);
                }
            }
        }

        /// <summary>
        /// Any exception from the existence check is reported as false, so a missing path and an
        /// unreadable one look the same to callers.
        /// </summary>
        private bool isFileOnDisk(string filePath)
        {
            try
            {
                return File.Exists(filePath);
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Builds the anonymous { result, error } object that HealthCheckFileForAudio hands to its
        /// callback.
        /// </summary>
        private object getHealthCheckFileForAudioResult(bool result, string error = "")
        {
            return new {result, error};
        }

        /// <summary>
        /// Reads "filePath" from the JSON argument, probes the file synchronously and reports
        /// whether any stream is audio. The JSON is parsed before the null-callback check, so bad
        /// JSON or a missing "filePath" key throws even when no callback is given.
        /// </summary>
        public void HealthCheckFileForAudio(string filePathJson,
            Action<object> callback)
        {
            var filePath = getJsonObj(filePathJson)["filePath"].ToString();
            if (callback == null) return;
            if (!isFileOnDisk(filePath))
            {
                callback(getHealthCheckFileForAudioResult(false,
                    "File doesn't exist or failed reading: " +
                    filePath));
                return;
            }

            // Asks ffprobe for errors only, JSON output, and only the listed stream and format
            // fields. This is the same query HandleGetMediaFileInfo uses.
            var args = "-loglevel error -print_format json -show_entries " +
                       "stream=index,codec_type,sample_aspect_ratio,width,height,duration,r_frame_rate,codec_name -show_entries " +
                       $"format=duration,bit_rate \"{filePath}\"";
            // Reading .Result blocks the calling thread until ffprobe finishes.
            var result = RunFFProbe(args, false, false).Result;
            FFProbeResult jsonRes = null;
            var hasAudio = false;
            var failParse = false;
            try
            {
                jsonRes = ReadToObject<FFProbeResult>(result.output);
            }
            catch (Exception)
            {
                failParse = true;
            }

            // When parsing failed, jsonRes stays null, hasAudio stays false and the error carries
            // the raw ffprobe output. On success the error is null, not the empty default.
            if (jsonRes != null)
                hasAudio = jsonRes.streams.Any(stream => stream.codec_type ==
                                                         "audio");

            callback(getHealthCheckFileForAudioResult(hasAudio,
                failParse ? $"Failed parsing ffprobe result {result.output}" : null));
        }


        /// <summary>
        /// Returns a new Guid string at once and probes on a background task. The callback later
        /// receives one of three things: an error string, an object with cancelled = true, or the
        /// media info object built below.
        /// </summary>
        private string HandleGetMediaFileInfo(string filePath,
            Action<object> callback,
            bool withVfr = true)
        {
            if (callback == null) return string.Empty;
            // The same Guid goes to GetCachedFFMPEGResult and back to the caller, so the returned
            // id matches the one the probe run carries.
            var pid = Guid.NewGuid();
            Task.Run(() =>
            {
                try
                {
                    // The existence check has its own try, so an IO exception during the check is
                    // reported separately from probe failures.
                    if (!File.Exists(filePath))
                    {
                        callback("File doesn't exists: " + filePath);
                        return;
                    }
                }
                catch (Exception exception)
                {
                    callback($"Exception GetTextFile : {exception}");
                    return;
                }

                try
                {
                    var args = "-loglevel error -print_format json -show_entries " +
                               "stream=index,codec_type,sample_aspect_ratio,width,height,duration,r_frame_rate,codec_name -show_entries " +
                               $"format=duration,bit_rate \"{filePath}\"";
                    // The cache file name depends only on the path's hash code, so repeated probes
                    // of the same path map to the same cache entry.
                    var cacheResultFile = GetFFProbeInfoCacheResultPath(filePath);
                    GetCachedFFMPEGResult(args, cacheResultFile, pid,
                        output =>
                        {
                            // The literal "cancelled" output is turned into a { cancelled = true }
                            // object instead of being parsed.
                            if (output == "cancelled")
                            {
                                var dicCancelled
                                    = new { cancelled = true };
                                if (VERBOSE_MODE)
                                    Console.WriteLine(
                                        "HandleGetMediaFileInfo cancelled response");
                                callback(dicCancelled);
                                return;
                            }

                            FFProbeResult ffProbeData;
                            try
                            {
                                ffProbeData = ReadToObject<FFProbeResult>(output);
                            }
                            catch (Exception exception)
                            {
                                // When the text starts with an "ffprobe started" preamble,
                                // everything before the first "{" is dropped and parsing is
                                // retried. If no "{" exists, Substring throws and the first parse
                                // exception is reported.
                                if (output.IndexOf("ffprobe started") != -1)
                                    try
                                    {
                                        output = output.Substring(output.IndexOf(
                                            "{",
                                            StringComparison.CurrentCulture));
                                        ffProbeData =
                                            ReadToObject<FFProbeResult>(output);
                                    }
                                    catch (Exception)
                                    {
                                        if (VERBOSE_MODE)
                                            Console.WriteLine(
                                                "HandleGetMediaFileInfo faile json parse " +
                                                exception);
                                        callback("Fail to read file " + exception);
                                        return;
                                    }
                                else
                                {
                                    if (VERBOSE_MODE)
                                        Console.WriteLine(
                                            "HandleGetMediaFileInfo faile json parse " +
                                            exception);
                                    callback("Fail to read file " + exception);
                                    return;
                                }
                            }

                            var streamTypes =
                                ffProbeData
                                    .streams.Select(stream => stream.codec_type)
                                    .ToArray();
                            var videoInfo =
                                ffProbeData.streams.FirstOrDefault(stream =>
                                    stream.codec_type == "video");
                            var firstStreamInfo =
                                ffProbeData.streams.FirstOrDefault();

                            // A missing container duration counts as 0. Seconds become whole
                            // milliseconds, for example "12.345" gives 12345.
                            if (ffProbeData.format.duration == null)
                                ffProbeData.format.duration = "0";
                            var durationInMs =
                                (long) (float.Parse(ffProbeData.format.duration) *
                                        1000);
                            // The video duration starts as the container duration. It is replaced
                            // by the video stream's duration, or, when there is no video stream,
                            // by the first stream's duration if that has one.
                            var durationVideoInMs = durationInMs;
                            var height = 0;
                            var width = 0;
                            float pixelRatio = 1;
                            var frameRate = 30;
                            var vfrMode = false;
                            string outVideoContainer = "";
                            if (videoInfo != null)
                            {
                                if (videoInfo.duration == null)
                                    videoInfo.duration = "0";
                                durationVideoInMs =
                                    (long) (float.Parse(videoInfo.duration) * 1000);
                                height = videoInfo.height ?? 0;
                                width = videoInfo.width ?? 0;
                                // sample_aspect_ratio such as "1:1" gives 1. It stays 1 when the
                                // field is missing or cannot be parsed.
                                pixelRatio = GetFractionValue(
                                    videoInfo.sample_aspect_ratio, pixelRatio, ":");
                                outVideoContainer = videoInfo.codec_name;
                                // r_frame_rate "30000/1001" gives 29.97, so frameRate is
                                // Math.Ceiling 30 and vfrMode is true because 30 > 29.97. "25/1"
                                // gives 25 and vfrMode false. A missing value keeps 30.
                                var frameDuration = GetFractionValue(
                                    videoInfo.r_frame_rate, frameRate, "/");
                                frameRate =
                                    (int) Math.Ceiling(frameDuration);
                                vfrMode = frameRate > frameDuration;
                            }
                            else if (firstStreamInfo?
                                         .duration != null)
                                durationVideoInMs
                                    = (long) (float.Parse(firstStreamInfo.duration) *
                                              1000);

                            var hasAudio =
                                ffProbeData.streams.Count(stream =>
                                    stream.codec_type == "audio") >
                                0;
                            var bitrate = ffProbeData.format.bit_rate;

                            // The pixel ratio is exposed under the name "radio", and bitrate is
                            // passed on as ffprobe's format string.
                            var result = new
                            {
                                hasAudio,
                                duration = durationInMs,
                                durationVideo = durationVideoInMs,
                                height,
                                width,
                                outVideoContainer,
                                frameRate,
                                vfrMode,
                                streamTypes,
                                radio = pixelRatio,
                                bitrate
                            };

                            if (VERBOSE_MODE)
                                Console.WriteLine(
                                    $"HandleGetMediaFileInfo info: {toJson(result)}");
                            callback(result);
                        }, false, null, false, true);
                }
                catch (Exception exception)
                {
                    callback("Fail to read file " + exception);
                }
            });
            return pid.ToString();
        }

        /// <summary>
        /// Parses "num&lt;sep&gt;den" into a float through decimal division and returns
        /// defaultValue on null or invalid input. "30000/1001" gives about 29.97. "30" has no
        /// second part, so indexing throws and the default comes back. "0/0" throws
        /// DivideByZeroException, which also gives the default. Parts after the second are ignored,
        /// and empty parts are dropped before indexing.
        /// </summary>
        private float GetFractionValue(string expression, float defaultValue,
            string separator)
        {
            var outVal = defaultValue;
            if (expression == null) return outVal;
            try
            {
                var fraction = expression.Split(new[] {separator},
                    StringSplitOptions.RemoveEmptyEntries);
                var numerator = int.Parse(fraction[0]);
                var denominator = int.Parse(fraction[1]);
                outVal = (float) decimal.Divide(numerator, denominator);
            }
            catch (Exception exception)
            {
                if (VERBOSE_MODE)
                    Console.WriteLine($"GetFractionValue no valid fraction to parse {exception}");
            }

            return outVal;
        }

        /// <summary>
        /// Measures the per-frame RMS level of the file's second audio stream (ffmpeg's [0:a:1])
        /// and returns it through a TaskCompletionSource. The source is completed in the
        /// cached-result callback. Faults of the outer Task.Run are forwarded by the OnlyOnFaulted
        /// continuation.
        /// </summary>
        private Task<List<FrameMetadataLine>>
            GetRMS_LevelPerFrameOfVideo(string videoFilePath)
        {
            var tcs = new TaskCompletionSource<List<FrameMetadataLine>>();
            Task.Run(() =>
            {
                var cacheFileName =
                    $"AVH5_{videoFilePath.GetHashCode()}.txt";
                // The metadata file path goes inside the filter graph. Backslashes become forward
                // slashes and each colon becomes \\: so the drive colon is not read as an option
                // separator. For example, C:\tmp\ becomes C\\:/tmp/.
                var saveCacheFilePath =
                    (TempFolder + cacheFileName).Replace(@"\", "/")
                    .Replace(":", "\\\\:");
                var args = $"-hwaccel dxva2 -i \"{videoFilePath}\" -vn -filter_complex " +
                           $"[0:a:1]astats=metadata=1:reset=1,ametadata=print:key=lavfi.astats.Overall.RMS_level:file=\"{saveCacheFilePath}\" " +
                           "-f null -";
                GetCachedFFMPEGResult(args, cacheFileName,
                    output =>
                    {
                        // Rewrites each ametadata record into one JSON object. "frame:0 pts:0
                        // pts_time:0\nlavfi.astats.Overall.RMS_level=-20.5" becomes {"frame":0,
                        // "pts":0, "pts_time":0, "value":-20.5}. The text "inf" is replaced by
                        // 300, so "-inf" becomes -300.
                        var lines = output.Replace("\nlavfi.astats.Overall.RMS_level=",
                                ", \"value\":")
                            .Replace("frame:", "\"frame\":")
                            .Replace(" pts:", ", \"pts\":")
                            .Replace(" pts_time:", ", \"pts_time\":")
                            .Replace("inf", "300")
                            .Split(new[] {"\n"}, StringSplitOptions.RemoveEmptyEntries)
                            .Select(line_ => $"{{{line_}}}").ToList();
                        var jsonLines =
                            lines.Select(ReadToObject<FrameMetadataLine>).ToList();
                        tcs.SetResult(jsonLines);
                    }, false, null, true, false);
            }).ContinueWith(run => tcs.TrySetException(run.Exception.InnerExceptions),
                TaskContinuationOptions.OnlyOnFaulted);
            return tcs.Task;
        }

        private static string
            GetFFProbeInfoCacheResultPath(string filePath)
        {
            // ffprobe cache names are "ffpi_" followed by the path's hash code.
            return $"ffpi_{filePath.GetHashCode()}.txt";
        }

        /// <summary>
        /// Media-info cache name: "mfi2_&lt;hash&gt;.txt" when withVfr is set, and
        /// "mfin2_&lt;hash&gt;.txt" otherwise.
        /// </summary>
        private static string GenMFICacheResultPath(string filePath, bool withVfr)
        {
            return $"mfi{(withVfr ? string.Empty : "n")}2_{filePath.GetHashCode()}.txt";
        }

        /// <summary>
        /// Inserts suffix before the extension, always with a backslash separator. "C:\a\clip.mp4"
        /// with "_x" gives "C:\a\clip_x.mp4".
        /// </summary>
        private static string SuffixFileNameInPath(string fullPath, string suffix)
        {
            return Path.GetDirectoryName(fullPath) +
                   "\\" + Path.GetFileNameWithoutExtension(fullPath) + suffix +
                   Path.GetExtension(fullPath);
        }

        /// <summary>
        /// Finds the frame offset i, from 0 to framesPerSecond - 1, that best aligns items2 to
        /// items1. For each i it compares items1[k] with items2[k + i] over min(count) - i pairs by
        /// mean absolute value difference. The first offset whose mean is below breakValue wins;
        /// otherwise the lowest mean wins, and ties go to the earlier offset. Example: values
        /// [1,2,3] against [5,1,2,3] give mean 2 at i=0 and 0 at i=1, so (1, 0) is returned. An
        /// offset with no pairs, or framesPerSecond 0, makes Average or First throw.
        /// </summary>
        private static Tuple<int, double> GetBestTrimOption(
            List<FrameMetadataLine> items1, List<FrameMetadataLine> items2,
            int framesPerSecond, double breakValue = 0.9)
        {
            var pastOptions = new List<Tuple<int, double>>();
            for (var i = 0; i < framesPerSecond; i++)
            {
                var avg = items1.Take(Math.Min(items1.Count, items2.Count) - i)
                    .Select((item1, index) =>
                    {
                        var item2 = items2[index + i];
                        return Math.Abs(item1.value - item2.value);
                    }).Average();
                if (avg < breakValue) return new Tuple<int, double>(i, avg);
                pastOptions.Add(new Tuple<int, double>(i, avg));
            }

            return pastOptions.OrderBy(option => option.Item2).First();
        }

        /// <summary>
        /// Lists input stream media types in order, read from ffmpeg console text before the
        /// null-output header. If the header is absent, the whole text is scanned. "Stream
        /// #0:1(eng): Audio: aac" yields "Audio". Empty output yields an empty array.
        /// </summary>
        private string[] GetInputStreamsInfoFromOutput(string output)
        {
            var split = output.Split(new[] {"Output #0, null, to 'pipe:'"},
                StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 0) return new string[0];
            var firstPart = split[0];
            const string pattern =
                @"Stream #0:(?<streamId>\d)(?<fmtId>" + @"\[" + ".*" + @"\]" +
                @")?(" + @"\(" + @"(?<language>.*)" + @"\)" + @")?" +
                @": (?<MediaType>Video|Audio|Data|Subtitle|Attachment):";


            return GetRegExSubStringAllMatches(firstPart,
                new Regex(pattern), "MediaType").ToArray();
        }

        /// <summary>
        /// Starts a render on a background task and returns its Guid string at once. Every outcome,
        /// error or success, goes to the callback as an FFMpegResult. rendererKey guards against
        /// duplicate concurrent renders unless it is "skip".
        /// </summary>
        private string HandleCreateRichHighlight(string rendererKey,
            string extension,
            string extraArguments,
            string[] inputJsons,
            string[] filterJsons,
            string resolution,
            string canvasResolution,
            string cropBox,
            string targetFolder,
            string resultFileName,
            Action<object> callback,
            string[] secondaryOutputs = null,
            int? trimStart = null,
            int? trimEnd = null,
            int fps = -1,
            bool noAudio = false,
            bool noEncoding = false,
            bool preCalculateFrames = false,
            bool supportEncodingFallback = false,
            bool isLowPriority = false,
            float bitrateFactor = 0,
            float gopFactor = 0)
        {
            if (callback == null) return string.Empty;
            var pid = Guid.NewGuid();
            Task.Run(() =>
            {
                var result = new FFMpegResult();
                // Through ref, this may add a trailing separator to targetFolder and strip or
                // suffix resultFileName. When it returns false it has already called the callback.
                if (!PrepareToCreateHighlight(result, ref targetFolder, ref resultFileName,
                    extension,
                    callback, rendererKey)) return;

                var rendererPidIsChanged = false;

                try
                {
                    var extraOutputs = new List<ExtraOutput>();
                    // HandleExtraOutputs fills extraOutputs, one entry per secondary output in
                    // order, before the list is handed to the composition. Their labels start at
                    // [vid2].
                    var extraOutputsCommand =
                        HandleExtraOutputs(targetFolder,
                            secondaryOutputs, resultFileName, extraOutputs);

                    // A bitrateFactor of 0 means DEFAULT_BITRATE_FACTOR. The composition takes its
                    // fps from its inputs only when no fps was given and the encoder is not
                    // "nvidia".
                    var richMediaGenerator = new RichMediaComposition(this,
                        inputJsons,
                        filterJsons, resolution,
                        canvasResolution,
                        cropBox,
                        bitrateFactor != 0 ? bitrateFactor : DEFAULT_BITRATE_FACTOR,
                        fps, noAudio, noEncoding, extraOutputs,
                        p_blnIsSetForcedFpsFromInputs: fps == -1 && encoder!="nvidia");
                    
                    // GOP size is gopFactor times the fps, where the fps is at least 30, and the
                    // GOP is at least 10. With gopFactor 2 and maxFPS 25 the GOP is 60; gopFactor
                    // 0.1 gives 3, raised to 10. Because extraArguments itself is rewritten, an
                    // encoder fallback reuses the same -g.
                    if (gopFactor != 0)
                    {
                        var forcedFpsVal =
                            richMediaGenerator.forcedFPS == -1? richMediaGenerator.maxFPS: richMediaGenerator.forcedFPS;
                        var maxFps = Math.Max(forcedFpsVal, 30);
                        var gop = Math.Max(10, (int) Math.Ceiling(gopFactor * maxFps));
                        extraArguments = $" -g {gop} {extraArguments}";
                    }
                    var command = richMediaGenerator
                                      .GenerateFFMpegCommand(trimStart, trimEnd) +
                                  extraArguments;

                    
                    ExternalMessage(command);
                    // The update factory keeps the existing pid. A rendererKey already present
                    // therefore keeps its original pid and is not replaced by this render's.
                    // The flag records that this call registered the key, so the catch block
                    // removes it only in that case and never removes an entry owned by another
                    // render.
                    rendererPidIsChanged = m_objActiveRenders.AddOrUpdate(rendererKey, pid,
                        RetainExistingPidForRendererOnUpdate) == pid;
                    // Stays 0 unless preCalculateFrames asks the composition for the expected
                    // length.
                    float durationInSeconds = 0;
                    if (preCalculateFrames)
                        durationInSeconds = richMediaGenerator.GetExpectedDurationInSeconds();
                    // The output path is quoted so spaces survive on the ffmpeg command line.
                    var fullResultFilePath =
                        $"\"{targetFolder}{resultFileName}{extension}\"";
                    var task = RunFFMPEG(command, pid,
                        fullResultFilePath,
                        extraOutputsCommand,
                        expectedDuration: durationInSeconds, isLowPriority: isLowPriority);
                    // Blocks this background task until ffmpeg ends. A faulted task makes WaitAll
                    // throw, which leads to the catch block below.
                    Task.WaitAll(task);
                    // The key is released right after the run, and the flag is cleared so the
                    // catch block cannot remove it again. A fallback run may register it anew.
                    if (rendererPidIsChanged)
                        m_objActiveRenders.TryRemove(rendererKey, out _);
                    rendererPidIsChanged = false;
                    if (VERBOSE_MODE)
                        Console.WriteLine("Done");

                    // With fallback support, a hardware encoder failure triggers a software
                    // re-render, and that result replaces the first one.
                    if (supportEncodingFallback)
                        result = HandleEncoderFallback(task, richMediaGenerator,
                            rendererKey, pid, ref rendererPidIsChanged,
                            fullResultFilePath, durationInSeconds, extraArguments, isLowPriority: isLowPriority,
                            trimStart: trimStart, trimEnd: trimEnd, extraOutputsCommand: extraOutputsCommand);
                    else
                        result = task.Result;
                    
                    // Final step: checks that every output file exists and calls the callback with
                    // the result.
                    CheckFFmpegResultAndCallback(command, result, callback);
                }
                catch (Exception exception)
                {
                    // Any exception becomes an FFMpegResult whose error names the renderer key.
                    // The key is released only if this call registered it.
                    callback(new FFMpegResult
                    {
                        error = $"Exception {rendererKey} : {exception}"
                    });
                    if (rendererPidIsChanged)
                        m_objActiveRenders.TryRemove(rendererKey, out _);
                }
            });
            return pid.ToString();
        }

        /// <summary>
        /// Update factory for AddOrUpdate: an existing renderer key keeps its original pid.
        /// </summary>
        private static Guid RetainExistingPidForRendererOnUpdate(string key, Guid previous)
        {
            return previous;
        }

        /// <summary>
        /// Re-runs the render with the software encoder when the first run reported
        /// "hardware-encoder-failure" or "hardware-encoder-temp-failure"; any other result is
        /// returned unchanged. After a temporary failure, the previous encoder is restored once the
        /// re-run ends. After a permanent failure, the encoder stays "software". The encoder is
        /// shared state, so the switch applies beyond this render while it lasts.
        /// </summary>
        private FFMpegResult HandleEncoderFallback(Task<FFMpegResult> task,
            RichMediaComposition composer,
            string rendererKey, Guid pid, ref bool rendererPidIsChanged,
            string fullResultFilePath,
            float durationInSeconds, string extraArguments = "", bool isLowPriority = false,
            int? trimStart = null, int? trimEnd = null, string extraOutputsCommand = "")
        {
            if (task.Result.error == "hardware-encoder-failure" ||
                task.Result.error == "hardware-encoder-temp-failure")
            {
                string prevEncoding = null;
                if (task.Result.error == "hardware-encoder-temp-failure")
                    prevEncoding = encoder;

                SetEncoder("software");

                // The fallback command has the same trim bounds and extra outputs as the first run.
                var command = composer.GenerateFFMpegCommand(trimStart, trimEnd) + extraArguments;
                ExternalMessage(command);
                // The same pid is registered again for the re-run. The ref flag tells the caller's
                // catch block whether it still owns the key.
                rendererPidIsChanged = m_objActiveRenders.AddOrUpdate(rendererKey, pid,
                    RetainExistingPidForRendererOnUpdate) == pid;
                task = RunFFMPEG(command, pid,
                    fullResultFilePath, extraOutputsCommand,
                    expectedDuration: durationInSeconds, isLowPriority: isLowPriority);
                Task.WaitAll(task);
                if (rendererPidIsChanged)
                    m_objActiveRenders.TryRemove(rendererKey, out _);
                rendererPidIsChanged = false;
                if (VERBOSE_MODE)
                    Console.WriteLine("Done with software fallback");

                var outputValue = task.Result;
                // Marks the result so the callback can tell that the output came from the software
                // fallback.
                outputValue.hadEncoderChange = true;
                if (prevEncoding != null)
                    SetEncoder(prevEncoding);
                return outputValue;
            }

            return task.Result;
        }

        /// <summary>
        /// Returns the start time, in milliseconds, of the last frame: the duration minus one
        /// frame. The variable frameRate holds the frame length in ms. It defaults to 1000/30 ≈
        /// 33.3; a parsed "25" fps gives 40, so a 10000 ms clip returns 9960.
        /// </summary>
        private float GetLastFrameStartTimeFromOutput(string output)
        {
            var frameRate = 1000f / 30;
            var durationInMs = GetDurationFromFFMpegOutput(output);
            var dict = GetVideoInfoDictionary(output);
            if (dict != null && dict.ContainsKey("frameRate"))
                frameRate = 1000f / float.Parse(dict["frameRate"]);
            return durationInMs - frameRate;
        }

        /// <summary>
        /// Attaches the command to the result and calls the callback with it. Returns true only for
        /// a run with no error whose output files all exist. A null result.file throws, is caught,
        /// and its message becomes the error.
        /// </summary>
        private bool CheckFFmpegResultAndCallback(string command,
            FFMpegResult result,
            Action<object> callback)
        {
            result.command = command;
            if (result.error != null)
            {
                callback(result);
                return false;
            }

            try
            {
                // result.file may list several outputs joined by MULTIPLE_OUTPUTS_SEPARATOR, and
                // there must be at least one, every one of them existing, for the render to count
                // as successful.
                string[] outputs = result.file.Split(new[] {MULTIPLE_OUTPUTS_SEPARATOR},
                        StringSplitOptions.RemoveEmptyEntries);
                if (outputs.Length > 0 && outputs.All(File.Exists))
                {
                    callback(result);
                    return true;
                }

                result.error = "Could not create video file";
                callback(result);
            }
            catch (Exception e)
            {
                result.error = e.Message;
                callback(result);
            }

            return false;
        }

        /// <summary>
        /// Reads the first matching video stream line of ffmpeg console text. "Stream #0:0(und):
        /// Video: h264 ..., 1920x1080 [SAR 1:1 DAR 16:9], ... 29.97 fps" gives width 1920, height
        /// 1080, sarNum 1, sarDenom 1 and frameRate 29.97. The SAR/DAR block is optional.
        /// </summary>
        private static Dictionary<string, string> GetVideoInfoDictionary(
            string output)
        {
            return GetRegExMultiSubString(output,
                new Regex("Stream #0:\\d+(" + @"\[" + ".*" + @"\]" +
                          @")?(" + @"\(" +
                          ".*" + @"\)" + @")?" +
                          @": Video.*:.*, " +
                          @"(?<width>\d+)x(?<height>\d+)" +
                          @"(?: " + @"\[" + "SAR (?<sarNum>\\d*):(?<sarDenom>\\d*)" +
                          " DAR \\d*:\\d*" + @"\]" + ")?" +
                          @",.* (?<frameRate>[\d\.]*) fps"),
                new[]
                {
                    "width", "height", "sarNum", "sarDenom", "frameRate"
                });
        }

        /// <summary>
        /// Takes the kb/s figure from a video stream line; "..., 4500 kb/s" gives "4500".
        /// </summary>
        private static string GetBitrate(string output)
        {
            return GetRegExSubString(output,
                new Regex("Stream #0:\\d+(" + @"\[" + ".*" + @"\]" + @")?(" + @"\(" +
                          ".*" + @"\)" + @")?" +
                          @": Video.*:.*, " + @"(?<bitrate>\d*) kb/s"),
                "bitrate");
        }

        /// <summary>
        /// File.WriteAllText creates the file or replaces its contents.
        /// </summary>
        private static void WriteTextToFile(string filePath, string text)
        {
            File.WriteAllText(filePath, text);
        }

        /// <summary>
        /// FFMPEG_FULL_PATH, when set, replaces the bundled plugins\ffmpeg.exe.
        /// </summary>
        private string getFFMpegPath()
        {
            var ffmpegPath = Path.Combine(APP_PATH, "plugins", "ffmpeg.exe");
            if (FFMPEG_FULL_PATH != null) ffmpegPath = FFMPEG_FULL_PATH;
            return ffmpegPath;
        }
        
        /// <summary>
        /// With FFMPEG_FULL_PATH set, ffprobe.exe is taken from the same directory as that ffmpeg.
        /// </summary>
        private string getFFProbePath()
        {
            var ffmpegPath = Path.Combine(APP_PATH, "plugins", "ffprobe.exe");
            if (FFMPEG_FULL_PATH != null) ffmpegPath = Path.Combine(Path.GetDirectoryName(FFMPEG_FULL_PATH), "ffprobe.exe");
            return ffmpegPath;
        }

        /// <summary>
        /// Writes a per-user Windows compatibility-layer value, named by the ffmpeg executable's
        /// path with data HIGHDPIAWARE. CreateSubKey opens the key or creates it. Failures are
        /// reported through ExternalMessage and return false instead of throwing.
        /// </summary>
        private bool SetHighDpiValuesToRegistry()
        {
            try
            {
                var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                if (key == null)
                {
                    ExternalMessage(
                        "Failed setting ffmpeg HighDpiAware flag: couln't find registery key");
                    return false;
                }

                var ffmpegPath = getFFMpegPath();
                key.SetValue(ffmpegPath, "HIGHDPIAWARE");
                key.Close();
                ExternalMessage("Set ffmpeg HighDpiAware flag");
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                ExternalMessage("Failed setting ffmpeg HighDpiAware flag: " +
                                e.Message);
                return false;
            }
        }

        /// <summary>
        /// Validates and prepares a render before it starts; on every failure it sets result.error,
        /// calls the callback and returns false. A non-"skip" key already in m_objActiveRenders is
        /// refused, and the message names the pid holding it. The target folder is created if
        /// needed and given a trailing backslash. Commas are stripped from the file name, and any
        /// existing output file is deleted.
        /// </summary>
        private bool PrepareToCreateHighlight(FFMpegResult result,
            ref string targetFolder,
            ref string resultFileName,
            string resultFileExtension,
            Action<object> callback,
            string rendererKey)
        {
            if (!rendererKey.Equals("skip") &&
                m_objActiveRenders.ContainsKey(rendererKey))
            {
                var message =
                    "Same renderer is in progress " +
                    m_objActiveRenders[rendererKey];
                result.error = message;
                ExternalMessage(message);
                callback(result);
                return false;
            }

            try
            {
                CreateOrValidateFolder(targetFolder);
            }
            catch (Exception e)
            {
                ExternalMessage(e.Message);
                result.error = e.Message;
                callback(result);
                return false;
            }

            try
            {
                if (!targetFolder.EndsWith(@"\") && !targetFolder.EndsWith("/"))
                    targetFolder = targetFolder + @"\";
                resultFileName = resultFileName.Replace(",", "");
                var deleteResult = DeleteFile(Path.Combine(targetFolder,
                    resultFileName +
                    resultFileExtension));
                // When the old output cannot be deleted, the render switches to the name plus "_"
                // and the current tick count, so it writes a new file instead of failing.
                if (deleteResult.status == "error")
                {
                    resultFileName =
                        $"{resultFileName}_{DateTime.Now.Ticks}";
                    ExternalMessage(deleteResult.message);
                }
            }
            catch (Exception e)
            {
                ExternalMessage(e.Message);
                result.error = e.Message;
                callback(result);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decodes standard Base64 over the whole string. Invalid Base64 makes Convert throw
        /// FormatException.
        /// </summary>
        private byte[] Base64DecodeString(string inputStr)
        {
            return Convert.FromBase64CharArray(inputStr.ToCharArray(), 0,
                inputStr.Length);
        }

        /// <summary>
        /// An existing destination counts as already downloaded, and nothing is fetched. Otherwise
        /// the file is fetched synchronously. Any failure is reported through ExternalMessage and
        /// returns false.
        /// </summary>
        private bool GetOrDownloadFile(string sourcePath, string destination)
        {
            if (File.Exists(destination)) return true;
            try
            {
                var webClient = new TimeoutWebClient();
                webClient.DownloadFileCompleted += AudioDownloadCompleted;
                webClient.DownloadFile(new Uri(sourcePath), destination);
                return true;
            }
            catch (Exception e)
            {
                ExternalMessage(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Completes with (true, destination) when the file exists or the download succeeds. A
        /// download error gives (false, the inner exception's message, which may be null). An
        /// exception while starting the download gives (false, sourcePath). Progress percentages go
        /// to each OnMediaDownloadProgress subscriber asynchronously, keyed by the source URL.
        /// </summary>
        private Task<Tuple<bool, string>> GetOrDownloadFileAsync(string sourcePath,
            string destination)
        {
            var tcs = new TaskCompletionSource<Tuple<bool, string>>();
            if (File.Exists(destination))
            {
                tcs.SetResult(new Tuple<bool, string>(true, destination));
            }
            else
            {
                try
                {
                    var webClient = new TimeoutWebClient();
                    webClient.DownloadFileCompleted +=
                        (sender, e) =>
                        {
                            if (e.Error != null)
                            {
                                tcs.SetResult(new Tuple<bool, string>(false,
                                    e.Error.InnerException?.Message));
                                return;
                            }

                            tcs.SetResult(new Tuple<bool, string>(true, destination));
                        };
                    webClient.DownloadProgressChanged += (sender, e) =>
                    {
                        if (OnMediaDownloadProgress != null)
                            foreach (Action<object, object> handler in OnMediaDownloadProgress
                                .GetInvocationList())
                                handler.BeginInvoke(sourcePath,
                                    e.ProgressPercentage,
                                    handler.EndInvoke, null);
                    };
                    webClient.DownloadFileAsync(new Uri(sourcePath), destination);
                }
                catch (Exception e)
                {
                    ExternalMessage(e.Message);
                    tcs.SetResult(new Tuple<bool, string>(false, sourcePath));
                }
            }

            return tcs.Task;
        }

        /// <summary>
        /// "1920x1080" gives (1920, 1080). A string without 'x' makes the indexing throw, and
        /// non-numeric parts make int.Parse throw.
        /// </summary>
        private static (int width, int height) GetResolutionFromString(string resolution)
        {
            var sanitizedResolution = resolution.Split('x');
            var width = int.Parse(sanitizedResolution[0]);
            var height = int.Parse(sanitizedResolution[1]);
            return (width, height);
        }

        /// <summary>
        /// Builds the ffmpeg arguments for the secondary outputs and appends one ExtraOutput per
        /// entry to extraOutputs. Each entry is "ext" or "ext_option", and entry k maps the
        /// [vid{k+2}] label to targetFolder + resultFileName + "." + ext, overwriting with -y.
        /// ["gif","jpg_320"] gives a 10 fps looping gif from [vid2], and a single jpg frame from
        /// [vid3] with rescaleWidth 320. string.Join enumerates the lazy Select at once, so
        /// extraOutputs is complete when this returns.
        /// </summary>
        private static string HandleExtraOutputs(string targetFolder,
            string[] secondaryOutputs, string resultFileName,
            List<RichMediaComposition.ExtraOutput> extraOutputs)
        {
            var extraOutputsCommand = string.Empty;
            if (secondaryOutputs != null && secondaryOutputs.Length > 0)
                extraOutputsCommand = string.Join(" ",
                    secondaryOutputs.Select((outputType, index) =>
                    {
                        var splitTypeByIndex = outputType.Split('_');
                        var extension = splitTypeByIndex[0];
                        var extraOption = string.Empty;
                        // An option is used only when the entry splits into exactly two parts, so
                        // "jpg_320_x" ignores its option.
                        if (splitTypeByIndex.Length == 2)
                            extraOption = splitTypeByIndex[1];
                        string outputCustomizer;
                        switch (extension)
                        {
                            case "gif":
                            case "webp":
                                outputCustomizer = $"-map [vid{index + 2}] -q:v 30 -r 10 -loop 0";
                                extraOutputs.Add(new RichMediaComposition.ExtraOutput()
                                {
                                    isAudio = false, isVideo = true,
                                    rescaleWidth = 0
                                });
                                break;
                            case "png":
                            case "jpeg":
                            case "jpg":
                                outputCustomizer =
                                    $"-map [vid{index + 2}] {SINGLE_FRAME_OUTPUT}";
                                var output = new ExtraOutput
                                {
                                    isAudio = false, isVideo = true,
                                    rescaleWidth = 0
                                };
                                // A non-numeric width option makes int.Parse throw here.
                                if (extraOption != string.Empty)
                                    output.rescaleWidth = int.Parse(extraOption);
                                extraOutputs.Add(output);
                                break;
                            // Any other extension is treated as a full video with its audio label
                            // [aud{k+2}].
                            default:
                                outputCustomizer =
                                    $"-map [vid{index + 2}] -map [aud{index + 2}]";
                                extraOutputs.Add(new RichMediaComposition.ExtraOutput()
                                {
                                    isAudio = true, isVideo = true,
                                    rescaleWidth = 0
                                });
                                break;
                        }

                        return
                            $" -y {outputCustomizer} \"{targetFolder}{resultFileName}.{extension}\"";
                    }));


            return extraOutputsCommand;
        }

        /// <summary>
        /// Deletes synchronously and returns an already-completed task with the status object.
        /// </summary>
        private Task<object> DeleteFolderAsync(string folderPath)
        {
            var tcs = new TaskCompletionSource<object>();
            var deleteResult = DeleteFolder(folderPath);

            tcs.SetResult(deleteResult);
            return tcs.Task;
        }

        /// <summary>
        /// Reports success with progress 1 regardless of e.Error.
        /// </summary>
        private void AudioDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            SendProcessingProgress(new ComposeProgressStatus(1, "success"));
        }

        /// <summary>
        /// A file that doesn't exist counts as success. PrepareToCreateHighlight tests the "error"
        /// status to decide whether to rename the output.
        /// </summary>
        private ComposeProgressStatus DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                return new ComposeProgressStatus(0, "success");
            }
            catch (Exception exception)
            {
                ExternalMessage(exception.Message);
                return new ComposeProgressStatus(0, "error", exception.Message);
            }
        }

        /// <summary>
        /// Paths shorter than seven characters are refused without touching the disk. Otherwise the
        /// folder is deleted recursively, and a missing folder counts as success.
        /// </summary>
        private ComposeProgressStatus DeleteFolder(string path)
        {
            if (path.Length < 7)
                return new ComposeProgressStatus(0, "error",
                    "target folder is too short.");
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                return new ComposeProgressStatus(0, "success");
            }
            catch (Exception exception)
            {
                ExternalMessage(exception.Message);
                return new ComposeProgressStatus(0, "error", exception.Message);
            }
        }

        /// <summary>
        /// Creates missing parent folders as well. Exceptions propagate to
        /// PrepareToCreateHighlight, which reports them.
        /// </summary>
        private void CreateOrValidateFolder(string folder)
        {
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        }
    }
}
