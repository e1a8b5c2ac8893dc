/*
 * Runs ffmpeg jobs for media files: downscaling, audio and stream extraction, aligning two videos
 * by audio level, silence detection, reading metadata, grabbing single frames, and recording from
 * capture devices or a window. Most public methods come in pairs: a *_Async wrapper reads named
 * values from a JSON string through getJsonObj and forwards them to a typed method. The typed
 * methods mostly run their work with Task.Run, return early on a cached output, and let
 * PrepareToCreateHighlight adjust the target folder and name. They then build an argument string
 * with QuoteCommandLineArgument, block on RunFFMPEG, and report through the callback, usually via
 * CheckFFmpegResultAndCallback. Long jobs are entered in the shared m_objActiveRenders dictionary
 * while ffmpeg runs and removed afterwards, also on exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static qb_media_composer.RichMediaComposition;
namespace qb_media_composer
{
    public partial class QbMediaComposer
    {
        /// <summary>
        /// Scales inputFile to fit inside resolution, pads it to exactly that size, and writes
        /// targetFolder + name + the extension of targetFile. With a null callback nothing is
        /// started; otherwise the call returns at once and the result or error arrives through the
        /// callback on a pool thread.
        /// </summary>
        public void DownscaleMediaFile(string inputFile, string targetFolder, string targetFile, string resolution, Action<object> callback)
        {
            if(callback != null)
            {
                Task.Run(() =>
                {
                    // The output container follows the extension of targetFile, not that of
                    // inputFile.
                    string extension = Path.GetExtension(targetFile);
                    string tFilename = Path.GetFileNameWithoutExtension(targetFile);

                    FFMpegResult r = new FFMpegResult();
                    string fullTargetPath;
                    try
                    {
                        //cached response?
                        fullTargetPath = targetFolder + tFilename + extension;
                        FileInfo fi = new FileInfo(fullTargetPath);
                        fi.Refresh();
                        // A cache hit needs both an output over 200 bytes and a marker file in
                        // TempFolder, named "downscale_" plus the hash code of the full path,
                        // holding exactly "Done". When the marker is missing, ReadAllText throws,
                        // the catch below logs it and the render goes ahead.
                        if (fi.Exists && fi.Length > 200
                            && (File.ReadAllText(TempFolder + "downscale_" + fullTargetPath.GetHashCode()) == "Done"))
                        {
                            r.file = fullTargetPath;
                            r.output = "File pre-existed";
                            r.exitCode = 0;
                            callback(r);
                            return;
                        }
                    }
                    catch(Exception e)
                    {
                        // Cache problems are only logged; they never end the call, so the file is
                        // rendered again.
                        ExternalMessage("Failed generating downscale response from cache " + e);
                    }

                    // targetFolder and tFilename are passed by ref, so every path built after this
                    // line uses the values PrepareToCreateHighlight leaves; when it returns false,
                    // no ffmpeg run starts.
                    if (!PrepareToCreateHighlight(r, ref targetFolder, ref tFilename, extension, callback, "DownscaleMediaFile")) { return; }

                    
                    // Stays true only between adding the m_objActiveRenders entry and removing it,
                    // so the catch removes the entry only when this call added it and has not yet
                    // removed it.
                    bool bIncompleteProcessing = false;
                    try
                    {
                        (int width, int height) = GetResolutionFromString(resolution);
                        //make sure we're constrained to dividable by 2
                        if (width % 2 == 1) width += 1;
                        // Example: a resolution parsed as 853 by 479 becomes 854 by 480; even
                        // values are kept.
                        if (height % 2 == 1) height += 1;

                        string decodingSnippet = "";
                        // Only .mp4 inputs get the decoding snippet, and it is put before -i so
                        // that it acts on the input.
                        if (Path.GetExtension(inputFile).ToLower().Equals(".mp4"))
                        {
                            decodingSnippet = GetVideoDecodingSnippet() + " ";
                        }
                        // force_original_aspect_ratio=decrease shrinks the picture to fit inside
                        // width by height without stretching, and pad centres it on a canvas of
                        // exactly that size. Example: 1920x1080 into 1280x1024 scales to 1280x720
                        // and pads (1024 - 720) / 2 = 152 rows above and below.
                        string commandToUse = decodingSnippet + "-i " + QuoteCommandLineArgument(inputFile) + " " + string.Format("-vf \"scale={0}:{1}:force_original_aspect_ratio=decrease, pad={2}:{3}:(ow - iw) / 2:(oh - ih) / 2\" ", width, height, width, height)
                            + "-movflags faststart+frag_keyframe -g 30  -r 30 " + GetVideoEncodingSnippet(8);
                        // The full argument string is logged before the run.
                        ExternalMessage(commandToUse);

                        //register process so it can be aborted
                        m_objActiveRenders.AddOrUpdate("DownscaleMediaFile", Guid.NewGuid(), RetainExistingPidForRendererOnUpdate);

                        // Set right after registration, so any exception from here on also clears
                        // the entry.
                        bIncompleteProcessing = true;
                        fullTargetPath = targetFolder + tFilename + extension;
                        // The output path is passed unquoted here; WaitAll blocks this pool thread
                        // until ffmpeg ends.
                        Task<FFMpegResult> task = RunFFMPEG(commandToUse, fullTargetPath, "", false);
                        Task.WaitAll(task);

                        //clear handing process(es)
                        m_objActiveRenders.TryRemove("DownscaleMediaFile", out _);
                        // From here on the entry is already gone, so the catch must not remove it
                        // again.
                        bIncompleteProcessing = false;

                        if (VERBOSE_MODE)
                            Console.WriteLine("Done");

                        // The marker is written only when CheckFFmpegResultAndCallback returns
                        // true, so a failed run leaves no marker and the next call renders again.
                        if(CheckFFmpegResultAndCallback(commandToUse, task.Result, callback))
                            File.WriteAllText(TempFolder + "downscale_" + fullTargetPath.GetHashCode(), "Done");
                             
                    }
                    catch (Exception e)
                    {
                        // Any exception after the cache check reaches the caller as an
                        // FFMpegResult that carries only error text.
                        callback(new FFMpegResult { error = string.Format("Exception DownscaleMediaFile : {0}", e) });
                        if(bIncompleteProcessing)
                            m_objActiveRenders.TryRemove("DownscaleMediaFile", out _);
                    }
                });
            }
        }

        /// <summary>
        /// Reads inputFile, targetFolder and targetFile. A missing key throws KeyNotFoundException
        /// on the caller's thread before any work starts.
        /// </summary>
        public void GetAudioFileFromVideo_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string inputFile = obj["inputFile"].ToString();
            string targetFolder = obj["targetFolder"].ToString();
            string targetFile = obj["targetFile"].ToString();
            GetAudioFileFromVideo(inputFile, targetFolder, targetFile, callback);
        }
        /// <summary>
        /// Writes the audio of inputFile to targetFolder + name of targetFile + ".aac". The
        /// extension given in targetFile is replaced.
        /// </summary>
        public void GetAudioFileFromVideo(string inputFile, string targetFolder, string targetFile, Action<object> callback)
        {
            if (callback != null)
            {
                Task.Run(() => {

                    // The fixed extension makes the output path end in .aac whatever name the
                    // caller gives.
                    string extension = ".aac";
                    string tFilename = Path.GetFileNameWithoutExtension(targetFile);
                    if (!PrepareToCreateHighlight(new FFMpegResult(), ref targetFolder, ref tFilename, extension, callback, "GetAudioFileFromVideo")) { return; }

                    bool bIncompleteProcessing = false;
                    try
                    {
                        // Kept empty, so the command ends in a trailing space and no audio filter
                        // is added.
                        String sOptionalDenoiseFilterString = "";

                        // -vn comes before -i, so it is given as an option of the input rather
                        // than of the output.
                        string command = "-vn -i " + QuoteCommandLineArgument(inputFile) + " " + sOptionalDenoiseFilterString;
                        ExternalMessage(command);
                        // The key is fixed, so overlapping calls share one m_objActiveRenders
                        // entry, and the first call to finish removes it for all of them.
                        m_objActiveRenders.AddOrUpdate("GetAudioFileFromVideo", Guid.NewGuid(), RetainExistingPidForRendererOnUpdate);
                        bIncompleteProcessing = true;
                        // Unlike DownscaleMediaFile, the output path is passed already quoted.
                        Task<FFMpegResult> task = RunFFMPEG(command, QuoteCommandLineArgument(targetFolder + tFilename + extension), "", false);
                        Task.WaitAll(task);

                        //clear handing process(es)
                        m_objActiveRenders.TryRemove("GetAudioFileFromVideo", out _);
                        bIncompleteProcessing = false;

                        if (VERBOSE_MODE)
                            Console.WriteLine("Done");
                        // The boolean result is not used; no cache marker is written for audio
                        // extraction.
                        CheckFFmpegResultAndCallback(command, task.Result, callback);

                    }
                    catch (Exception e)
                    {
                        // The entry is removed only if the exception came after registration and
                        // before the normal removal.
                        callback(new FFMpegResult { error = string.Format("Exception GetAudioFileFromVideo : {0}", e) });
                        if (bIncompleteProcessing)
                            m_objActiveRenders.TryRemove("GetAudioFileFromVideo", out _);
                    }
                });
            }
        }

     
        /// <summary>
        /// streamNumber goes through int.Parse, so a non-numeric value throws FormatException on
        /// the caller's thread, like a missing key.
        /// </summary>
        public void SaveStreamToFileFromMediaContainerFile_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string inputFile = obj["inputFile"].ToString();
            string mediaType = obj["mediaType"].ToString();
            int streamNumber = int.Parse( obj["streamNumber"].ToString());
            string targetFolder = obj["targetFolder"].ToString();
            string targetFileName = obj["targetFileName"].ToString();
            SaveStreamToFileFromMediaContainerFile(inputFile, mediaType, streamNumber, targetFolder, targetFileName, callback);
        }
        /// <summary>
        /// Copies one stream of inputFile into its own file without re-encoding. mediaType picks
        /// the stream kind by its first letter and streamNumber counts within that kind, starting
        /// at 0.
        /// </summary>
        public void SaveStreamToFileFromMediaContainerFile(string inputFile, string mediaType, int streamNumber, string targetFolder, string targetFileName, Action<object> callback)
        {
            if (callback != null)
            {
                // A null or empty mediaType is rejected before any task starts, so this callback
                // runs on the caller's thread.
                if(String.IsNullOrEmpty(mediaType))
                {
                    callback(new FFMpegResult { error = "Exception SaveStreamToFileFromMediaContainerFile : missing parameter mediaType" });
                    return;
                }

                //streamselecot values are [d|v|a|s|p|t]:streamnum hence leading character of type is needed
                mediaType = mediaType.ToLower().Substring(0, 1);
                // The key holds the input path, the stream letter and the number, so extractions
                // of different streams get separate entries, while a repeat of the same triple
                // shares one.
                string rendererKey = string.Format("SaveStreamToFileFromMediaContainerFile_{0}_{1}_{2}", inputFile, mediaType, streamNumber);
                // Created before the task, so one Guid belongs to this call for its whole run.
                Guid pid = Guid.NewGuid();

                Task.Run(() =>
                {
                    // The extension of targetFileName decides the output container, which has to
                    // accept the copied codec.
                    string extension = Path.GetExtension(targetFileName);
                    string fileName = Path.GetFileNameWithoutExtension(targetFileName);
                    if (!PrepareToCreateHighlight(new FFMpegResult(), ref targetFolder, ref fileName, extension, callback, rendererKey)) { return; }

                    bool bIncompleteProcessing = false;
                    try
                    {
                        // Example: mediaType "Audio" and streamNumber 1 give "-map 0:a:1 -c copy",
                        // which copies the second audio stream of the first input unchanged.
                        string command = string.Format("-i {0} -map 0:{1}:{2} -c copy", QuoteCommandLineArgument(inputFile), mediaType, streamNumber);
                        ExternalMessage(command);
                        // A null dictionary is replaced by a new empty one, so registration and
                        // removal below always have a target.
                        if (m_objActiveRenders == null) { ExternalMessage("m_objActiveRenders is null"); m_objActiveRenders = new ConcurrentDictionary<string, Guid>(); }
                        // A failed registration is only logged; the extraction still runs, and the
                        // later TryRemove then finds nothing to remove.
                        try {
                            if (String.IsNullOrEmpty(rendererKey)) { ExternalMessage("rendererKey is null"); }
                            m_objActiveRenders.AddOrUpdate(rendererKey, pid, RetainExistingPidForRendererOnUpdate); 
                        } 
                        catch (Exception m) { ExternalMessage(String.Format("error registering active render: {0} - {1} - {2}", m.Message, m.Source, m.Data) ); }
                        bIncompleteProcessing = true;
                        // As in GetAudioFileFromVideo, the output path goes to RunFFMPEG already
                        // quoted.
                        Task<FFMpegResult> task = RunFFMPEG(command, QuoteCommandLineArgument(targetFolder + fileName + extension), "", false);
                        Task.WaitAll(task);

                        //clear handing process(es)
                        m_objActiveRenders.TryRemove(rendererKey, out _);
                        bIncompleteProcessing = false;

                        if (VERBOSE_MODE)
                            Console.WriteLine("Done");
                        // Success or failure is reported only through
                        // CheckFFmpegResultAndCallback; nothing is cached.
                        CheckFFmpegResultAndCallback(command, task.Result, callback);

                    }
                    catch (Exception e)
                    {
                        callback(new FFMpegResult { error = string.Format("Exception SaveStreamToFileFromMediaContainerFile : {0}", e) });
                        if (bIncompleteProcessing)
                            m_objActiveRenders.TryRemove(rendererKey, out _);
                    }
                });
            }
        }

        /// <summary>
        /// Packs the three callback values into one object array, so a caller with a
        /// single-argument callback gets all three.
        /// </summary>
        public void SyncVideoFilesByAudioHistogram_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string input1 = obj["input1"].ToString();
            string input2 = obj["input2"].ToString();
            SyncVideoFilesByAudioHistogram(input1, input2, (s1, s2, s3) => callback(new[] { s1, s2, s3 }));
        }

        /// <summary>
        /// Non-test mode: the callback gets (true, result for input1, result for input2) on
        /// success.
        /// </summary>
        public void SyncVideoFilesByAudioHistogram(string input1, string input2, Action<object, object, object> callback)
        {
            HandleSyncVideoFilesByAudioHistogram(input1, input2, callback, false);
        }

        /// <summary>
        /// Same parsing as SyncVideoFilesByAudioHistogram_Async, but goes to test mode.
        /// </summary>
        public void TestSyncVideoFilesByAudioHistogram_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string input1 = obj["input1"].ToString();
            string input2 = obj["input2"].ToString();
            TestSyncVideoFilesByAudioHistogram(input1, input2, (s1, s2, s3) => callback(new[] { s1, s2, s3 }));
        }
        /// <summary>
        /// Test mode: the callback gets the anchor path, the match score and an ffmpeg command for
        /// checking the sync, which is logged but not run.
        /// </summary>
        public void TestSyncVideoFilesByAudioHistogram(string input1, string input2, Action<object, object, object> callback)
        {
            HandleSyncVideoFilesByAudioHistogram(input1, input2, callback, true);
        }

        private void HandleSyncVideoFilesByAudioHistogram_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            throw new Exception("TODO IMPLEMENT async variant");
        }
        /// <summary>
        /// Measures the RMS level per frame for both inputs and searches for the trim offset that
        /// best lines up the two level curves. The callback gets (success, result1, result2), or
        /// (anchor path, score, test command) when isTestOnly is set. If measuring or comparing
        /// fails, it gets (false, exception, "Failed").
        /// </summary>
        private void HandleSyncVideoFilesByAudioHistogram(string input1, string input2, Action<object, object, object> callback, bool isTestOnly)
        {
            // With a null callback nothing is measured.
            if (callback != null)
            {
                Task.Run(() =>
                {
                    try
                    {

                        // The two measurements run one after another; each is waited on before the
                        // next starts.
                        Task<List<FrameMetadataLine>> firstLevelsTask = GetRMS_LevelPerFrameOfVideo(input1);
                        Task.WaitAll(firstLevelsTask);

                        Task<List<FrameMetadataLine>> secondLevelsTask = GetRMS_LevelPerFrameOfVideo(input2);
                        Task.WaitAll(secondLevelsTask);

                        // The continuation is waited on, so an exception thrown inside it reaches the
                        // catch below.
                        Task.WhenAll(new[] { firstLevelsTask, secondLevelsTask }).ContinueWith((result) =>
                        {
                            // WhenAll keeps the order of its inputs, so index 0 is input1 and
                            // index 1 is input2.
                            List<FrameMetadataLine> stream1 = result.Result[0];
                            List<FrameMetadataLine> stream2 = result.Result[1];

                            // The step length comes from the first two frames of stream1 only, so
                            // both streams are treated as having the same spacing. A stream with
                            // fewer than two frames throws here, and the outer catch reports
                            // (false, error, "Failed").
                            float timebasePerStep = stream1[1].pts_time - stream1[0].pts_time;
                            // Example: 0.02 s per step gives 1 / 0.02 = 50 steps per second, times
                            // 2 = 100 steps; 0.0213 s gives 46.9, which rounds up to 47 and then
                            // to 94.
                            int stepsIn200MS = (int)Math.Ceiling((1 / timebasePerStep)) * 2; //potentially rounding to the next higher step in case of fractions of a ms,reverted double for safety margin which will be watched out by best sync option
                            // Passes stream2 first; the second search passes them in swapped
                            // order. Item1 is read as an offset in steps, since it is multiplied
                            // by timebasePerStep below, and Item2 as the score compared below.
                            Tuple<int,Double> bestTrimOption = GetBestTrimOption(stream2, stream1, stepsIn200MS, 0.6);
                            Tuple<int, double> selectedBestTrimOption;
                            // When the first search scores under 0.6, the second search is skipped
                            // and replaced by a zero offset with score 20.
                            if (bestTrimOption.Item2 < 0.6)
                            {
                                //if nothing significantly aligns, simply sync at first frame
                                selectedBestTrimOption = new Tuple<int,double>(0,20d);
                            }
                            else
                            {
                                selectedBestTrimOption = GetBestTrimOption(stream1, stream2, stepsIn200MS, 0.6);
                            }

                            string anchorStream = input1;
                            float bestTrimSeek;
                            string seekStream;
                            VideoSyncFileResult resultStream1 = new VideoSyncFileResult() { isTrimmed = false, originalFullPath = input1 };
                            VideoSyncFileResult resultStream2 = new VideoSyncFileResult() { isTrimmed = false, originalFullPath = input2 };
                            double bestOfBestMatch;
                            // A lower score from the second search wins: input2 is marked trimmed
                            // and becomes the anchor. Example: Item1 = 50 with 0.02 s per step
                            // gives bestTrimSeek 1.0 and seekInMS 1000.
                            if (selectedBestTrimOption.Item2 < bestTrimOption.Item2)
                            {
                                bestTrimSeek = (selectedBestTrimOption.Item1 * timebasePerStep);
                                anchorStream = input2;
                                seekStream = input1;
                                resultStream2.isTrimmed = true;
                                bestOfBestMatch = selectedBestTrimOption.Item2;
                                resultStream2.seekInMS = (int)(bestTrimSeek * 1000);
                            }
                            else
                            {
                                // Equal scores at a zero offset end the call with neither input
                                // trimmed. This return comes before the isTestOnly branch, so test
                                // mode also gets (true, result1, result2) here.
                                if (selectedBestTrimOption.Item2 == bestTrimOption.Item2 && selectedBestTrimOption.Item1 == 0)
                                {
                                    //straight-up, no-seek results are always best
                                    callback(true, resultStream1, resultStream2);
                                    return;
                                }

                                // Otherwise the first search's offset is used, input1 is marked
                                // trimmed, and anchorStream stays input1.
                                bestTrimSeek = (bestTrimOption.Item1 * timebasePerStep);
                                seekStream = input2;
                                resultStream1.isTrimmed = true;
                                bestOfBestMatch = bestTrimOption.Item2;
                                resultStream1.seekInMS = (int)(bestTrimSeek * 1000);
                            }

                            // -ss is put in front of the -i of whichever input is marked trimmed,
                            // so only that input is seeked by bestTrimSeek seconds.
                            if (isTestOnly)
                            {
                                string testCommand = "";
                                if (resultStream1.isTrimmed)
                                {
                                    testCommand += $"-ss {bestTrimSeek} ";
                                }
                                testCommand += "-i " + QuoteCommandLineArgument(resultStream1.originalFullPath) + " ";
                                if (resultStream2.isTrimmed)
                                {
                                    testCommand += $"-ss {bestTrimSeek} ";
                                }
                                testCommand += "-i " + QuoteCommandLineArgument(resultStream2.originalFullPath) + " ";
                                // Takes the video from the second input and the audio stream at
                                // index 2 of the first input, encodes the audio with the shared
                                // snippet and copies the video.
                                testCommand += "-map 1:v -map 0:a:2 " + GetAudioEncodingSnippet() + " -c:v copy ";
                                ExternalMessage(testCommand);

                                callback(anchorStream, bestOfBestMatch, testCommand);
                            }
                            else
                            {
                                callback(true, resultStream1, resultStream2);
                            }
                        }).Wait();
                    }
                    catch (Exception error)
                    {
                        // Exceptions from either measurement, from the continuation or from the
                        // callbacks called inside it all end up here.
                        callback(false, error, "Failed");
                    }
                });
            }
        }
        /// <summary>
        /// lowpass and highpass are parsed as integers; silenceDuration and noiseLevel are passed
        /// on as text straight into the filter arguments.
        /// </summary>
        public void CheckForSpeech_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string fullFilePath = obj["fullFilePath"].ToString();
            int lowpass = Int32.Parse(obj["lowpass"].ToString());
            int highpass = Int32.Parse(obj["highpass"].ToString());
            string silenceDuration = obj["silenceDuration"].ToString();
            string noiseLevel = obj["noiseLevel"].ToString();
            CheckForSpeech(fullFilePath, lowpass, highpass, silenceDuration, noiseLevel, callback);
        }
        /// <summary>
        /// Band-limits the audio, runs silencedetect, and reports the share of silence plus where
        /// speech starts and ends in milliseconds. Errors reach the callback as a plain message
        /// string, not as an FFMpegResult.
        /// </summary>
        public void CheckForSpeech(string fullFilePath, int lowpass, int highpass, string silenceDuration, string noiseLevel/*-70.2dB*/, Action<object> callback)
        {
            if (callback != null)
            {
                Task.Run(() =>
                {
                    // The cache name is built only from the hash code of the file path.
                    string resultFileName = string.Format("CFS_{0}.txt", fullFilePath.GetHashCode());

                    // The filters apply in order: lowpass, then highpass, then silencedetect with
                    // noise level n and minimum silence length d.
                    string sBandpassChain = new FFMpegFilterChain().Chain(FFMpegFilter.Name("lowpass").AddArgument(lowpass))
                        .Chain(FFMpegFilter.Name("highpass").AddArgument(highpass)).Chain(FFMpegFilter.Name("silencedetect").AddNamedArgument("n", noiseLevel).AddNamedArgument("d", silenceDuration)).ToString();

                    // -f null - throws the decoded output away; only ffmpeg's log text is used.
                    string command = "-vn -hwaccel dxva2 -i " + QuoteCommandLineArgument(fullFilePath) + " -af " + QuoteCommandLineArgument(sBandpassChain) + " -f null -";
                    try
                    {
                        GetCachedFFMPEGResult(command, resultFileName, (output) =>
                       {
                           try
                           {

                               // The duration is read from the same log text that the silence
                               // lines come from.
                               float durationInMS = GetDurationFromFFMpegOutput(output);

                               // Each silencedetect line matches either a silence_start value or a
                               // silence_end value with its silence_duration; the 16 hex digits
                               // after @ are matched as they appear.
                               List<Dictionary<string, string>> silenceCaptures = GetRegExCaptureGroupsAsDictionaries(output,
                                   new Regex(Regex.Escape("[") + @"silencedetect @ [0-9a-f]{16}" + Regex.Escape("]") + @" (?:silence_start: (?<start>[\d\.]*))?(?:silence_end: (?<end>[\d\.]*) " + Regex.Escape("|") + @" silence_duration: (?<duration>[\d\.]*))?")
                                   , "start", "end", "duration");

                               // Adds up the reported durations and converts them to milliseconds;
                               // example: 1.2 s and 1.5 s give 2700.
                               float totalSilenceMS = silenceCaptures.Where(line => line.ContainsKey("duration"))
                                   .Select(line => float.Parse(line["duration"])).Sum() * 1000; //duration are in seconds
                               List<float> silenceStart = silenceCaptures.Where(line => line.ContainsKey("start"))
                                   .Select(line => float.Parse(line["start"])).ToList(); //duration are in seconds
                               List<float> silenceEnd = silenceCaptures.Where(line => line.ContainsKey("end"))
                                   .Select(line => float.Parse(line["end"])).ToList(); //duration are in seconds
                               //only evaluate mmediate silence before speech
                               int speechMinimum = 0;
                               // Only a silence that starts within the first 0.1 s moves the
                               // speech start, and it moves it to the end of the first silence.
                               // With no silence it stays 0.
                               if (silenceStart.Count > 0 && silenceStart.FirstOrDefault() <= 0.1)
                               {
                                   speechMinimum = (int)(silenceEnd.FirstOrDefault() * 1000); //can potentially be more than 1 silence, but within tolerance
                               }

                               // LastOrDefault on an empty list gives 0, so a file with no silence
                               // has speechEnd 0.
                               int speechEnd = (int)(silenceEnd.LastOrDefault() * 1000); //can potentially be more than 1 silence, but within tolerance
                               //only evaluate immediate speech end-silence
                               int speechMaximum = (int)durationInMS;
                               // Only a silence that reaches within 100 ms of the end trims the
                               // speech end, and it trims it to the start of the last silence.
                               // Example: a 10000 ms file with silences 0-1.2 s and 8.5-10.0 s
                               // gives a start of 1200 and an end of 8500.
                               if (durationInMS - speechEnd <= 100)
                               {
                                   speechMaximum = (int)(silenceStart.LastOrDefault() * 1000); //can potentially be more than 1 silence, but within tolerance
                               }

                               // A ratio from 0 to 1, so the example above gives 2700 / 10000 =
                               // 0.27. A zero duration gives NaN or infinity rather than an
                               // exception.
                               float silencePercentage = totalSilenceMS / durationInMS;

                               callback(new SpeechDetectionResult() { silencePercentage = silencePercentage, earliestSpeechStartMS = speechMinimum, latestSpeechEndMS = speechMaximum });
                           }
                           catch (Exception exceptionReceived)
                           {
                               // Parsing errors are reported as the exception message only.
                               callback(exceptionReceived.Message);
                           }
                       });
                    }
                    catch (Exception e)
                    {
                        callback(e.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Reads only fullFilePath; a missing key throws before any task starts.
        /// </summary>
        public void GetMetadataOfMediaFile_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string fullFilePath = obj["fullFilePath"].ToString();
            GetMetadataOfMediaFile(fullFilePath, callback);
        }
        /// <summary>
        /// Reads the global tags of a media file through ffmpeg's ffmetadata output and returns
        /// them as an array of key/value objects.
        /// </summary>
        public void GetMetadataOfMediaFile(string fullFilePath, Action<object> callback)
        {
            if (callback != null)
            {
                Task.Run(() =>
                {
                    string resultFileName = string.Format("MDoMI_{0}.txt", fullFilePath.GetHashCode());
                    string command = "-i " + QuoteCommandLineArgument(fullFilePath) + " -f ffmetadata -";
                    try
                    {
                        GetCachedFFMPEGResult(command, resultFileName, (output) =>
                        {
                            try
                            {
                                // Splits only on CRLF, and empty lines are dropped.
                                string[] rawLines = output.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                List<object> validated = new List<object>();
                                for (int i = 0; i < rawLines.Length; i++)
                                {
                                    // Lines starting with ';' are comments in the ffmetadata
                                    // format, such as its header line, and are skipped.
                                    if (!rawLines[i].StartsWith(";"))
                                    {
                                        // Reading stops at the first section header, such as
                                        // [STREAM] or [CHAPTER], so only global tags are returned.
                                        if (rawLines[i].StartsWith("["))
                                            break;

                                        // Only lines with exactly one '=' are kept; example:
                                        // "title=Intro" gives key "title" and value "Intro", while
                                        // a value that contains '=' is dropped.
                                        string[] keyValue = rawLines[i].Split('=');
                                        if (keyValue.Length == 2)
                                        {
                                            validated.Add(new { key = keyValue[0], value = keyValue[1] });
                                        }
                                    }
                                }
                                // The array is empty when no global tags are found.
                                callback(validated.ToArray());
                            }
                            catch (Exception exceptionReceived)
                            {
                                callback(exceptionReceived.Message);
                            }
                        }, true, null, false);
                    }
                    catch (Exception e)
                    {
                        callback(e.Message);
                    }
                });
            }
        }
        /// <summary>
        /// timingInMS is parsed with Int32.Parse; a bad value throws on the caller's thread.
        /// </summary>
        public void GenerateVideoFrame_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string videoFullPath = obj["videoFullPath"].ToString();
            string targetFolder = obj["targetFolder"].ToString();
            int timingInMS = Int32.Parse(obj["timingInMS"].ToString());
            GenerateVideoFrame(videoFullPath, targetFolder, timingInMS, callback);

        }
        /// <summary>
        /// Saves the frame at timingInMS as a PNG in targetFolder. If ffmpeg produces nothing, it
        /// falls back to the last frame of the video.
        /// </summary>
        public void GenerateVideoFrame(string videoFullPath, string targetFolder, int timingInMS, Action<object> callback)
        {
            if (callback != null)
            {
                // The extension is checked in lower case before any task starts, so a rejection
                // arrives on the caller's thread.
                if (!SUPPORTED_VIDEO_FILE_EXTENSIONS.Contains(Path.GetExtension(videoFullPath).ToLower()))
                {
                    callback(new FFMpegResult() {
                        error = "Illegal file type"
                    }) ;
                    return;
                }

                Task.Run(() => {

                    CreateOrValidateFolder(targetFolder);
                    // Example: "clip.mov" at 1500 ms becomes "clip_fr2_1500", with .png added
                    // below.
                    string tFilename = string.Format("{0}_fr2_{1}", Path.GetFileNameWithoutExtension(videoFullPath), timingInMS);

                    
                    //cached response?
                    FFMpegResult r = new FFMpegResult();
                    string fullTargetPath = Path.Combine(targetFolder, tFilename + ".png"); 
                    // Any existing file of that name counts as a cache hit; its content is not
                    // checked.
                    if (File.Exists(fullTargetPath))
                    {
                        r.file = fullTargetPath;
                        r.output = "File pre-existed";
                        r.exitCode = 0;
                        callback(r);
                        return;
                    }

                    // The key passed here is "skip", and this method never adds an entry to
                    // m_objActiveRenders.
                    if (!PrepareToCreateHighlight(r, ref targetFolder, ref tFilename, ".png", callback, "skip")) { return; }

                    

                    try
                    {
                        // Example: 1500 ms gives "-ss 1.5". Because -ss comes before -i, ffmpeg
                        // seeks in the input; -an drops the audio and -frames:V 1 writes one
                        // frame.
                        string command = string.Format("-ss {0} -an -i {1} -frames:V 1", timingInMS/1000f, QuoteCommandLineArgument(videoFullPath));
                        ExternalMessage(command);

                        Task<FFMpegResult> task = RunFFMPEG(command, QuoteCommandLineArgument(targetFolder + tFilename + ".png"), "", false);

                        Task.WaitAll(task);

                        if (VERBOSE_MODE)
                            Console.WriteLine("Done");

                        if (GetHasNoOutputInFFMpegResult(task.Result.output))
                        {
                            string reason;
                            // maxTiming is used only to choose the log message below.
                            float maxTiming = GetLastFrameStartTimeFromOutput(task.Result.output);
                            if (timingInMS > maxTiming)
                            {
                                reason = "Requsted frame greater than max value";
                            }
                            else
                            {
                                reason = "Requsted targetFolder was empty for legal value";
                            }
                            ExternalMessage($"{reason} {timingInMS} {maxTiming} {videoFullPath}");
                            // -sseof -1 starts one second before the end; reversing that second
                            // and keeping its first frame yields the last frame of the video.
                            command = "-sseof -1 -an -i " + QuoteCommandLineArgument(videoFullPath) + " -vf \"reverse, trim=end_frame=1\" -frames:V 1";
                            ExternalMessage(command);


                            task = RunFFMPEG(command, QuoteCommandLineArgument(targetFolder + tFilename + ".png"), "", false);

                            Task.WaitAll(task);
                            if (VERBOSE_MODE)
                                Console.WriteLine("Done");
                        }

                        // After the fallback, both the command and the result reported are those
                        // of the fallback run.
                        CheckFFmpegResultAndCallback(command, task.Result, callback);

                    }
                    catch (Exception e)
                    {
                        callback(new FFMpegResult() { error = string.Format("Exception GenerateFreezeFrame : {0}", e) });
                    }
                });
            }
        }
        /// <summary>
        /// isLooped goes through Boolean.Parse, which accepts "true" or "false" in any letter case
        /// and throws otherwise.
        /// </summary>
        public void GenerateFreezeFrame_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string videoFullPath = obj["videoFullPath"].ToString();
            int timingInMS = Int32.Parse(obj["timingInMS"].ToString());
            bool isLooped = Boolean.Parse(obj["isLooped"].ToString());
            GenerateFreezeFrame(videoFullPath, timingInMS, isLooped, callback);

        }
        /// <summary>
        /// Works the same way as GenerateVideoFrame, but always writes into TempFolder, with the
        /// hash code of the video's path in the name, as videos of one name may lie in several
        /// folders. When isLooped is set, the input is looped without end (-stream_loop -1), so
        /// times past the end wrap around.
        /// </summary>
        public void GenerateFreezeFrame(string videoFullPath, int timingInMS, bool isLooped, Action<object> callback)
        {
            if (callback != null)
            {
                if(!SUPPORTED_VIDEO_FILE_EXTENSIONS.Contains(Path.GetExtension(videoFullPath).ToLower()))
                {
                    callback(new FFMpegResult()
                    {
                        error = "Illegal file type"
                    });
                    return;
                }

                Task.Run(() => { 
                    // Example: "clip.mov" at 2500 ms becomes "clip_fr2_2500_" plus the hash code
                    // of the full path.
                    string tFilename = string.Format("{0}_fr2_{1}_{2}", Path.GetFileNameWithoutExtension(videoFullPath), timingInMS, videoFullPath.GetHashCode());

                    //cached response?
                    FFMpegResult r = new FFMpegResult();
                    // The cache check looks only in TempFolder, by that name.
                    string fullTargetPath = Path.Combine(TempFolder, tFilename + ".png");
                    if (File.Exists(fullTargetPath))
                    {
                        r.file = fullTargetPath;
                        r.output = "File pre-existed";
                        r.exitCode = 0;
                        callback(r);
                        return;
                    }

                    // A local copy, so that PrepareToCreateHighlight can change it by ref.
                    string targetFolder = TempFolder;
                    if (!PrepareToCreateHighlight(r, ref targetFolder, ref tFilename, ".png", callback, "skip")) { return; }

                    
                    try
                    {
                        // Example: looped at 2500 ms gives "-stream_loop -1 -ss 2.5 -i ..."; the
                        // loop option comes first so that it applies to the input.
                        string command = string.Format("{2}-ss {0} -i {1} -frames:V 1", timingInMS / 1000f, QuoteCommandLineArgument(videoFullPath), isLooped ? "-stream_loop -1 " : "");
                        ExternalMessage(command);

                        Task<FFMpegResult> task = RunFFMPEG(command, QuoteCommandLineArgument(targetFolder + tFilename + ".png"), "", false);

                        Task.WaitAll(task);

                        if (VERBOSE_MODE)
                            Console.WriteLine("Done");

                        if (GetHasNoOutputInFFMpegResult(task.Result.output))
                        {
                            string reason;
                            // For a non-looped input the fallback is the last-frame command, as in
                            // GenerateVideoFrame.
                            if (!isLooped)
                            {
                                float maxTiming = GetLastFrameStartTimeFromOutput(task.Result.output);
                                if (timingInMS > maxTiming)
                                {
                                    reason = "Requsted freeze-frame greater than max value";
                                }
                                else
                                {
                                    reason = "Requsted freeze-frame was empty for legal value";
                                }
                                ExternalMessage($"{reason} {timingInMS} {maxTiming} {videoFullPath}");
                                command = "-sseof -1 -i " + QuoteCommandLineArgument(videoFullPath) + " -vf \"reverse, trim=end_frame=1\" -frames:V 1";
                            }
                            else
                            {
                                // For a looped input the same command is simply run a second time.
                                reason = "Request freeze-frame was empty for looped stream, trying again";
                                ExternalMessage($"{reason} {timingInMS} {videoFullPath}");
                            }
                            ExternalMessage(command);


                            // The retry writes into TempFolder directly rather than into
                            // targetFolder.
                            task = RunFFMPEG(command, QuoteCommandLineArgument(TempFolder + tFilename + ".png"), "", false);

                            Task.WaitAll(task);
                            if (VERBOSE_MODE)
                                Console.WriteLine("Done");
                        }
                        
                        CheckFFmpegResultAndCallback(command, task.Result, callback);
                        
                    }
                    catch (Exception e)
                    {
                        callback(new FFMpegResult() { error = string.Format("Exception GenerateFreezeFrame : {0}", e) });
                    }
                });
            }
        }

        /// <summary>
        /// duration is parsed as an integer number of seconds for -t; the other values are passed
        /// on as text.
        /// </summary>
        public void RecordVideoFromInputDevices_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string videoDevice = obj["videoDevice"].ToString();
            string audioDevice = obj["audioDevice"].ToString();
            string resolution = obj["resolution"].ToString();
            string fps = obj["fps"].ToString();
            string targetFolder = obj["targetFolder"].ToString();
            int duration = Int32.Parse(obj["duration"].ToString());
            RecordVideoFromInputDevices(videoDevice, audioDevice, resolution, fps, targetFolder, duration, callback);
        }
        /// <summary>
        /// Records from DirectShow devices into targetFolder + "record.mp4". It runs on the
        /// caller's thread and blocks for the whole recording, roughly duration seconds.
        /// </summary>
        public void RecordVideoFromInputDevices(string videoDevice, string audioDevice, string resolution, string fps, string targetFolder, int duration, Action<object> callback)
        {
            // The low-delay and small-probe flags make ffmpeg start reading the device without
            // probing or buffering first; the video is encoded with h264_nvenc in yuv420p and
            // stops after duration seconds (-t).
            string command = "-flags low_delay -avioflags direct -analyzeduration 0 -probesize 32 -fflags nobuffer -f dshow -pixel_format yuyv422 -video_size " + QuoteCommandLineArgument(resolution) + " -framerate " + QuoteCommandLineArgument(fps) + " -rtbufsize 702000k -i "
                + QuoteCommandLineArgument("video=" + videoDevice + ":audio=" + audioDevice) + " " +
                string.Format("-vcodec h264_nvenc -pix_fmt yuv420p -t {0}", duration);
            // The output name is fixed, so every recording into the same folder uses the same
            // path.
            Task<FFMpegResult> task = RunFFMPEG(command, QuoteCommandLineArgument(targetFolder + "record.mp4"), "", false);

            Task.WaitAll(task);

            if (VERBOSE_MODE)
                Console.WriteLine("Done");

            CheckFFmpegResultAndCallback(command, task.Result, callback);

        }

        /// <summary>
        /// offsetX and offsetY are parsed as integers; the other values are used as text.
        /// </summary>
        public void RecordVideoFromWindow_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string windowTitle = obj["windowTitle"].ToString();
            string videoSize = obj["videoSize"].ToString();
            int offsetX = Int32.Parse(obj["offsetX"].ToString());
            int offsetY = Int32.Parse(obj["offsetY"].ToString());
            string audioDevice = obj["audioDevice"].ToString();
            string targetFolder = obj["targetFolder"].ToString();
            RecordVideoFromWindow(windowTitle, videoSize, offsetX, offsetY, audioDevice, targetFolder, callback);
        }
        /// <summary>
        /// Captures a window by its title with gdigrab, mixes in one DirectShow audio device, and
        /// returns at once with a pid that names the recording.
        /// </summary>
        public void RecordVideoFromWindow(string windowTitle, string videoSize, int offsetX, int offsetY, string audioDevice, string targetFolder, Action<object> callback)
        {
            
            // -show_region 1 marks the captured area on screen; offset_x and offset_y place a
            // region of videoSize inside the window. amix=inputs=1 passes the single audio input
            // through, and there is no -t, so the command sets no time limit.
            string command = "-f gdigrab -show_region 1 -framerate 30 -video_size " + QuoteCommandLineArgument(videoSize) + " " + string.Format("-offset_x {0} ", offsetX) + string.Format("-offset_y {0} ", offsetY) + "-i " + QuoteCommandLineArgument("title=" + windowTitle) + " -f dshow -i " + QuoteCommandLineArgument("audio=" + audioDevice) + " -filter_complex amix=inputs=1 -vcodec h264_nvenc -pix_fmt yuv420p -vsync vfr";
            // Passed to RunFFMPEG and handed to the caller, so both refer to the same recording.
            Guid pid = Guid.NewGuid();
            // Queued on the thread pool, so the method does not wait for the recording.
            ThreadPool.QueueUserWorkItem((target) => {
                if (VERBOSE_MODE)
                {
                    Console.WriteLine("Starting");
                }
                // The continuation only logs the output file in verbose mode; the result is never
                // sent to the callback.
                RunFFMPEG(command, pid, QuoteCommandLineArgument(targetFolder + "record.mp4"), "", false).ContinueWith((task) => {
                    if (VERBOSE_MODE)
                    {
                        Console.WriteLine("Result: " + task.Result.file);
                    }
                });
            });

            Thread.Sleep(5);//some time to register pid

            // The callback gets the pid as a string while the recording is still running.
            callback(pid.ToString());
        }

        /// <summary>
        /// Reads blob, targetFolder and targetFile, and forwards them unchanged to
        /// AppendBlobToVideo.
        /// </summary>
        public void AppendBlobToVideo_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, Object> obj = getJsonObj(jsonString);
            string blob = obj["blob"].ToString();
            string targetFolder = obj["targetFolder"].ToString();
            string targetFile = obj["targetFile"].ToString();
            AppendBlobToVideo(blob, targetFolder, targetFile, callback);
        }

        /// <summary>
        /// Wraps a value in double quotes using the Windows command-line rules, where backslashes
        /// are literal except before a quote. Example: C:\dir\ becomes "C:\dir\\", and a"b becomes
        /// "a\"b". null becomes "" (an empty quoted string).
        /// </summary>
        private static string QuoteCommandLineArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            // A null value is treated as an empty string.
            foreach (char c in value ?? "")
            {
                // Backslashes are only counted; how many are written depends on the character that
                // follows them.
                if (c == '\\') { backslashes++; continue; }
                if (c == '"')
                {
                    // Before a quote, each pending backslash is doubled and one more escapes the
                    // quote: one backslash then a quote becomes three backslashes then the quote.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Before any other character, the backslashes are written unchanged.
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled, so the closing quote is not escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

    }
}
