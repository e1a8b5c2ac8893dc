/*
 * Checks the internal rules of QbMediaComposer. Most tests call its private members through
 * Private.Call with argument arrays; the rest run jobs through Host. The rules covered are
 * refusing a second render on a busy renderer instance, answering durations from a cache file,
 * reading ffmpeg duration and progress lines, counting decode issues up to a threshold, and
 * detecting a hardware encoder failure and re-rendering in software. Table-driven theories cover
 * the thumbnail grid, fraction parsing, trim offset choice and command-line quoting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using qb_media_composer;
using Xunit;

namespace Tests
{
    /// <summary>The rules the jobs rest on: renderer exclusion, the result cache, ffmpeg output parsing, the encoder fallback and the small calculations.</summary>
    public class RuleTests
    {
        static QbMediaComposer.FFMpegResult Run(QbMediaComposer composer, string command)
        {
            // Runs the private RunFFMPEG with the given command, two empty strings and false, and
            // blocks on the task's Result.
            return ((Task<QbMediaComposer.FFMpegResult>)Private.Call(composer, "RunFFMPEG", command, "", "", false)).Result;
        }

        [Fact]
        public void PrepareToCreateHighlight_RefusesARendererAlreadyRunning()
        {
            // A 40 s clip at 640x480 keeps the first downscale running long enough for the second
            // request to arrive.
            string video = Media.Make("long.mp4", "-f lavfi -i testsrc=s=640x480:r=25:d=40 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");
            string folder = Media.NewFolder("same_renderer");
            // A separate instance ensures that only this test's renders are registered on it.
            string instance = Host.NewInstance("renderer");
            Calls messages = Host.InvokeMethod("ListenToSendMessage_Async", "{}", instance);

            Calls first = Host.Invoke("DownscaleMediaFile_Async", new { inputFile = video, targetFolder = folder, targetFile = "first.mp4", resolution = "320x240" }, instance);
            // The renderer is registered before ffmpeg's command line is sent.
            while (messages.Successes.TryTake(out string message, 60000) && !message.Contains("ffmpeg.exe -hide_banner")) { }
            // A second job of the same kind on the same instance, sent while the first is running,
            // is expected to be refused.
            var second = Host.Invoke("DownscaleMediaFile_Async", new { inputFile = video, targetFolder = folder, targetFile = "second.mp4", resolution = "320x240" }, instance).NextObject();

            Assert.StartsWith("Same renderer is in progress ", (string)second["error"]);
            Assert.Null(first.NextObject()["error"]);
            Assert.False(File.Exists(folder + "second.mp4"));
        }

        [Fact]
        public void GetCachedFFMPEGResult_AnswersFromTheCacheFile_UnlessItIsNearlyEmpty()
        {
            string audio = Media.Folder + "cached.mp3";
            File.Copy(MediaJobTests.Sfx, audio, true);
            // The cache path combines the temp folder, a fixed subfolder, an "AFD_" prefix and the
            // audio path's hash code. Deleting the file first makes the first call run ffmpeg.
            string cache = Path.GetTempPath() + "MedalTemp/AFD_" + audio.GetHashCode() + ".txt";
            if (File.Exists(cache)) File.Delete(cache);

            Assert.Equal("2.04", Host.Invoke("GetAudioFileDuration_Async", new { filePath = audio }).Next());
            // The output is written to the cache file just after the callback.
            for (int i = 0; i < 50 && !(File.Exists(cache) && File.ReadAllText(cache).Contains("Duration")); i++) Thread.Sleep(100);
            // A hand-written Duration of 1:02.50 must come back as 62.5, which proves the answer
            // is read from the cache file rather than from the audio.
            File.WriteAllText(cache, "  Duration: 00:01:02.50, start: 0");
            Assert.Equal("62.5", Host.Invoke("GetAudioFileDuration_Async", new { filePath = audio }).Next());
            // A cache holding only the word "Duration" is treated as nearly empty, so ffmpeg runs
            // again and the real 2.04 returns.
            File.WriteAllText(cache, "Duration");
            Assert.Equal("2.04", Host.Invoke("GetAudioFileDuration_Async", new { filePath = audio }).Next());
        }

        [Fact]
        public void FFmpegOutput_DurationsAndProgressLinesAreRead()
        {
            // Only the first Duration line counts: 1 minute and 2.50 s is 62500 ms, and the later
            // 9 s line is ignored. "N/A" yields 0.
            Assert.Equal(62500, Private.Call(typeof(QbMediaComposer), "GetDurationFromFFMpegOutput", "Input #0\r\n  Duration: 00:01:02.50, start: 0.000000\r\n  Duration: 00:00:09.00,"));
            Assert.Equal(0, Private.Call(typeof(QbMediaComposer), "GetDurationFromFFMpegOutput", "  Duration: N/A, bitrate: N/A"));

            var composer = new QbMediaComposer();
            var progress = new List<object>();
            composer.OnFFmpegRenderProgress += (id, value) => progress.Add(value);
            Guid pid = Guid.NewGuid();
            // time=00:00:30.00 out of 120 gives 30 / 120 = 0.25. The following line with time=N/A
            // must add nothing. The sleep leaves time for events before the list is checked.
            Private.Call(composer, "EvalAndNotifyOnRenderProgress", "frame=  750 fps= 25 q=28.0 size=    1024kB time=00:00:30.00 bitrate= 279.6kbits/s", 120f, pid);
            Private.Call(composer, "EvalAndNotifyOnRenderProgress", "frame=    0 fps=0.0 q=0.0 size=N/A time=N/A bitrate=N/A", 120f, pid);
            Thread.Sleep(200);

            Assert.Equal(new object[] { 0.25f }, progress);
        }

        [Fact]
        public void RuntimeIssues_StopTheRenderWhenTheThresholdIsReached()
        {
            var composer = new QbMediaComposer();
            string line = "[png @ 000001d2c4e0a1c0] Invalid PNG signature 0x0102030405060708.";
            // The counts dictionary and the result object inside args are passed on every call, so
            // counts build up and the error lands on args[1].
            object[] args = { new Dictionary<string, int>(), new QbMediaComposer.FFMpegResult { output = line + "\r\nError while decoding stream #3:0: Invalid data found when processing input" }, line, Guid.NewGuid() };

            // Eleven calls leave the error unset. The twelfth sets a tag that ends with the stream
            // index 3, taken from the "stream #3:0" decoding line.
            for (int i = 0; i < 11; i++) Private.Call(composer, "EvalAndNotifyOnRenderIssue", args);
            Assert.Null(((QbMediaComposer.FFMpegResult)args[1]).error);

            Private.Call(composer, "EvalAndNotifyOnRenderIssue", args);
            Assert.Equal("log-eval-error:invalid-png:3", ((QbMediaComposer.FFMpegResult)args[1]).error);

            // A fresh result with empty output stays free of error on the next call, even though
            // the counts dictionary is still the same one.
            args[1] = new QbMediaComposer.FFMpegResult { output = "" };
            Private.Call(composer, "EvalAndNotifyOnRenderIssue", args);
            Assert.Null(((QbMediaComposer.FFMpegResult)args[1]).error);
        }

        [Fact]
        public void HardwareEncoderFailure_IsDetected_AndRenderedAgainInSoftware()
        {
            var composer = new QbMediaComposer();
            // Under "nvidia", a failing nvenc run is reported as a hardware encoder failure. Under
            // "software", the same command yields no error, so the mapping depends on the encoder
            // setting.
            composer.SetEncoder("nvidia");
            Assert.Equal("hardware-encoder-failure", Run(composer, "-f lavfi -i nullsrc -c:v h264_nvenc -gpu list -f null -").error);
            composer.SetEncoder("software");
            Assert.Null(Run(composer, "-f lavfi -i nullsrc -c:v h264_nvenc -gpu list -f null -").error);

            string folder = Media.NewFolder("fallback");
            var composition = new RichMediaComposition(composer, new[] { MediaJobTests.Clip(Media.Video, "video", 1000) }, new string[0], "320x240", "320x240", null, 2f);
            QbMediaComposer.FFMpegResult Fallback(string error, int? trimStart = null, string extraOutputsCommand = "")
            {
                // Hands HandleEncoderFallback an already finished task carrying the given error,
                // together with the composition and a quoted output path named after that error.
                object[] args = { Task.FromResult(new QbMediaComposer.FFMpegResult { error = error }), composition, "Fallback", Guid.NewGuid(), false, "\"" + folder + error + ".mp4\"", 0f, "", false, trimStart, null, extraOutputsCommand };
                return (QbMediaComposer.FFMpegResult)Private.Call(composer, "HandleEncoderFallback", args);
            }

            composer.SetEncoder("nvidia");
            // A permanent failure triggers a re-render, writes the file and switches the composer
            // to software.
            var permanent = Fallback("hardware-encoder-failure");
            Assert.True(permanent.hadEncoderChange);
            Assert.Equal(folder + "hardware-encoder-failure.mp4", permanent.file);
            Assert.Equal("software", composer.GetEncoder());

            composer.SetEncoder("nvidia");
            // A temporary failure also re-renders, but the encoder setting stays on nvidia.
            Assert.True(Fallback("hardware-encoder-temp-failure").hadEncoderChange);
            Assert.Equal("nvidia", composer.GetEncoder());

            // The re-run keeps the trim and the secondary outputs.
            var extraOutputs = new List<RichMediaComposition.ExtraOutput>();
            // HandleExtraOutputs returns the command fragment for the PNG and fills extraOutputs,
            // which the new composition then carries.
            string outputs = (string)Private.Call(typeof(QbMediaComposer), "HandleExtraOutputs", folder, new[] { "png" }, "trimmed", extraOutputs);
            composition = new RichMediaComposition(composer, new[] { MediaJobTests.Clip(Media.Video, "video", 1000) }, new string[0], "320x240", "320x240", null, 2f, -1, false, false, extraOutputs);
            // A trimStart of 500 on the 1000 ms clip leaves 0.5 s, and the secondary PNG path is
            // joined after the main file.
            var trimmed = Fallback("hardware-encoder-failure", 500, outputs);
            Assert.Equal(folder + "hardware-encoder-failure.mp4|||" + folder + "trimmed.png", trimmed.file);
            Assert.InRange(double.Parse(Media.Probe(folder + "hardware-encoder-failure.mp4", "format=duration")), 0.45, 0.55);

            // Any error that is not an encoder failure is returned unchanged, with no re-render
            // and no file.
            var other = Fallback("log-eval-error:invalid-png:1");
            Assert.False(other.hadEncoderChange);
            Assert.Equal("log-eval-error:invalid-png:1", other.error);
            Assert.False(File.Exists(folder + "log-eval-error:invalid-png:1.mp4"));
        }

        /// <summary>
        /// For 80x60 thumbnails, a count of 4 gives a 2x2 grid and a count of 5 gives 3x3; tall
        /// 40x90 thumbnails with a count of 6 give 5 columns and 2 rows.
        /// </summary>
        [Theory]
        [InlineData(80, 60, 1, 1, 1)]
        [InlineData(80, 60, 4, 2, 2)]
        [InlineData(80, 60, 5, 3, 3)]
        [InlineData(40, 90, 6, 5, 2)]
        public void CalculateIdealFactors_GivesColumnsAndRowsForTheThumbnails(int width, int height, int count, int columns, int rows)
        {
            Assert.Equal((columns, rows), ((int, int))Private.Call(typeof(QbMediaComposer), "CalculateIdealFactors", width, height, count));
        }

        /// <summary>
        /// "16:9" gives 16 / 9 ≈ 1.7777778 and "30000/1001" gives about 29.97003. A zero
        /// denominator, a missing separator or null keeps the default of 7.
        /// </summary>
        [Theory]
        [InlineData("16:9", ":", 1.7777778f)]
        [InlineData("30000/1001", "/", 29.97003f)]
        [InlineData("0/0", "/", 7f)]
        [InlineData("25", "/", 7f)]
        [InlineData(null, "/", 7f)]
        public void GetFractionValue_ParsesAFraction_OrKeepsTheDefault(string expression, string separator, float expected)
        {
            Assert.Equal(expected, (float)Private.Call(new QbMediaComposer(), "GetFractionValue", expression, 7f, separator), 5);
        }

        [Fact]
        public void GetBestTrimOption_TakesTheFirstOffsetUnderTheBreakValue_ElseTheLowestAverage()
        {
            // FrameMetadataLine is not public, so its lists and "value" fields are built through
            // reflection.
            Type lineType = typeof(QbMediaComposer).GetNestedType("FrameMetadataLine", BindingFlags.NonPublic);
            IList Levels(params double[] values)
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(lineType));
                foreach (double value in values)
                {
                    object line = Activator.CreateInstance(lineType, true);
                    lineType.GetField("value", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(line, value);
                    list.Add(line);
                }
                return list;
            }
            var levels = Levels(10, 20, 30, 40, 50, 60);

            // At offset 2, the values 30 to 60 match levels[2..5] exactly, giving an average
            // difference of 0, which is under 0.6, so the result is (2, 0).
            Assert.Equal(Tuple.Create(2, 0d), Private.Call(typeof(QbMediaComposer), "GetBestTrimOption", Levels(30, 40, 50, 60), levels, 4, 0.6));
            // No offset gets under 0.6: offset 0 averages 11, offset 1 averages 1 and offset 2
            // averages 9. The lowest average wins, giving (1, 1).
            Assert.Equal(Tuple.Create(1, 1d), Private.Call(typeof(QbMediaComposer), "GetBestTrimOption", Levels(21, 31, 41, 51), levels, 3, 0.6));
        }

        /// <summary>
        /// Backslashes are doubled only when they come before a quote or the closing quote, and
        /// each quote is escaped. For example, "C:\dir\" ends in "\\" followed by the closing
        /// quote, and a\"b becomes a\\\"b.
        /// </summary>
        [Theory]
        [InlineData("C:\\dir\\file.mp4", "\"C:\\dir\\file.mp4\"")]
        [InlineData("C:\\dir\\", "\"C:\\dir\\\\\"")]
        [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
        [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
        public void QuoteCommandLineArgument_QuotesAsTheWindowsCommandLineReadsIt(string value, string quoted)
        {
            Assert.Equal(quoted, Private.Call(typeof(QbMediaComposer), "QuoteCommandLineArgument", value));
            // QuoteArgument must give exactly the same results.
            Assert.Equal(quoted, Private.Call(typeof(QbMediaComposer), "QuoteArgument", value));
        }

        [Fact]
        public void QuoteCommandLineArgument_QuotesNullAsEmpty()
        {
            // Wrapping the null in an array passes it as a single argument rather than as a null
            // args array, and the result is an empty quoted pair.
            Assert.Equal("\"\"", Private.Call(typeof(QbMediaComposer), "QuoteCommandLineArgument", new object[] { null }));
        }
    }
}
