/*
 * Public entry points of the composer that run ffmpeg jobs on background tasks: appending a clip
 * to a video, chroma-key previews and transparent WebM renders, waveform images, keyframe
 * thumbnail atlases and thumbnail sequences, writing base64 or data-URI content to disk, stopping
 * renders and setting the encoder. Most methods come in pairs: the _Async variant parses a JSON
 * string into typed values and forwards them to the typed method. Most typed methods return at
 * once and report later through the callback, usually as an FFMpegResult passed to
 * CheckFFmpegResultAndCallback. Several image generators first check whether their target file
 * already exists and, if so, answer "File pre-existed" without running ffmpeg. m_objActiveRenders
 * tracks in-flight renders by a string key, and m_objRunningProcesses maps Guids to running
 * processes for StopRender and StopAllRenders.
 */
#region

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

#endregion

namespace qb_media_composer
{
    public partial class QbMediaComposer
    {
        #region Public methods

        /// <summary>
        /// Appends the media named by blob to targetFile through ffmpeg's concat demuxer. If the
        /// target exists, the list names a copy of it first and then the blob, so the output holds
        /// the old content followed by the new. The callback receives the output file from
        /// RunFFMPEG, or an exception message string. targetFolder is joined by plain
        /// concatenation, so it must end with a path separator.
        /// </summary>
        public void AppendBlobToVideo(string blob, string targetFolder, string targetFile, Action<object> callback)
        {
            // The list file's name comes from the seconds elapsed since DateTime.MinValue,
            // including the fraction, so calls made at different moments write different list
            // files in targetFolder.
            var listPath = $"{targetFolder}temp_{(DateTime.Now - DateTime.MinValue).TotalSeconds}.txt";
            var filePath = targetFolder + targetFile;
            // Quoted because it is passed to RunFFMPEG as the output argument and the path may
            // contain spaces.
            var fullFileName = "\"" + filePath + "\"";
            var videoEncoding = GetVideoEncodingSnippet();
            var audioEncoding = GetAudioEncodingSnippet();
            var listContent = "file '" + blob + "'";
            // -safe 0 lets the concat list hold absolute paths. The protocol whitelist allows the
            // file and data protocols for the inputs. The movflags produce a fragmented MP4.
            var command = " -f concat -safe 0 -protocol_whitelist file,data -i \"" + listPath +
                          "\" -movflags frag_keyframe+empty_moov+default_base_moof " + audioEncoding + " " + videoEncoding;
            // When the target already exists, ffmpeg reads a copy of it rather than the file it is
            // overwriting. This keeps the old content readable while the new output is written to
            // the same path.
            if (File.Exists(filePath))
            {
                var temp = filePath.Replace(".mp4", ".copy.mp4");
                Task.Run(() =>
                {
                    File.Copy(filePath, temp, true);
                    // The copy must come before the blob in the list, because the concat demuxer
                    // joins entries in list order.
                    WriteTextToFile(listPath, "file '" + temp + "'\n" + listContent);
                    try
                    {
                        // Wait blocks this worker task until the continuation has run. Failures in
                        // RunFFMPEG or in the continuation surface as an AggregateException, which
                        // the catch below turns into a string callback.
                        RunFFMPEG(command, fullFileName).ContinueWith(task =>
                        {
                            // The temporary copy and the list file are only needed while ffmpeg
                            // runs, so both are deleted before the callback is invoked.
                            File.Delete(temp);
                            File.Delete(listPath);

                            callback.Invoke(task.Result.file);
                            return true;
                        }).Wait();
                    }
                    catch (AggregateException e)
                    {
                        callback.Invoke(e.Message);
                    }
                });
            }
            else
            {
                Task.Run(() =>
                {
                    // A new target may go into a folder that does not exist yet, so the folder is
                    // created before the list file is written into it.
                    CreateOrValidateFolder(targetFolder);
                    WriteTextToFile(listPath, listContent);
                    try
                    {
                        RunFFMPEG(command, fullFileName).ContinueWith(task =>
                        {
                            File.Delete(listPath);
                            callback.Invoke(task.Result.file);
                            return true;
                        }).Wait();
                    }
                    catch (AggregateException e)
                    {
                        callback.Invoke(e.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Reads mediaFullPath, color and timingInMs from the JSON. int.Parse throws on the
        /// caller's thread, before any task starts, if timingInMs is not an integer.
        /// </summary>
        public void GenerateGreenScreenVideoPreview_Async(string jsonString, Action<object> callback)
        {
            var jsonObj = getJsonObj(jsonString);
            var mediaFullPath = jsonObj["mediaFullPath"].ToString();
            var color = jsonObj["color"].ToString();
            var timingInMs = int.Parse(jsonObj["timingInMs"].ToString());

            GenerateGreenScreenVideoPreview(mediaFullPath, color, timingInMs, callback);
        }

        /// <summary>
        /// Renders a single PNG frame at timingInMs with the chroma key for color applied and
        /// caches it in TempFolder. A null callback means nothing is done. Otherwise the result
        /// always arrives through the callback: a cache hit, the checked ffmpeg result, or an
        /// FFMpegResult carrying an error.
        /// </summary>
        public void GenerateGreenScreenVideoPreview(string mediaFullPath, string color, int timingInMs,
            Action<object> callback)
        {
            if (callback == null) return;
            Task.Run((() =>
            {
                // The cache name encodes source, time and color. For example, clip.mp4 at 1500 ms
                // with color 00ff00 gives clip_ckp_1500_00ff00, with the color text used exactly
                // as given.
                var targetFileName = $"{Path.GetFileNameWithoutExtension(mediaFullPath)}_ckp_{timingInMs}_{color}";
                var fullTargetPath = Path.Combine(TempFolder, targetFileName + ".png");
                var result = new FFMpegResult();

                // A frame that was already rendered for the same source, time and color is
                // returned without running ffmpeg.
                if (File.Exists(fullTargetPath))
                {
                    result.file = fullTargetPath;
                    result.output = "File pre-existed";
                    result.exitCode = 0;
                    callback.Invoke(result);
                    return;
                }

                var tempFolder = TempFolder;
                var rendererKey = $"ChromaKeyPreview_{mediaFullPath}";
                // PrepareToCreateHighlight may rewrite the folder and file name through ref. When
                // it returns false, this method stops and sends no callback of its own.
                if (!PrepareToCreateHighlight(result, ref tempFolder, ref targetFileName, ".png", callback,
                    rendererKey))
                    return;

                var isSuccess = false;
                try
                {
                    // -ss comes before -i, so ffmpeg seeks in the input; the milliseconds become
                    // seconds, for example 1500 becomes 1.5. -an drops audio, and -frames:v 1
                    // stops after one output frame.
                    var argsString = $"-ss {timingInMs / 1000f} -hwaccel dxva2 -an -i \"{mediaFullPath}\" " +
                                     "-vf \"" + RichMediaComposition.GetChromaKeyedVideoChain(color, 0f) + "\"" +
                                     "  -frames:v 1";
                    ExternalMessage(argsString);

                    // Registers the render under rendererKey, and isSuccess records that it was
                    // registered so the catch block can remove it.
                    // RetainExistingPidForRendererOnUpdate decides the stored value when the key
                    // is already present.
                    m_objActiveRenders.AddOrUpdate(rendererKey, Guid.NewGuid(),
                        RetainExistingPidForRendererOnUpdate);
                    isSuccess = true;

                    // The output path is rebuilt from the values PrepareToCreateHighlight may have
                    // changed. tempFolder is concatenated directly, so it has to end with a
                    // separator.
                    fullTargetPath = tempFolder + targetFileName + ".png";
                    var t = RunFFMPEG(argsString, fullTargetPath);
                    Task.WaitAll(t);
                    // The key is removed right after the wait, and isSuccess is cleared so a later
                    // exception does not remove the key a second time.
                    m_objActiveRenders.TryRemove(rendererKey, out _);
                    isSuccess = false;

                    if (VERBOSE_MODE) Console.WriteLine(@"Done");
                    result = t.Result;
                    // If RunFFMPEG reports no file name but the PNG exists on disk, the known path
                    // is filled in before the result is checked.
                    if (result.file.Equals(string.Empty) && File.Exists(fullTargetPath))
                        result.file = fullTargetPath;

                    CheckFFmpegResultAndCallback(argsString, result, callback);
                }
                catch (Exception e)
                {
                    callback.Invoke(new FFMpegResult
                    {
                        error = $"Exception GenerateGreenScreenVideoPreview : {e}"
                    });

                    if (isSuccess)
                        m_objActiveRenders.TryRemove(rendererKey, out _);
                }
            }));
        }

        /// <summary>
        /// Reads the path, target, color, millisecond range and the two boolean flags from the
        /// JSON. bool.Parse and int.Parse throw synchronously on malformed values.
        /// </summary>
        public void GenerateTransparentWebmFromGreenScreenVideo_Async(string jsonString, Action<object> callback)
        {
            var jsonObj = getJsonObj(jsonString);
            var mediaFullPath = jsonObj["mediaFullPath"].ToString();
            var fullTargetPath = jsonObj["fullTargetPath"].ToString();
            var color = jsonObj["color"].ToString();
            var fromInMS = int.Parse(jsonObj["fromInMS"].ToString());
            var toInMS = int.Parse(jsonObj["toInMS"].ToString());
            var withAudio = bool.Parse(jsonObj["withAudio"].ToString());
            var withSecondaryOutputs = bool.Parse(jsonObj["withSecondaryOutputs"].ToString());

            GenerateTransparentWebmFromGreenScreenVideo(mediaFullPath, fullTargetPath, color, fromInMS, toInMS,
                withAudio,
                withSecondaryOutputs, callback);
        }

        /// <summary>
        /// Encodes the range fromInMS–toInMS of a green-screen video as chroma-keyed VP9 WebM. With
        /// withSecondaryOutputs, the filter graph gets two labelled outputs: vid1 feeds the WebM
        /// and vid2 feeds a GIF, and with audio the same run also writes an MP4. All outputs share
        /// the target's folder and base name.
        /// </summary>
        public void GenerateTransparentWebmFromGreenScreenVideo(string mediaFullPath, string fullTargetPath,
            string color, int fromInMS, int toInMS, bool withAudio, bool withSecondaryOutputs, Action<object> callback)
        {
            if (callback == null) return;
            Task.Run((() =>
            {
                // The key combines the media path with a hash of color and range.
                // string.GetHashCode gives equal values for equal text within one process, so
                // repeated requests for the same render share a key.
                var id = $"{color}_{fromInMS}_{toInMS}".GetHashCode();
                var rendererKey = $"ChromaKey_{mediaFullPath}_{id}";
                var result = new FFMpegResult();
                // The cache shortcut applies only to the plain WebM. With secondary outputs the
                // GIF and MP4 are not checked, so the job always runs.
                if (File.Exists(fullTargetPath) && withSecondaryOutputs == false)
                {
                    result.file = fullTargetPath;
                    result.output = "File pre-existed";
                    result.exitCode = 0;
                    callback.Invoke(result);
                    return;
                }

                var targetFolder = Path.GetDirectoryName(fullTargetPath);
                var targetBaseFileName = Path.GetFileNameWithoutExtension(fullTargetPath);
                if (!PrepareToCreateHighlight(result, ref targetFolder, ref targetBaseFileName, ".webm", callback,
                    rendererKey))
                    return;

                var isSuccess = false;
                try
                {
                    // Without labels the chain has a single unlabelled output, which needs no
                    // -map. With labels, each output must be mapped explicitly below.
                    string[] outputLabels = null;
                    if (withSecondaryOutputs)
                        outputLabels = new[] {"vid1", "vid2"};

                    // Both -ss and -to come before -i, so they trim the input; for example, 2000
                    // and 5000 ms give -ss 2 -to 5. The remaining options set the VP9 bitrate,
                    // quality, threading and speed.
                    var argsString =
                        $"-ss {fromInMS / 1000f} -to {toInMS / 1000f} -hwaccel dxva2 -i \"{mediaFullPath}\" " +
                        "-filter_complex \"" + RichMediaComposition.GetChromaKeyedVideoChain(color, 0f, 0.2f, outputLabels) +
                        "\" -c:v libvpx-vp9 -b:v 1400K -crf 23 -threads 4 -cpu-used 4 -deadline 1 -speed 2 -tile-columns 6 -frame-parallel 1 -auto-alt-ref 1 -lag-in-frames 4";

                    // With audio, the WebM gets Opus at 64k; without it, -an removes the audio
                    // streams.
                    if (withAudio)
                        argsString += @" -c:a libopus -b:a 64k";
                    else
                        argsString += " -an";
                    // -f webm fixes the container for the main output whatever its extension.
                    argsString += " -f webm";

                    var secondaryArgsString = "";
                    // Traced for withAudio: the WebM maps [vid1] and 0:a; the secondary part
                    // writes [vid2] to the .gif, then maps 0:a alone into the .mp4, so that MP4
                    // carries only audio. Each output's -map options come before its file name.
                    if (withSecondaryOutputs)
                    {
                        argsString += " -map [vid1]";
                        secondaryArgsString = " -map [vid2] -y \"" + targetFolder + targetBaseFileName + ".gif\"";
                        if (withAudio)
                        {
                            argsString += " -map 0:a";
                            // Audio is stream-copied only when the range starts at 0. For a later
                            // start, no codec is given, so ffmpeg's default audio encoder for MP4
                            // is used.
                            secondaryArgsString += " -map 0:a " + (fromInMS > 0 ? string.Empty : "-c:a copy") +
                                                   " \"" + targetFolder + targetBaseFileName + ".mp4\"";
                        }
                    }


                    ExternalMessage(argsString);
                    m_objActiveRenders.AddOrUpdate(rendererKey, Guid.NewGuid(),
                        RetainExistingPidForRendererOnUpdate);
                    isSuccess = true;
                    fullTargetPath = targetFolder + targetBaseFileName + ".webm";

                    // RunFFMPEG receives the main arguments, the WebM path and the secondary
                    // outputs string, which is empty when there are no extra outputs.
                    var job = RunFFMPEG(argsString, fullTargetPath, secondaryArgsString);
                    Task.WaitAll(job);
                    // The render is unregistered once the job has finished, whatever its result.
                    // CheckFFmpegResultAndCallback then decides what the callback reports.
                    m_objActiveRenders.TryRemove(rendererKey, out _);
                    isSuccess = false;

                    if (VERBOSE_MODE) Console.WriteLine(@"Done");
                    CheckFFmpegResultAndCallback(argsString, job.Result, callback);
                }
                catch (Exception e)
                {
                    callback.Invoke(new FFMpegResult
                    {
                        error = $"Exception GenerateTransparentWebmFromGreenScreenVideo : {e}"
                    });

                    if (isSuccess)
                        m_objActiveRenders.TryRemove(rendererKey, out _);
                }
            }));
        }

        /// <summary>
        /// Reads the waveform size, color and millisecond range from the JSON, parsing numbers with
        /// int.Parse.
        /// </summary>
        public void GenerateWaveform_Async(string jsonString, Action<object> callback)
        {
            var jsonObj = getJsonObj(jsonString);
            var mediaFullPath = jsonObj["mediaFullPath"].ToString();
            var width = int.Parse(jsonObj["width"].ToString());
            var height = int.Parse(jsonObj["height"].ToString());
            var color = jsonObj["color"].ToString();
            var fromInMS = int.Parse(jsonObj["fromInMS"].ToString());
            var toInMS = int.Parse(jsonObj["toInMS"].ToString());

            GenerateWaveform(mediaFullPath, width, height, color, fromInMS, toInMS, callback);
        }

        /// <summary>
        /// Draws a single PNG of the audio waveform for a time range and caches it in TempFolder.
        /// Unlike the chroma-key methods, it adds no entry to m_objActiveRenders.
        /// </summary>
        public void GenerateWaveform(string mediaFullPath, int width, int height, string color, int fromInMS,
            int toInMS, Action<object> callback)
        {
            if (callback == null) return;
            Task.Run((() =>
            {
                // The trailing _4 and the _wf4_ marker in the name are fixed parts of the cache
                // key. For example, song.mp3 from 0 to 10000 ms gives song_wf4_0_10000_<id>.png.
                var id = $"{width}_{height}_{color}_{fromInMS}_{toInMS}_4".GetHashCode();
                var targetFileName = $"{Path.GetFileNameWithoutExtension(mediaFullPath)}_wf4_{fromInMS}_{toInMS}_{id}";
                var fullTargetPath = Path.Combine(TempFolder, targetFileName + ".png");
                var result = new FFMpegResult();
                if (File.Exists(fullTargetPath))
                {
                    result.file = fullTargetPath;
                    result.output = "File pre-existed";
                    result.exitCode = 0;
                    callback.Invoke(result);
                    return;
                }

                var tempFolder = TempFolder;
                var rendererKey = $"Waveform_{mediaFullPath}_{id}";

                if (!PrepareToCreateHighlight(result, ref tempFolder, ref targetFileName, ".png", callback,
                    rendererKey)) return;

                try
                {
                    // -vn before -i drops the video input so only audio feeds the waveform chain,
                    // and -frames:v 1 stops after one image.
                    var argsString =
                        $"-ss {fromInMS / 1000f} -to {toInMS / 1000f} -hwaccel dxva2 -vn -i \"{mediaFullPath}\" " +
                        "-filter_complex \"" + RichMediaComposition.GetWaveformChain(width, height, color) +
                        "\" -frames:v 1";
                    ExternalMessage(argsString);
                    fullTargetPath = tempFolder + targetFileName + ".png";
                    // The output path is wrapped in quotes before RunFFMPEG receives it, so paths
                    // with spaces survive on the command line.
                    var t = RunFFMPEG(argsString, "\"" + fullTargetPath + "\"");
                    Task.WaitAll(t);
                    result = t.Result;
                    if (VERBOSE_MODE) Console.WriteLine(@"Done");
                    if (result.file.Equals(string.Empty) && File.Exists(fullTargetPath))
                        result.file = fullTargetPath;

                    CheckFFmpegResultAndCallback(argsString, result, callback);
                }
                catch (Exception e)
                {
                    callback.Invoke(new FFMpegResult
                    {
                        error = $"Exception GenerateWaveform : {e}"
                    });
                }
            }));
        }

        /// <summary>
        /// inputJsons is converted from the JSON value to a string array by ObjectToStringArray;
        /// the other values are read as in GenerateWaveform_Async.
        /// </summary>
        public void GenerateResponsiveWaveform_Async(string jsonString, Action<object> callback)
        {
            var jsonObj = getJsonObj(jsonString);
            var inputJsons = ObjectToStringArray(jsonObj["inputJsons"]);
            var mediaFullPath = jsonObj["mediaFullPath"].ToString();
            var width = int.Parse(jsonObj["width"].ToString());
            var height = int.Parse(jsonObj["height"].ToString());
            var color = jsonObj["color"].ToString();
            var fromInMS = int.Parse(jsonObj["fromInMS"].ToString());
            var toInMS = int.Parse(jsonObj["toInMS"].ToString());

            GenerateResponsiveWaveform(inputJsons, mediaFullPath, width, height, color, fromInMS, toInMS, callback);
        }

        /// <summary>
        /// Produces a waveform PNG from a full composition of inputJsons instead of a single file.
        /// RichMediaComposition generates the ffmpeg command, using waveform parameters that carry
        /// the size, color and extra arguments.
        /// </summary>
        public void GenerateResponsiveWaveform(string[] inputJsons, string mediaFullPath, int width, int height,
            string color, int fromInMS,
            int toInMS, Action<object> callback)
        {
            if (callback == null) return;
            Task.Run((() =>
            {
                // The id hashes the joined inputJsons with size and color. fromInMS and toInMS
                // appear only in the file name, and the renderer key uses the same Waveform_
                // prefix as GenerateWaveform.
                var id = $"{string.Join(",", inputJsons)}_{width}_{height}_{color}".GetHashCode();
                var targetFileName = $"{Path.GetFileNameWithoutExtension(mediaFullPath)}_wf5_{fromInMS}_{toInMS}_{id}";
                var fullTargetPath = Path.Combine(TempFolder, targetFileName + ".png");
                var result = new FFMpegResult();
                if (File.Exists(fullTargetPath))
                {
                    result.file = fullTargetPath;
                    result.output = "File pre-existed";
                    result.exitCode = 0;
                    callback.Invoke(result);
                    return;
                }

                var tempFolder = TempFolder;
                var rendererKey = $"Waveform_{mediaFullPath}_{id}";

                if (!PrepareToCreateHighlight(result, ref tempFolder, ref targetFileName, ".png", callback,
                    rendererKey)) return;

                try
                {
                    // responsiveWaveformMode selects waveform output in the composition. The
                    // prefix and suffix strings supply -hwaccel dxva2 -vn and -frames:v 1 for the
                    // generated command.
                    var waveformParams = new RichMediaComposition.ResponsiveWaveformParams
                    {
                        responsiveWaveformMode = true,
                        width = width,
                        height = height,
                        color = color,
                        cmdExtraArgsPrefix = " -hwaccel dxva2 -vn ",
                        cmdExtraArgsSuffix = " -frames:v 1"
                    };
                    // The composition receives the inputs and the waveform params.
                    // GenerateFFMpegCommand then builds the whole argument string that is passed
                    // to RunFFMPEG.
                    var composition = new RichMediaComposition(this, inputJsons, new string[0], "10x10", "10x10",
                        null, DEFAULT_BITRATE_FACTOR, 24, false, false, null, false, waveformParams);

                    var argsString = composition.GenerateFFMpegCommand();
                    ExternalMessage(argsString);
                    fullTargetPath = tempFolder + targetFileName + ".png";
                    var t = RunFFMPEG(argsString, "\"" + fullTargetPath + "\"");
                    Task.WaitAll(t);
                    result = t.Result;
                    if (VERBOSE_MODE) Console.WriteLine(@"Done");
                    if (result.file.Equals(string.Empty) && File.Exists(fullTargetPath))
                        result.file = fullTargetPath;

                    CheckFFmpegResultAndCallback(argsString, result, callback);
                }
                catch (Exception e)
                {
                    callback.Invoke(new FFMpegResult
                    {
                        error = $"Exception GenerateWaveform : {e}"
                    });
                }
            }));
        }

        /// <summary>
        /// Reads the video path, target name and thumbnail size from the JSON and returns the Guid
        /// string produced by CreateThumbnailAtlas.
        /// </summary>
        public string CreateThumbnailAtlas_Async(string jsonString, Action<object> callback)
        {
            var jsonObj = getJsonObj(jsonString);
            var videoFullPath = jsonObj["videoFullPath"].ToString();
            var targetFileName = jsonObj["targetFileName"].ToString();
            var thumbnailWidth = int.Parse(jsonObj["thumbnailWidth"].ToString());
            var thumbnailHeight = int.Parse(jsonObj["thumbnailHeight"].ToString());

            return CreateThumbnailAtlas(videoFullPath, targetFileName, thumbnailWidth, thumbnailHeight, callback);
        }

        /// <summary>
        /// Builds one PNG grid of keyframe thumbnails plus JSON metadata with the column count, row
        /// count and keyframe timestamps. The returned Guid string is created before the background
        /// work starts and is the value stored under rendererKey in m_objActiveRenders.
        /// </summary>
        public string CreateThumbnailAtlas(string videoFullPath, string targetFileName, int thumbnailWidth,
            int thumbnailHeight, Action<object> callback)
        {
            // Without a callback, no work starts and an empty string is returned instead of an id.
            if (callback == null) return string.Empty;
            var pid = Guid.NewGuid();
            Task.Run((() =>
            {
                var tempFolder = TempFolder;
                // This path uses the name as passed in, before PrepareToCreateHighlight can
                // rewrite targetFileName, and both the cache check and the ffmpeg output use it.
                var fullTargetPath = Path.Combine(TempFolder, targetFileName + ".png");
                var result = new FFMpegResult();
                var rendererKey = $"Atlas_{videoFullPath}_{thumbnailHeight}";

                if (!PrepareToCreateHighlight(result, ref tempFolder, ref targetFileName, ".png", callback,
                    rendererKey)) return;

                try
                {
                    m_objActiveRenders.AddOrUpdate(rendererKey, pid, RetainExistingPidForRendererOnUpdate);

                    // These options print the presentation time of each keyframe of the first
                    // video stream as bare CSV lines, with only errors logged.
                    var argsString =
                        "-loglevel error -skip_frame nokey -select_streams v:0 -show_entries frame=pkt_pts_time -print_format csv=print_section=0 \"" +
                        videoFullPath +
                        "\"";
                    // The keyframe listing is cached under an id derived from the video path's
                    // hash, so atlases of the same video at other sizes can reuse it.
                    var cmdId = $"KFTS_{videoFullPath.GetHashCode()}.txt";
                    GetCachedFFMPEGResult(argsString, cmdId, output =>
                    {
                        try
                        {
                            // The output is split on CRLF, and lines that float.TryParse rejects
                            // are dropped. For example, "0.000000\r\n2.002000\r\n" yields [0,
                            // 2.002]. Parsing follows the current culture.
                            var timestamps = output.Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries)
                                .Select(timestamp =>
                                    !float.TryParse(timestamp, out var ts)
                                        ? new {valid = false, ts}
                                        : new {valid = true, ts}
                                ).Where(timestamp => timestamp.valid)
                                .Select(
                                    timestamp => timestamp.ts);
                            var timestampsArray = timestamps.ToArray();

                            // CalculateIdealFactors chooses the grid shape from the thumbnail size
                            // and the number of keyframes, and the same columns and rows feed both
                            // the metadata and the tile filter.
                            var (columns, rows) =
                                CalculateIdealFactors(thumbnailWidth, thumbnailHeight, timestampsArray.Length);
                            var metaData = toJson(new
                            {
                                columns,
                                rows,
                                timestamps = timestampsArray,
                            });

                            // The cache check comes after the keyframe listing because the
                            // metadata is returned even when the image already exists.
                            if (File.Exists(fullTargetPath))
                            {
                                result.file = fullTargetPath;
                                result.metadata = metaData;
                                result.output = "File pre-existed";
                                result.exitCode = 0;
                                callback.Invoke(result);
                                return;
                            }

                            // -skip_frame nokey decodes only keyframes and -vsync 0 passes frames
                            // without duplicating or dropping them, so the tiles line up with the
                            // listed timestamps.
                            argsString = "-skip_frame nokey -an -hwaccel dxva2 -i \"" + videoFullPath + "\" -vf \"" +
                                         RichMediaComposition.GetThumbnailsTileChain(thumbnailHeight, columns, rows) +
                                         "\" -an -vsync 0";
                            ExternalMessage(argsString);

                            var t = RunFFMPEG(argsString, fullTargetPath);
                            Task.WaitAll(t);
                            // The key is removed here and again in finally; the second TryRemove
                            // does nothing once the key is gone.
                            m_objActiveRenders.TryRemove(rendererKey, out _);
                            result = t.Result;
                            result.metadata = metaData;
                            if (result.file.Equals(string.Empty) && File.Exists(fullTargetPath))
                                result.file = fullTargetPath;

                            CheckFFmpegResultAndCallback(argsString, result, callback);
                        }
                        catch (Exception e)
                        {
                            // Failures inside the listing callback reach the caller as a bare
                            // message string, not as an FFMpegResult.
                            callback.Invoke(e.Message);
                        }
                        finally
                        {
                            m_objActiveRenders.TryRemove(rendererKey, out _);
                        }
                    }, false, null, false, true);
                }
                catch (Exception e)
                {
                    // Handles failures raised while starting the cached listing, unregistering the
                    // render before reporting.
                    m_objActiveRenders.TryRemove(rendererKey, out _);
                    callback.Invoke(new FFMpegResult
                    {
                        error = $"Exception CreateThumbnailAtlas : {e}"
                    });
                }
            }));


            return pid.ToString();
        }

        /// <summary>
        /// Adapts the two-argument result to the six-argument callback by passing nulls; callback2
        /// is not used.
        /// </summary>
        public void CreateThumbnails_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            var jsonObj = getJsonObj(jsonString);
            var sourceVideoFullPath = jsonObj["sourceVideoFullPath"].ToString();
            var targetFolder = jsonObj["targetFolder"].ToString();
            var targetFileName = jsonObj["targetFileName"].ToString();
            var frequencyInSeconds = int.Parse(jsonObj["frequencyInSeconds"].ToString());
            var targetWidth = int.Parse(jsonObj["targetWidth"].ToString());

            CreateThumbnails(sourceVideoFullPath, targetFolder, targetFileName, frequencyInSeconds, targetWidth,
                (s1, s2) => callback(s1, s2, null, null, null, null));
        }

        /// <summary>
        /// Extracts an image every frequencyInSeconds seconds into targetFolder, using
        /// targetFileName as ffmpeg's output name. It reports (true, count) or (false, error text)
        /// and records the count in a text file for later calls.
        /// </summary>
        public void CreateThumbnails(string sourceVideoFullPath, string targetFolder, string targetFileName,
            int frequencyInSeconds, int targetWidth, Action<object, object> callback)
        {
            if (callback == null) return;
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        CreateOrValidateFolder(targetFolder);
                        var id =
                            $"{sourceVideoFullPath}_{targetFileName}_{frequencyInSeconds}_{targetWidth}".GetHashCode();
                        // The count file's name hashes source, name, frequency and width;
                        // targetFolder is concatenated directly and must end with a separator.
                        var tempFile = $"{targetFolder}thumbnails_{id}.txt";
                        try
                        {
                            //if result file exits then check the number of files you need to create using the results file -> if numToCreate<numThatExist -> skip running FFMPEG
                            var currInfo = new FileInfo(tempFile);
                            currInfo.Refresh();
                            // The cache is used only when the count file is non-empty and its
                            // count equals the number of files in targetFolder with
                            // targetFileName's extension; any file with that extension counts.
                            if (currInfo.Exists && currInfo.Length >= 1)
                            {
                                var numOfThumbnails = int.Parse(File.ReadAllText(tempFile));
                                var numThatExists = Directory.GetFiles(targetFolder)
                                    .Where(file => Path.GetExtension(file) == Path.GetExtension(targetFileName))
                                    .ToArray().Length;
                                if (numOfThumbnails == numThatExists)
                                {
                                    callback.Invoke(true, numThatExists);
                                    return;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure while reading the cache is only logged, and the thumbnails
                            // are generated again.
                            ExternalMessage("Failed loading result from cache " + e);
                        }

                        var fps = "1";
                        // At most one image per second: a frequency of 1 or less gives fps=1, and
                        // 5 gives fps=1/5.
                        if (frequencyInSeconds > 1) fps = "1/" + frequencyInSeconds;
                        // -t limits the input to frequency × 100 seconds, so at most about 100
                        // images are written; for example, 5 s gives -t 500. scale with -1 keeps
                        // the aspect ratio, and -y overwrites existing images.
                        var argsString =
                            $"-t {frequencyInSeconds * 100} " + GetVideoDecodingSnippet() +
                            $" -i \"{sourceVideoFullPath}\" " +
                            $"-filter:v \"fps={fps}:eof_action=pass, scale={targetWidth}:-1\" " +
                            $"-q:v 5 -y \"{targetFolder}{targetFileName}\"";

                        var t = RunFFMPEG(argsString);
                        Task.WaitAll(t);
                        if (VERBOSE_MODE) Console.WriteLine(@"Done");
                        // A non-null error from RunFFMPEG is passed to the callback with false,
                        // and no count file is written.
                        if (t.Result.error != null)
                        {
                            callback.Invoke(false, t.Result.error);
                            return;
                        }

                        // The reported count is every file in targetFolder whose extension matches
                        // targetFileName, not only those produced by this run.
                        var thumbnails = Directory.GetFiles(targetFolder)
                            .Where(file => Path.GetExtension(file) == Path.GetExtension(targetFileName)).ToArray();
                        var numThumbnails = thumbnails.Length;

                        callback.Invoke(true, numThumbnails);

                        // The count is stored so the next call with the same parameters can skip
                        // ffmpeg when the folder still holds that many files.
                        File.WriteAllText(tempFile, numThumbnails.ToString());
                    }
                    catch (Exception e)
                    {
                        callback.Invoke(false, $"Exception CreateThumbnails : {e}");
                    }
                });
            }
            catch (Exception e)
            {
                // Reached only if Task.Run itself throws; errors inside the task are reported by
                // the inner catch.
                callback.Invoke(false, $"Exception CreateThumbnails: {e}");
            }
        }

        /// <summary>
        /// Reads folder, fileName and base64 content from the JSON and adapts the two-value result
        /// to the six-argument callback; callback2 is not used.
        /// </summary>
        public void WriteLocalBinaryFile_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            var jsonObj = getJsonObj(jsonString);
            var folder = jsonObj["folder"].ToString();
            var fileName = jsonObj["fileName"].ToString();
            var content = jsonObj["content"].ToString();
            WriteLocalBinaryFile(folder, fileName, content, (s1, s2) => callback(s1, s2, null, null, null, null));
        }

        /// <summary>
        /// Decodes base64 content and writes the bytes to folder/fileName, replacing any existing
        /// file. It reports (true, "") on success or (false, message) on failure.
        /// </summary>
        public void WriteLocalBinaryFile(string folder, string fileName, string content, Action<object, object> callback)
        {
            if (callback == null) return;
            try
            {
                Task.Run(() =>
                {
                    // Kept outside the try so the error message can name the path when it has
                    // already been set.
                    var fullTargetPath = "";
                    try
                    {
                        CreateOrValidateFolder(folder);

                        fullTargetPath = Path.Combine(folder, fileName);
                        var bytesArray = Convert.FromBase64String(content);
                        File.WriteAllBytes(fullTargetPath, bytesArray);
                        callback(true, "");
                    }
                    catch (Exception e)
                    {
                        callback(false,
                            $"unexpected error when trying to write to '{fullTargetPath}' : {e}");
                    }
                });
            }
            catch (Exception e)
            {
                callback(false, "error: " + e.Message);
            }
        }

        public void WriteDataUriToMediaFile_Async(string folder, string fileName, string content, Action<object> callback)
        {
            WriteDataUriToMediaFile(folder, fileName, content, callback);
        }

        /// <summary>
        /// Saves a data URI as a file. Audio and video are written to a temporary file and then
        /// remuxed or re-encoded by ffmpeg into the target; other types are written directly. An
        /// existing target is returned without being overwritten, and an empty folder means
        /// TempFolder.
        /// </summary>
        public void WriteDataUriToMediaFile(string folder, string fileName, string content, Action<object> callback)
        {
            if (callback == null) return;
            try
            {
                Task.Run(() =>
                {
                    var fullTargetPath = string.Empty;
                    try
                    {
                        if (folder.Equals(string.Empty))
                            folder = TempFolder;
                        else
                            CreateOrValidateFolder(folder);

                        fullTargetPath = Path.Combine(folder, fileName);
                        if (File.Exists(fullTargetPath))
                        {
                            callback.Invoke(new FFMpegResult
                            {
                                file = fullTargetPath,
                                exitCode = 0
                            });
                            return;
                        }

                        // The text after the last comma is decoded as base64, and the text before
                        // the first comma is the header. Fewer than two parts raises an exception,
                        // which the catch reports as an error result.
                        var split = content.Split(new char[] {','});
                        if (split.Length < 2)
                            throw new Exception("invalid base64 string, missing some commas");
                        var bytesArray = Convert.FromBase64String(split.Last());

                        var meta = split.First();
                        // For "data:video/webm;base64,...", metaType is webm and fileType is
                        // video; metaType becomes the temporary file's extension so ffmpeg can
                        // recognise the input.
                        var metaType = GetRegExSubString(meta, new Regex("data:[^/]*\\/(?<type>[^;]*)"), "type");
                        var fileType = GetRegExSubString(meta, new Regex("data:(?<type>[^/]*)\\/([^;]*)"),
                            "type");
                        var argsString = string.Empty;
                        switch (fileType)
                        {
                            case "audio":
                                // Audio gets only movflags, so the output format follows the
                                // target's extension, while video is forced into fragmented MP4
                                // with the configured video encoding.
                                argsString = "-movflags frag_keyframe+faststart";
                                break;
                            case "video":
                                argsString = "-f mp4 -movflags frag_keyframe+empty_moov+default_base_moof " +
                                             GetVideoEncodingSnippet();
                                break;
                        }

                        if (!argsString.Equals(string.Empty))
                        {
                            File.WriteAllBytes(fullTargetPath + ".temp." + metaType, bytesArray);
                            argsString = " -i \"" + fullTargetPath + ".temp." + metaType + "\" " +
                                         argsString;
                            ExternalMessage(argsString);
                            var t = RunFFMPEG(argsString, "\"" + fullTargetPath + "\"");
                            Task.WaitAll(t);

                            if (VERBOSE_MODE) Console.WriteLine(@"Done");
                            // The temporary input is deleted once ffmpeg has finished, whether or
                            // not it succeeded, before the result is checked.
                            DeleteFile(fullTargetPath + ".temp." + metaType); //delete orig
                            CheckFFmpegResultAndCallback(argsString, t.Result, callback);
                        }
                        else
                        {
                            File.WriteAllBytes(fullTargetPath, bytesArray);
                            if (VERBOSE_MODE) Console.WriteLine(@"Done");
                            callback.Invoke(new FFMpegResult
                            {
                                file = fullTargetPath,
                                exitCode = 0
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        callback.Invoke(new FFMpegResult
                        {
                            error = $"unexpected error when trying to write to '{fullTargetPath}' : {e}"
                        });
                    }
                });
            }
            catch (Exception e)
            {
                callback.Invoke(new FFMpegResult
                {
                    error = e.Message
                });
            }
        }

        /// <summary>
        /// Reads pid from the JSON. Guid.Parse in StopRender throws FormatException on the caller's
        /// thread if it is not a valid Guid.
        /// </summary>
        public void StopRender_Async(string jsonString, Action<object> callback)
        {
            var jsonObj = getJsonObj(jsonString);
            var pid = jsonObj["pid"].ToString();
            StopRender(pid, callback);
        }

        /// <summary>
        /// Asks one running ffmpeg process to quit by writing q to its standard input, marks it
        /// cancelled and stores the callback on it. This method does not invoke the callback, and
        /// an unknown pid does nothing.
        /// </summary>
        public void StopRender(string pid, Action<object> callback)
        {
            var t = Guid.Parse(pid);

            if (m_objRunningProcesses.ContainsKey(t))
            {
                ExternalMessage("Send stop render to " + pid);
                var process = m_objRunningProcesses[t];
                process.process.StandardInput.WriteLine("q\n");
                process.isCancelled = true;
                process.cancellationCallback = callback;
                ExternalMessage("Stop render sent to " + pid);
            }
        }

        /// <summary>
        /// Reads isForce and forceDelayInMS from the JSON; parse errors throw before StopAllRenders
        /// starts.
        /// </summary>
        public void StopAllRenders_Async(string jsonString, Action<object> callback)
        {
            var jsonObj = getJsonObj(jsonString);
            var isForce = bool.Parse(jsonObj["isForce"].ToString());
            var forceDelayInMS = int.Parse(jsonObj["forceDelayInMS"].ToString());
            StopAllRenders(isForce, forceDelayInMS, callback);
        }

        /// <summary>
        /// Sends q to every running process, and with isForce waits forceDelayInMS and then kills
        /// whatever is still listed. As async void, it returns to its caller at the first await,
        /// and the caller cannot observe its exceptions; "Stopped" reaches the callback at the end.
        /// </summary>
        public async void StopAllRenders(bool isForce, int forceDelayInMS, Action<object> callback)
        {
            ExternalMessage($"Send stop render to {m_objRunningProcesses.Keys.Count} renders");
            foreach (var pid in m_objRunningProcesses.Keys)
            {
                var process = m_objRunningProcesses[pid];
                process.process.StandardInput.WriteLine("q\n");
                process.isCancelled = true;
            }

            ExternalMessage("Multi Stop render sent ");
            // Killing happens only when forced and processes remain, and the delay gives them time
            // to exit after q; a delay of zero or less skips waiting.
            if (isForce && m_objRunningProcesses.Keys.Count > 0)
            {
                if (forceDelayInMS > 0)
                    await Task.Delay(forceDelayInMS);
                ExternalMessage($"Send Kill render to {m_objRunningProcesses.Keys.Count} renders");
                foreach (var pid in m_objRunningProcesses.Keys)
                {
                    // A render that has exited during the delay may already be removed, or still
                    // be listed with its process disposed.
                    if (!m_objRunningProcesses.TryGetValue(pid, out var process)) continue;
                    process.isCancelled = true;
                    // Kill throws InvalidOperationException for a process that has already exited
                    // and Win32Exception when it cannot be terminated; both are ignored so the
                    // loop reaches every process.
                    try { process.process.Kill(); }
                    catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception) { }
                }

                ExternalMessage("Kill sent to renders");
            }

            callback("Stopped");
        }

        /// <summary>
        /// Reads p_strEncoder and applies it with SetEncoder. The callback receives an empty string
        /// on success, or the exception text if parsing or SetEncoder fails.
        /// </summary>
        public void SetEncoder_Async(string jsonString, Action<object> callback)
        {
            try
            {
                var jsonObj = getJsonObj(jsonString);
                var encoder = jsonObj["p_strEncoder"].ToString();
                SetEncoder(encoder);
                callback("");
            }
            catch (Exception e)
            {
                callback(e.ToString());
            }
        }

        #endregion
    }
}
