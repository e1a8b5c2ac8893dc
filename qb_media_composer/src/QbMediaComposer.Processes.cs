/*
 * Builds ffmpeg argument fragments for the configured encoder, runs ffmpeg, ffprobe and mp4info as
 * child processes, and pulls values out of their text output with regular expressions. Each runner
 * wraps a Process in a TaskCompletionSource that its Exited handler completes only after output
 * reading has begun and the process has flushed. Callers therefore await one result with the
 * collected output, exit code and any error tag. ffmpeg and ffprobe runs are registered by Guid in
 * m_objRunningProcesses, so cancellation state and a callback can be read on exit before the entry
 * is removed. While ffmpeg runs with an expected duration, each stderr line is checked for
 * progress and for configured runtime issues, and the encoder field selects both the codec
 * arguments and the patterns that classify a failed exit.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.FileIO;

namespace qb_media_composer
{
    public partial class QbMediaComposer
    {
        /// <summary>
        /// Any encoder value other than "nvidia" or "intel", including "sofware", takes the libx264
        /// branch. A positive bitrate caps the rate (nvidia, libx264) or sets it (intel). With no
        /// positive bitrate, libx264 switches from superfast/crf 26 to fast/crf 17.
        /// </summary>
        internal string GetVideoEncodingSnippet(float p_flBitrate = 8f)
        {
            // Rounding up means a fractional bitrate is never lowered: 7.2 becomes 8, giving
            // "-maxrate 8M" for nvidia. Even 0.1 becomes 1, so only values at or below zero drop
            // the rate argument.
            int roundedBitrate = (int)Math.Ceiling(p_flBitrate);
            switch (encoder)
            {
                case "nvidia":
                    return "-c:v h264_nvenc -bf 2 -rc vbr -preset:v p5 -tune hq -cq 28 " + (roundedBitrate > 0 ? $"-qmin 0 -maxrate {roundedBitrate}M " : "") + "-vsync 2";
                case "intel":
                    return "-c:v h264_qsv " + (roundedBitrate > 0 ? $"-b:v {roundedBitrate}M " : "") + "-look_ahead 1 -vsync 2";
                case "sofware":
                default:
                    return "-c:v libx264 " + (roundedBitrate > 0 ? $"-preset:v superfast -crf 26 -maxrate {roundedBitrate}M" : "-preset:v fast -crf 17") + " -vsync 2";
            }
        }

        /// <summary>
        /// For nvidia with a direct transcode, decoded frames stay in CUDA memory so the nvenc
        /// encoder can take them without a copy. Otherwise the h264_cuvid decoder is used. Every
        /// other encoder value uses dxva2 acceleration.
        /// </summary>
        internal string GetVideoDecodingSnippet(bool isDirectTranscode = false)
        {
            switch (encoder)
            {
                case "nvidia":
                    return isDirectTranscode ? "-hwaccel cuda -hwaccel_output_format cuda -extra_hw_frames 2" : "-c:v h264_cuvid";
                default:
                    return "-hwaccel dxva2";
            }
        }

        /// <summary>
        /// Copying the audio stream is chosen only for a plain concatenation. Otherwise the audio
        /// is re-encoded to AAC at 160 kbit/s.
        /// </summary>
        internal static string GetAudioEncodingSnippet(bool audioIsPlainConcat = false)
        {
            return audioIsPlainConcat ? "-c:a copy" : "-c:a aac -b:a 160k";
        }

        /// <summary>
        /// The pattern matches nvenc log lines showing the hardware encoder cannot be used at all.
        /// Null for other encoders means no check is made. The runners test it only when the exit
        /// code is nonzero, and before the temporary-failure pattern, so a line matching both
        /// counts as permanent.
        /// </summary>
        private Regex GetCheckForEncoderFailureByCurrentEncoder()
        {
            switch (encoder)
            {
                case "nvidia":
                    return new Regex(Regex.Escape("[") + "h264_nvenc @ [0-9a-f]*" + Regex.Escape("]") + " ((OpenEncodeSessionEx failed: unsupported device)|(No capable devices found)|(dl_fn->cuda_dl->cuInit" + Regex.Escape("(") + "0" + Regex.Escape(")") + " failed -> CUDA_ERROR_UNKNOWN: unknown error))");
                default:
                    return null;
            }
        }

        /// <summary>
        /// The pattern needs an nvenc line with out of memory or any cuInit failure, then a newline
        /// and the output-stream open error. The address must be exactly 16 hex digits here, while
        /// the permanent pattern accepts any length.
        /// </summary>
        private Regex GetCheckForEncoderTemporaryFailureByCurrentEncoder()
        {
            switch (encoder)
            {
                case "nvidia":
                    return new Regex(Regex.Escape("[") + "h264_nvenc @ [0-9a-f]{16}" + Regex.Escape("]") + " ((.*out of memory.*)|(dl_fn->cuda_dl->cuInit" + Regex.Escape("(") + "0" + Regex.Escape(")") + " failed ->.*))\\nError initializing output stream 0:0 -- Error while opening encoder for output stream #0:0");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs mp4info and blocks until it exits, then parses its JSON after replacing backticks
        /// with spaces. If parsing throws, mp4info runs once more, and a second failure propagates.
        /// For clip.mp4 with codecs avc1.64001f and mp4a.40.2 the result is video/mp4;
        /// codecs="avc1.64001f,mp4a.40.2".
        /// </summary>
        private string GetMimeType(string filePath)
        {
            Task<MP4InfoResult> tskMoovResult = RunMP4info("--fast --format json \"" + filePath + "\"");
            // WaitAll returns only once the Exited handler of RunMP4info has set the result.
            Task.WaitAll(new Task[] { tskMoovResult });
            MediaInfo movie;

            try {
        movie = RichMediaComposition.ReadToObject<MediaInfo>(tskMoovResult.Result.output.Replace('`',' '));
            }
            catch (System.Exception)
            {
                tskMoovResult = RunMP4info("--fast --format json \"" + filePath + "\"");
                Task.WaitAll(new Task[] { tskMoovResult });
                movie = RichMediaComposition.ReadToObject<MediaInfo>(tskMoovResult.Result.output.Replace('`',' '));
            }
            // Only fragmented MP4 files are accepted. A parse that yields null, or no movie
            // section, raises the same exception.
            if (movie == null || movie.movie == null || movie.movie.fragments == false)
            {
                throw new System.Exception("File isn't fragmented");
            }
            List<MediaTrackInfo> tracks = movie.tracks.ToList<MediaTrackInfo> ();
            // A single Video track is enough for the "video" type. Otherwise the whole file is
            // labelled audio.
            string type = tracks.Any (track => track.type == "Video") ? "video" : "audio";
            // The extension is the text after the last dot. A path without a dot yields the whole
            // path.
            string extension = filePath.Split (new char[] { '.' }).Last ();
            string codecs = string.Join (",", tracks.Select (track => {
                return string.Join (",", track.sample_descriptions.Where (trackSampleDescription => trackSampleDescription.codecs_string != null).Select (trackSampleDescription => trackSampleDescription.codecs_string));
            }));
            return type + "/" + extension + "; codecs=\"" + codecs + "\"";
        }

        /// <summary>
        /// Walks all matches in order and keeps the first successful value for each group name, so
        /// later matches only fill in groups still missing. For example, hours found only in match
        /// 1 and seconds only in match 2 both end up in the dictionary. Groups that never succeed
        /// are absent, which is why callers check ContainsKey.
        /// </summary>
        private static Dictionary<string,string> GetRegExMultiSubString(string toQuery, Regex regex, string[] captureGroupNames)
        {
            List<Match> matches = new List<Match>(regex.Matches(toQuery).Cast<Match>());
            List<string> captureGroups = captureGroupNames.ToList();
            Dictionary<string,string> dic = new Dictionary<string,string>();
            matches.ForEach(match => {
                captureGroups.ForEach(groupName => {
                    if(match.Groups[groupName].Success && !dic.ContainsKey(groupName))
                    {
                        dic[groupName] = match.Groups[groupName].Value;
                    }
                });
            });
            return dic;
        }

        /// <summary>
        /// Returns one dictionary per match that has at least one of the named groups, holding only
        /// the groups that succeeded in that match. Matches where none of the groups succeeded are
        /// dropped.
        /// </summary>
        private List<Dictionary<string,string>> GetRegExCaptureGroupsAsDictionaries(string toQuery, Regex regex, params string[] captureGroupNames)
        {
            List<Match> matches = new List<Match>(regex.Matches(toQuery).Cast<Match>())
            .Where(match => captureGroupNames.Any(groupName => match.Groups[groupName].Success)).ToList();
            return matches.Select(match =>
            {
                        Dictionary<string,string> dic = new Dictionary<string,string>();
                        // Select is lazy, so Count() enumerates it; that makes the lambda run and
                        // fill dic before it is returned.
                        int count = captureGroupNames.Select(groupName =>
                            {
                                if(match.Groups[groupName].Success)
                                {
                                    dic[groupName] = match.Groups[groupName].Value;
                                    return true;
                                }
                                return false;
                            }
                        ).Count();
                        return dic;
            }).ToList();
        }

        /// <summary>
        /// Returns the named group's value from the first match where it succeeded, or null when
        /// none did.
        /// </summary>
        private static string GetRegExSubString(string toQuery, Regex regex, string captureGroupName)
        {
            List<Match> matches = new List<Match>(regex.Matches(toQuery).Cast<Match>())
            .Where(match => match.Groups[captureGroupName].Success).ToList();
            return matches.Select(match => match.Groups[captureGroupName].Value).FirstOrDefault();
        }

        /// <summary>
        /// Returns every successful value of the group in match order, or an empty list when none.
        /// </summary>
        private List<string> GetRegExSubStringAllMatches(string toQuery, Regex regex, string captureGroupName)
        {
            List<Match> matches = new List<Match>(regex.Matches(toQuery).Cast<Match>())
            .Where(match => match.Groups[captureGroupName].Success).ToList();
            return matches.Select(match => match.Groups[captureGroupName].Value).ToList();
        }

        /// <summary>
        /// Returns the first "Duration: HH:MM:SS.fff," found in ffmpeg output as whole
        /// milliseconds, or 0 if none is present. For example 00:01:02.50 gives 60000 + 2500 =
        /// 62500 ms. float.Parse uses the current culture, which the constructor sets to one with
        /// a decimal point.
        /// </summary>
        private static int GetDurationFromFFMpegOutput(string output)
        {
            // The seconds group takes two digits with an optional fraction of up to three digits,
            // and the trailing comma must follow. The largest two-digit hour value, 99, gives
            // 356400000 ms, which still fits an int.
            Regex durationRegex = new Regex(@"Duration:\s+(?<hours>\d{2}):(?<minutes>\d{2}):(?<seconds>\d{2}(\.?\d{0,3}?)?),");
            List<Match> matches = new List<Match>(durationRegex.Matches(output).Cast<Match>())
            .Where(match => match.Groups["hours"].Success && match.Groups["minutes"].Success && match.Groups["seconds"].Success).ToList();
            // The cast truncates, so 02.9999 is not possible but 02.999 gives 2999 ms.
            return matches.Select(match => int.Parse(match.Groups["hours"].Value) * 3600000 + int.Parse(match.Groups["minutes"].Value) * 60000 + (int)(float.Parse(match.Groups["seconds"].Value) * 1000))
            .FirstOrDefault();
        }

        /// <summary>
        /// Matches stream listing lines of input 0, such as "Stream #0:1[0x101](eng): Audio: aac".
        /// The bracket and parenthesis parts are optional. Audio streams of other inputs are not
        /// counted.
        /// </summary>
        private static bool GetHasAudioFromFFMpegOutput(string output)
        {
            Regex durationRegex = new Regex(@"Stream #0:\d+(" + Regex.Escape("[") + ".*" + Regex.Escape("]") + ")?(" + Regex.Escape("(") + ".*" + Regex.Escape(")") + ")?: Audio:");
            return durationRegex.IsMatch(output);
        }

        /// <summary>
        /// ffmpeg prints this phrase when it finished without writing any data to the output.
        /// </summary>
        private static bool GetHasNoOutputInFFMpegResult(string cliOutput)
        {
            Regex durationRegex = new Regex(@"Output file is empty");
            return durationRegex.IsMatch(cliOutput);
        }

        /// <summary>
        /// Remuxes without re-encoding into MPEG-TS. The same filename string is the input,
        /// resolved against the ffmpeg working directory when relative, and is appended directly to
        /// TempFolder for the output. TempFolder must therefore end with a separator.
        /// </summary>
        private Task<FFMpegResult> RunConversionToIntermediate(string filename)
        {
            string command = "-safe 0 -i " + QuoteCommandLineArgument(filename) + " -c copy -f mpegts ";
            return RunFFMPEG(command, "\"" + TempFolder + filename + ".ts\"");
        }

        /// <summary>
        /// Uses a fresh Guid and no expected duration, so progress and issue checks are skipped and
        /// the process runs at normal priority.
        /// </summary>
        private Task<FFMpegResult> RunFFMPEG(string command, string outputFileName = "", string commandSuffix = "", bool separateOutput = false)
        {
            Guid pid = Guid.NewGuid();
            return RunFFMPEG(command, pid, outputFileName, commandSuffix, separateOutput);
        }

        /// <summary>
        /// The returned task never faults: setup exceptions and encoder failures are reported in
        /// result.error. The pid names the per-run log file, keys the running-process entry used
        /// for cancellation, and tags progress callbacks. A positive expectedDuration enables
        /// per-line progress and issue evaluation on stderr.
        /// </summary>
        private Task<FFMpegResult> RunFFMPEG(string command, Guid pid, string outputFileName = "", string commandSuffix = "", bool separateOutput = false, float expectedDuration = 0, bool isLowPriority = false)
        {
            TaskCompletionSource<FFMpegResult> tcs = new TaskCompletionSource<FFMpegResult>();
            Process process = new Process();
            System.Threading.ManualResetEventSlim readingBegun = new System.Threading.ManualResetEventSlim();
            FFMpegResult result = new FFMpegResult { output = string.Empty, error = null };
            Dictionary<string, int> dicLogLineIssueCounter = new Dictionary<string, int>();
            try
            {
                string finalPath = getFFMpegPath();
                // The output is quoted if it is not already, and placed after -y so an existing
                // file is overwritten without a prompt. The Exited handler later reads paths back
                // from the -y "..." form, which relies on this quoting.
                if (!outputFileName.Equals(""))
                {
                    if (!outputFileName.StartsWith("\"")) outputFileName = "\"" + outputFileName + "\"";
                    command = command + " -y " + outputFileName;
                }
                // The suffix is appended with no separator, so it must bring its own leading
                // space.
                if (!commandSuffix.Equals(""))
                {
                    command += commandSuffix;
                }
                ExternalMessage(finalPath + " -hide_banner " + command);
                ProcessStartInfo startInfo = new ProcessStartInfo(finalPath, "-hide_banner " + command);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardInput = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Relative input and output paths resolve against this directory.
                startInfo.WorkingDirectory = FFMPEG_WORKING_DIR_PATH != null ? FFMPEG_WORKING_DIR_PATH : Path.Combine(APP_PATH, "plugins");
                string logFileName = Path.Combine(TempFolder, string.Format(@"render_{0}.log", pid));
                // FFREPORT makes ffmpeg also write a report at level 32 to a per-run file named by
                // pid; the path uses forward slashes. It is used only when nothing arrived on the
                // pipes, and is deleted afterwards.
                startInfo.EnvironmentVariables.Add("FFREPORT", "file='" + logFileName.Replace("\\", "/") + "':level=32");
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;

                // Each received line is appended with CRLF. The null Data sent at end of stream
                // adds one empty line.
                process.OutputDataReceived += (s, e) =>
                {
                    // With separateOutput, stdout goes to its own field, while stderr always goes
                    // to output.
                    if (separateOutput)
                    {
                        result.separateOutput += e.Data + "\r\n";
                        return;
                    }
                    // The lock on tcs is needed because the stdout and stderr events arrive on
                    // different threads and both append to result.output.
                    lock (tcs) result.output += e.Data + "\r\n";
                };

                process.ErrorDataReceived += (s, e) =>
                {
                    lock (tcs) result.output += e.Data + "\r\n";
                    // Exceptions from either check are only logged, so one odd line cannot stop
                    // stderr from being read.
                    if (!string.IsNullOrEmpty(e.Data) && expectedDuration > 0)
                    {
                        try
                        {
                            EvalAndNotifyOnRenderProgress(e.Data, expectedDuration, pid);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("EvalAndNotifyOnRenderProgressError: " + ex);
                        }
                        try
                        {
                            // This check may set result.error and stop the render once an issue
                            // has repeated often enough.
                            EvalAndNotifyOnRenderIssue(dicLogLineIssueCounter, ref result, e.Data, pid);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("EvalAndNotifyOnRenderIssue: " + ex);
                        }
                    }
                };

                process.Exited += (sender, args) =>
                {
                    // Exited can be raised before the output is being read, and before all of it
                    // has been read: this waits for reading to begin, then for the end of the output.
                    readingBegun.Wait();
                    process.WaitForExit();
                    try
                    {
                        // When the pipes delivered nothing, the FFREPORT log's text is used
                        // instead. The log is deleted either way, and file errors are logged, not
                        // thrown.
                        if (result.output.Trim() == string.Empty)
                        {
                            result.output += File.ReadAllText(logFileName);
                        }
                        File.Delete(logFileName);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: " + ex);
                    }
                    if (result.output != string.Empty) SendFFmpegLog(result.output);
                    Console.WriteLine(@"Process exited");
                    // Output paths come from "Output #n, ..., to 'path':" lines, minus
                    // %-templates, plus every file the segment muxer opened. The list is
                    // de-duplicated and joined with MULTIPLE_OUTPUTS_SEPARATOR.
                    List<string> potentialOutputs = GetRegExSubStringAllMatches(result.output, new Regex(@"Output #\d+, .*, to '(?<outputPath>.*)':"), "outputPath");
                    List<string> potentialSegments = GetRegExSubStringAllMatches(result.output, new Regex(Regex.Escape("[") + @"segment @ [0-9a-f]*" + Regex.Escape("]") + @" Opening '(?<segmentPath>.*)' for writing"), "segmentPath");
                    List<string> files = potentialOutputs.Where(file => !file.Contains("%")).Concat(potentialSegments).Distinct().ToList();
                    result.file = string.Join(MULTIPLE_OUTPUTS_SEPARATOR, files);
                    // If any recovered path contains non-ASCII characters, the paths passed after
                    // -y in the command are used as written. This happens only when the two counts
                    // match, so each file maps to one argument: one accented output and one -y
                    // argument means the command's string wins.
                    Regex asciiRegex = new Regex(@"[^\x00-\x7F]+");
                    if (asciiRegex.IsMatch(result.file))
                    {
                        List<string> correctAsciiFiles = GetRegExSubStringAllMatches(command, new Regex(@"-y ""(?<output>[^""]*)"""), "output");
                        if(files.Count == correctAsciiFiles.Count)
                        {
                            result.file = string.Join(MULTIPLE_OUTPUTS_SEPARATOR, correctAsciiFiles);
                        }
                    }
                    Action<object> extraCallback = null;
                    // Cancellation flag and callback are read here, before the entry is removed
                    // below.
                    if (m_objRunningProcesses.ContainsKey(pid))
                    {
                        result.isCancelled = m_objRunningProcesses[pid].isCancelled;
                        extraCallback = m_objRunningProcesses[pid].cancellationCallback;
                    }
                    result.exitCode = process.ExitCode;
                    Regex checkForEncoderFailureByCurrentEncoder = GetCheckForEncoderFailureByCurrentEncoder();
                    // Classification happens only on a nonzero exit and may overwrite an error set
                    // by the issue check. When neither pattern matches, result.error keeps its
                    // earlier value.
                    if (process.ExitCode != 0 && checkForEncoderFailureByCurrentEncoder != null &&  checkForEncoderFailureByCurrentEncoder.IsMatch(result.output))
                    {
                        result.error = "hardware-encoder-failure";
                    } else
                    {
                        Regex checkForEncoderTemporaryFailureByCurrentEncoder = GetCheckForEncoderTemporaryFailureByCurrentEncoder();
                        if (process.ExitCode != 0 && checkForEncoderTemporaryFailureByCurrentEncoder != null && checkForEncoderTemporaryFailureByCurrentEncoder.IsMatch(result.output))
                        {
                            result.error = "hardware-encoder-temp-failure";
                        }
                    }
                    tcs.SetResult(result);
                    if (process != null)
                    {
                        process.Dispose();
                    }
                    m_objRunningProcesses.TryRemove(pid, out _);
                    if(extraCallback != null)
                    {
                        // The callback runs on the thread pool with "cancelled", after the result
                        // is set and the entry is gone.
                        Task.Run(() => extraCallback.Invoke("cancelled"));
                    }
                };
                // The process is registered before Start, so that the Exited handler of even a
                // very short run finds its entry and removes it.
                m_objRunningProcesses.TryAdd(pid,new StatefulProcess{ process=process,pid=pid,isCancelled = false});
                process.Start();
                // PriorityClass can only be set on a started process, hence after Start.
                if (isLowPriority)
                {
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // This releases the Exited handler, which blocks on readingBegun until both async
                // reads have begun.
                readingBegun.Set();
            }
            catch (Exception e)
            {
                // Any setup failure, such as a missing executable, completes the task with the
                // message instead of faulting it. The registration is then undone.
                result.error = e.Message;
                ExternalMessage("FFmpeg exception caught: " + e.Message + " command: " + command);
                tcs.SetResult(result);
                if (process != null)
                {
                    process.Dispose();
                }
                m_objRunningProcesses.TryRemove(pid, out _);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Uses a fresh Guid so the run can still be tracked and cancelled through
        /// m_objRunningProcesses.
        /// </summary>
        private Task<FFMpegResult> RunFFProbe(string command, bool separateOutput = false, bool isLowPriority = false)
        {
            Guid pid = Guid.NewGuid();
            return RunFFProbe(command, pid, separateOutput, isLowPriority);
        }

        /// <summary>
        /// Follows the same lifecycle as RunFFMPEG, but has no output-file argument, no FFREPORT
        /// log, no progress or issue checks and no output-path recovery. The encoder failure
        /// patterns are still applied to the probe output.
        /// </summary>
        private Task<FFMpegResult> RunFFProbe(string command, Guid pid, bool separateOutput = false, bool isLowPriority = false)
        {
            TaskCompletionSource<FFMpegResult> tcs = new TaskCompletionSource<FFMpegResult>();
            Process process = new Process();
            System.Threading.ManualResetEventSlim readingBegun = new System.Threading.ManualResetEventSlim();
            FFMpegResult result = new FFMpegResult { output = string.Empty, error = null };
            try
            {
                string finalPath = getFFProbePath();
                ExternalMessage(finalPath + " -hide_banner " + command);
                ProcessStartInfo startInfo = new ProcessStartInfo(finalPath, "-hide_banner " + command);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardInput = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.WorkingDirectory = FFMPEG_WORKING_DIR_PATH != null ? FFMPEG_WORKING_DIR_PATH : Path.Combine(APP_PATH, "plugins");
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;

                process.OutputDataReceived += (s, e) =>
                {
                    if (separateOutput)
                    {
                        result.separateOutput += e.Data + "\r\n";
                        return;
                    }
                    lock (tcs) result.output += e.Data + "\r\n";
                };

                process.ErrorDataReceived += (s, e) =>
                {
                    lock (tcs) result.output += e.Data + "\r\n";
                };

                // The handler is async. When nothing was captured it waits half a second, then
                // continues with whatever has been appended by then.
                process.Exited += async (sender, args) =>
                {
                    readingBegun.Wait();
                    process.WaitForExit();
                    try
                    {
                        if (result.output.Trim() == string.Empty)
                        {
                            await Task.Delay(500);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: " + ex);
                    }
                    if (result.output != string.Empty) SendFFmpegLog(result.output);
                    Console.WriteLine(@"Process exited");
                    Action<object> extraCallback = null;
                    if (m_objRunningProcesses.ContainsKey(pid))
                    {
                        result.isCancelled = m_objRunningProcesses[pid].isCancelled;
                        extraCallback = m_objRunningProcesses[pid].cancellationCallback;
                    }
                    result.exitCode = process.ExitCode;
                    Regex checkForEncoderFailureByCurrentEncoder = GetCheckForEncoderFailureByCurrentEncoder();
                    if (process.ExitCode != 0 && checkForEncoderFailureByCurrentEncoder != null && checkForEncoderFailureByCurrentEncoder.IsMatch(result.output))
                    {
                        result.error = "hardware-encoder-failure";
                    }
                    else
                    {
                        Regex checkForEncoderTemporaryFailureByCurrentEncoder = GetCheckForEncoderTemporaryFailureByCurrentEncoder();
                        if (process.ExitCode != 0 && checkForEncoderTemporaryFailureByCurrentEncoder != null && checkForEncoderTemporaryFailureByCurrentEncoder.IsMatch(result.output))
                        {
                            result.error = "hardware-encoder-temp-failure";
                        }
                    }
                    tcs.SetResult(result);
                    if (process != null)
                    {
                        process.Dispose();
                    }
                    m_objRunningProcesses.TryRemove(pid, out _);
                    if(extraCallback != null)
                    {
                        Task.Run(() => extraCallback.Invoke("cancelled"));
                    }
                };
                m_objRunningProcesses.TryAdd(pid, new StatefulProcess { process = process,pid=pid,isCancelled=false });
                process.Start();
                if (isLowPriority)
                {
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                readingBegun.Set();
            }
            catch (Exception e)
            {
                result.error = e.Message;
                ExternalMessage("FFmpeg exception caught: " + e.Message + " command: " + command);
                tcs.SetResult(result);
                if (process != null)
                {
                    process.Dispose();
                }
                m_objRunningProcesses.TryRemove(pid, out _);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Runs mp4info from the plugins folder, or from EDITOR_RESOURCES_PATH when FROM_ELECTRON
        /// is set. Unlike the other runners, it is not registered in m_objRunningProcesses. stdout
        /// and stderr fill separate fields, so the handlers need no shared lock.
        /// </summary>
        private Task<MP4InfoResult> RunMP4info(string command)
        {
            TaskCompletionSource<MP4InfoResult> tcs = new TaskCompletionSource<MP4InfoResult>();
            Process process = new Process();
            System.Threading.ManualResetEventSlim readingBegun = new System.Threading.ManualResetEventSlim();
            MP4InfoResult result = new MP4InfoResult { output = string.Empty, errorOutput = string.Empty };
            try
            {
                string finalPath = Path.Combine(APP_PATH, "plugins", "mp4info.exe");
                if (FROM_ELECTRON)
                {
                    finalPath = Path.Combine(EDITOR_RESOURCES_PATH, "mp4info.exe");
                }
                ExternalMessage(finalPath + command);
                ProcessStartInfo startInfo = new ProcessStartInfo(finalPath, command);
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardInput = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;

                process.OutputDataReceived += (s, e) => { result.output += e.Data + "\r\n"; };

                process.ErrorDataReceived += (s, e) => { result.errorOutput += e.Data + "\r\n"; };

                process.Exited += (sender, args) =>
                {
                    readingBegun.Wait();
                    process.WaitForExit();
                    Console.WriteLine(@"Process exited");
                    if (!string.IsNullOrEmpty(result.output)) SendFFmpegLog(result.output);
                    if (!string.IsNullOrEmpty(result.errorOutput)) SendFFmpegLog(result.errorOutput);
                    tcs.SetResult(result);
                    if (process != null)
                    {
                        process.Dispose();
                    }
                };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                readingBegun.Set();
            }
            catch (Exception e)
            {
                // A start failure completes the task with the message and empty output, which
                // makes the JSON parse in GetMimeType fail.
                result.error = e.Message;
                tcs.SetResult(result);
                if (process != null)
                {
                    process.Dispose();
                }
            }
            return tcs.Task;
        }

        /// <summary>
        /// Zero-pads by adding 1000 and dropping the first digit: minute 7 gives 1007 and 1008, so
        /// the name is part_007_008.mp4. The three-digit pattern holds for minutes 0 through 998.
        /// </summary>
        private string GetPartNameForMinute(int minute)
        {
            string firstMinute = (1000 + minute).ToString().Substring(1);
            string secondMinute = (1001 + minute).ToString().Substring(1);
            return "part_" + firstMinute + "_" + secondMinute + ".mp4";
        }

        /// <summary>
        /// Reads the time= field of an ffmpeg stats line and reports progress as a ratio, not a
        /// percentage. With time=00:00:30.00 and 120 s expected, the value is 30/120 = 0.25. A time
        /// of N/A gives no groups, so nothing is reported.
        /// </summary>
        private void EvalAndNotifyOnRenderProgress(string logLine, float totalExpectedDurationInSeconds, Guid guid)
        {
            // The pattern accepts both size= and the Lsize= of the final stats line.
            Dictionary<string, string> dicCapturedTimings = GetRegExMultiSubString(logLine, new Regex(@"frame= {0,5}(?<frame>\d+) fps= {0,3}[\d\.]+ q= {0,3}[\d\.]+ L?size=(( {0,8}\d*kB)|(N/A)) time=(((?<hours>\d{2}):(?<minutes>\d{2}):(?<seconds>\d{2}\.\d{2}))|(N/A))"),new[] { "hours", "minutes", "seconds" });
            if (dicCapturedTimings != null && dicCapturedTimings.ContainsKey("hours") && dicCapturedTimings.ContainsKey("minutes") && dicCapturedTimings.ContainsKey("seconds")) {
                float totalProcessedDurationInSeconds = 0;
                totalProcessedDurationInSeconds += float.Parse(dicCapturedTimings["seconds"]);
                totalProcessedDurationInSeconds += int.Parse(dicCapturedTimings["minutes"]) * 60f;
                totalProcessedDurationInSeconds += int.Parse(dicCapturedTimings["hours"]) * 3600f;
                var renderProcessProgressPercent = totalProcessedDurationInSeconds / totalExpectedDurationInSeconds;
                if(OnFFmpegRenderProgress != null)
                {
                    // Each subscriber is started separately with BeginInvoke, so a slow listener
                    // does not hold up reading of ffmpeg's stderr.
                    foreach (Action<object,object> singleCallback in OnFFmpegRenderProgress.GetInvocationList())
                    {
                        singleCallback.BeginInvoke(guid.ToString(), renderProcessProgressPercent, new AsyncCallback(singleCallback.EndInvoke), null);
                    }
                }
            }
        }

        /// <summary>
        /// Counts matching lines per descriptor key for this run. When a count reaches the
        /// descriptor's threshold exactly, the error is set once and the render with this pid is
        /// stopped; further matches do nothing. With a threshold of 3, the third matching line
        /// triggers it.
        /// </summary>
        private void EvalAndNotifyOnRenderIssue(Dictionary<string, int> dicLogLineIssueCounter, ref FFMpegResult result, string logLine, Guid pid)
        {
            foreach (FFMpegRuntimeIssueDescriptor descr in runtimeIssueDescriptors)
            {
                if (descr.discriminator.IsMatch(logLine))
                {
                    if (!dicLogLineIssueCounter.ContainsKey(descr.key))
                    {
                        dicLogLineIssueCounter.Add(descr.key, 0);
                    }
                    dicLogLineIssueCounter[descr.key] = dicLogLineIssueCounter[descr.key] + 1;
                    if (dicLogLineIssueCounter[descr.key] == descr.threshold)
                    {
                        // The stream number comes from the first streamMatcher match in the output
                        // collected so far, or -1 when it does not match.
                        if (descr.streamMatcher.IsMatch(result.output))
                        {
                            var streamNumber = descr.streamMatcher.Match(result.output).Groups["stream"].Value;
                            result.error = "log-eval-error:" + descr.key+":"+ streamNumber;
                        } else
                        {
                            result.error = "log-eval-error:" + descr.key + ":-1";
                        }
                        StopRender(pid.ToString(), response => ExternalMessage("Render stopped by EvalAndNotifyOnRenderIssue " + response));
                    }
                }
            }
        }

        /// <summary>Raises OnTimedEvent every second once the event has a listener.</summary>
        private readonly Timer timedEventTimer = new Timer(1000);

        /// <summary>
        /// Adds a handler that forwards each event argument to callback2 as "timed event " plus the
        /// argument, with five nulls. It then starts the timer. Each call adds another handler, so
        /// after two calls every event reaches callback2 twice.
        /// </summary>
        public void ListenToTimedEvent_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2)
        {
            OnTimedEvent += (p1) => callback2("timed event " + p1, null, null, null, null, null);
            timedEventTimer.Start();
        }
    }
}
