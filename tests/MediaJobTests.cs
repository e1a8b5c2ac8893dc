using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Jobs that run ffmpeg, ffprobe or mp4info, through DllBridge on media made with ffmpeg.</summary>
    public class MediaJobTests
    {
        internal const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        /// <summary>
        /// Every clip starts at 0 and is 320x240 at 25 fps; end and transitionToNextDuration are in
        /// milliseconds.
        /// </summary>
        internal static string Clip(string fullPath, string clipType, int end, int transitionToNextDuration = 0, params object[] vfx)
        {
            return Host.Json.Serialize(new { fullPath, clipType, start = 0, end, width = 320, height = 240, audioVolume = 1, isSilent = false, transitionToNextDuration, frameRate = 25, vfx });
        }

        /// <summary>A filter's JSON: the defaults below, with the given properties set over them.</summary>
        internal static string Filter(string filterType, object fields = null)
        {
            // Host.With sets the given fields over these defaults, so a filter lasts 1000 ms
            // unless end is given.
            return Host.Json.Serialize(Host.With(new Dictionary<string, object> { ["filterType"] = filterType, ["start"] = 0, ["end"] = 1000, ["x"] = 0, ["y"] = 0, ["scale"] = new { x = 1, y = 1 }, ["opacity"] = 1, ["audioVolume"] = 0 }, fields));
        }

        /// <summary>
        /// It lasts 3000 ms, the full length of Media.Video.
        /// </summary>
        internal static string Watermark => Filter("watermark", new { end = 3000, x = 20, y = 20, scale = new { x = 200, y = 60 }, text = "\nWATERMARK", path = Font, extraOption1 = "ffffff", extraOption2 = "2", extraOption3 = "000000", extraOption4 = "000000", extraOption5 = "2", extraOption6 = "40" });

        /// <summary>
        /// Each read of Image and Sfx goes through Media.Make.
        /// </summary>
        internal static string Image => Media.Make("image.png", "-f lavfi -i testsrc2=s=64x64 -frames:v 1");

        internal static string Sfx => Media.Make("sfx.mp3", "-f lavfi -i sine=f=880:d=2");

        internal static void AssertRendered(Dictionary<string, object> result)
        {
            Assert.Null(result["error"]);
            // Splitting with option 0 keeps empty entries, so an empty path in the list fails
            // File.Exists.
            Assert.All(((string)result["file"]).Split(new[] { "|||" }, 0), file => Assert.True(File.Exists(file), "no file " + file));
        }

        [Fact]
        public void CreateRichHighlight_RendersClipsTransitionsFiltersAndCrop()
        {
            string folder = Media.NewFolder("rich");
            var result = Host.Result("CreateRichHighlight_Async", new
            {
                inputJsons = new[]
                {
                    Clip(Media.Video, "video", 2000, 500, new { filterType = "freeze-frame", start = 500, duration = 500 }),
                    Clip(Image, "image", 1000),
                    Clip("red", "color", 1000),
                },
                filterJsons = new[]
                {
                    Filter("text", new { start = 200, end = 1500, x = 320, y = 240, text = "Hello\nWorld", path = Font, extraOption1 = "ffffff", extraOption2 = "ff0000", extraOption4 = "300", extraOption5 = "100", extraOption6 = "30" }),
                    Filter("sticker", new { start = 100, end = 1500, x = 100, y = 100, scale = new { x = 100, y = 100 }, path = Image }),
                    Watermark,
                    Filter("sfx", new { start = 500, end = 1500, path = Sfx, audioVolume = 0.5 }),
                    Filter("matrix"),
                },
                resolution = "320x240",
                canvasResolution = "640x480",
                cropBox = Host.Json.Serialize(new { display = "crop", x = 0.1, y = 0.1, width = 0.8, height = 0.8 }),
                targetFolder = folder,
                targetFileName = "rich",
                bitrateFactor = 2,
            });

            AssertRendered(result);
            Assert.Equal(folder + "rich.mp4", result["file"]);
            // The crop keeps 0.8 of each side: 320×0.8 = 256 and 240×0.8 = 192.
            Assert.Equal("256,192", Media.Probe(folder + "rich.mp4", "stream=width,height -select_streams v"));
            // The image and color clips carry no sound, yet the output is expected to hold an AAC
            // track.
            Assert.Equal("aac", Media.Probe(folder + "rich.mp4", "stream=codec_name -select_streams a"));
            // The clips add up to 2000 + 1000 + 1000 = 4000 ms, so the transition and the freeze
            // frame are expected to leave the total length unchanged.
            Assert.InRange(double.Parse(Media.Probe(folder + "rich.mp4", "format=duration")), 3.9, 4.1);
        }

        [Fact]
        public void CreateRichHighlight_WithAGraphTooLongForTheCommandLine()
        {
            string folder = Media.NewFolder("rich_long");
            // 14 rounds of text plus sticker give 28 filters, enough to push the graph past the
            // command-line length. The job is then expected to pass it through
            // -filter_complex_script.
            var filters = Enumerable.Range(0, 14).SelectMany(i => new[]
            {
                Filter("text", new { start = i * 100, end = i * 100 + 1500, text = "Text " + i, path = Font, extraOption1 = "ffffff", extraOption2 = "ff0000", extraOption4 = "300", extraOption5 = "100", extraOption6 = "30" }),
                Filter("sticker", new { start = i * 100, end = i * 100 + 1000, x = i * 20, scale = new { x = 60, y = 60 }, path = Image }),
            });
            var result = Host.Result("CreateRichHighlight_Async", new { inputJsons = new[] { Clip(Media.Video, "video", 3000), Clip(Image, "image", 1000) }, filterJsons = filters, resolution = "320x240", canvasResolution = "320x240", targetFolder = folder, targetFileName = "long", bitrateFactor = 2 });

            AssertRendered(result);
            Assert.Contains("-filter_complex_script", (string)result["command"]);
            // The clips add up to 3 s of video plus 1 s of image, so about 4 s.
            Assert.InRange(double.Parse(Media.Probe(folder + "long.mp4", "format=duration")), 3.9, 4.1);
        }

        [Fact]
        public void GenerateWatermark_DrawsThePicture()
        {
            string folder = Media.NewFolder("watermark");
            var result = Host.Result("GenerateWatermark_Async", new { filterJson = Watermark, targetFolder = folder, targetFile = "wm.png" });

            AssertRendered(result);
            Assert.Equal("240,140,rgba", Media.Probe(folder + "wm.png", "stream=width,height,pix_fmt"));
        }

        [Fact]
        public void ConcatVideoOutro_AppendsTheOutro()
        {
            string folder = Media.NewFolder("outro");
            // The input is 1 s long, so the expected 2 s total means the outro adds about 1 s.
            string input = Media.Make("hd.mp4", "-f lavfi -i testsrc=s=1920x1080:r=30:d=1 -f lavfi -i sine=d=1:r=48000 -ac 2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest");

            // The folder is passed without its trailing slash.
            var result = Host.Result("ConcatVideoOutro_Async", new { inputFile = input, outro = 1, targetFolder = folder.TrimEnd('/'), targetFile = "outro.mp4" });

            AssertRendered(result);
            Assert.InRange(double.Parse(Media.Probe(folder + "outro.mp4", "format=duration")), 1.9, 2.1);
        }

        [Fact]
        public void DownscaleMediaFile_FitsAnMp4IntoTheBox()
        {
            string folder = Media.NewFolder("downscale");
            // The output is expected at exactly the box size, even though the source is 4:3 and
            // the box 16:9.
            var result = Host.Result("DownscaleMediaFile_Async", new { inputFile = Media.Video, targetFolder = folder, targetFile = "down.mp4", resolution = "160x90" });

            AssertRendered(result);
            Assert.Equal("160,90", Media.Probe(folder + "down.mp4", "stream=width,height -select_streams v"));
        }

        [Fact]
        public void RecordVideoFromInputDevices_RecordsForTheDuration()
        {
            string folder = Media.NewFolder("record_devices");
            // The devices "Camera" and "Microphone" must exist where the test runs.
            var result = Host.Result("RecordVideoFromInputDevices_Async", new { videoDevice = "Camera", audioDevice = "Microphone", resolution = "320x240", fps = "25", targetFolder = folder, duration = 1 });

            AssertRendered(result);
            // ffprobe may end lines with CRLF, so the carriage returns are dropped before
            // comparing.
            Assert.Equal("video,320,240\naudio", Media.Probe(folder + "record.mp4", "stream=codec_type,width,height").Replace("\r", ""));
            Assert.InRange(double.Parse(Media.Probe(folder + "record.mp4", "format=duration")), 0.9, 1.1);
        }

        [Fact]
        public void RecordVideoFromWindow_RecordsUntilStopRender()
        {
            string folder = Media.NewFolder("record_window");
            // The call answers with a pid at once; the recording goes on until StopRender_Async.
            string pid = Host.Invoke("RecordVideoFromWindow_Async", new { windowTitle = "Game", videoSize = "320x240", offsetX = 0, offsetY = 0, audioDevice = "Microphone", targetFolder = folder }).Next();
            // The pause lets the recorder write frames before it is stopped.
            Thread.Sleep(1500);

            Assert.Equal("cancelled", Host.Invoke("StopRender_Async", new { pid }).Next());
            Assert.Equal("320,240", Media.Probe(folder + "record.mp4", "stream=width,height -select_streams v"));
        }

        [Fact]
        public void GenerateGreenScreenVideoPreview_KeysOutTheGreen()
        {
            // The red box covers x 110–209 and y 70–169, so (160,120) is inside it and (0,0) is on
            // the green.
            string video = Media.Make("green.mp4", "-f lavfi -i color=c=0x06ff07:s=320x240:r=25:d=1 -vf drawbox=x=110:y=70:w=100:h=100:c=red:t=fill -c:v libx264 -pix_fmt yuv420p");

            // The color is given without the 0x prefix, and the frame is taken mid-clip.
            var result = Host.Result("GenerateGreenScreenVideoPreview_Async", new { mediaFullPath = video, color = "06ff07", timingInMs = 500 });

            AssertRendered(result);
            // The green corner is keyed out, the red box in the middle is kept.
            Assert.Equal(new[] { 0, 255 }, Media.Alpha((string)result["file"], (0, 0), (160, 120)));
        }

        [Fact]
        public void GenerateTransparentWebmFromGreenScreenVideo_WritesTheWebmAndSecondaryOutputs()
        {
            string folder = Media.NewFolder("transparent");
            var result = Host.Result("GenerateTransparentWebmFromGreenScreenVideo_Async", new { mediaFullPath = Media.Video, fullTargetPath = folder + "keyed.webm", color = "06ff07", fromInMS = 0, toInMS = 1000, withAudio = true, withSecondaryOutputs = true });

            AssertRendered(result);
            // The secondary outputs share the stem of the webm; the names are sorted because their
            // order is not fixed.
            Assert.Equal(new[] { "keyed.gif", "keyed.mp4", "keyed.webm" }, ((string)result["file"]).Split(new[] { "|||" }, 0).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal("vp9", Media.Probe(folder + "keyed.webm", "stream=codec_name -select_streams v"));

            AssertRendered(Host.Result("GenerateTransparentWebmFromGreenScreenVideo_Async", new { mediaFullPath = Media.Video, fullTargetPath = folder + "silent.webm", color = "06ff07", fromInMS = 0, toInMS = 1000, withAudio = false, withSecondaryOutputs = false }));
            // Without audio the webm holds one video stream only.
            Assert.Equal("video", Media.Probe(folder + "silent.webm", "stream=codec_type"));
        }

        [Fact]
        public void GenerateWaveform_DrawsThePicture()
        {
            var result = Host.Result("GenerateWaveform_Async", new { mediaFullPath = Media.Video, width = 300, height = 60, color = "0x3399ff", fromInMS = 0, toInMS = 2000 });

            AssertRendered(result);
            Assert.Equal("300,60", Media.Probe((string)result["file"], "stream=width,height"));
        }

        [Fact]
        public void GenerateResponsiveWaveform_DrawsTheInputsInOnePicture()
        {
            var result = Host.Result("GenerateResponsiveWaveform_Async", new { inputJsons = new[] { Clip(Media.Video, "video", 2000), Clip(Sfx, "video", 1000) }, mediaFullPath = Media.Video, width = 300, height = 60, color = "0xff9933", fromInMS = 0, toInMS = 3000 });

            AssertRendered(result);
            // In ffmpeg's concat, 2:0:1 means two segments, no video and one audio output, so both
            // inputs' sound feeds one waveform.
            Assert.Contains("[0:a][1:a] concat=2:0:1 [aud]", (string)result["command"]);
            Assert.Equal("300,60", Media.Probe((string)result["file"], "stream=width,height"));
        }

        [Fact]
        public void CreateThumbnailAtlas_TilesTheKeyFrames()
        {
            // Five seconds with -g 25 at 25 fps give key frames at 0–4 s, the five timestamps
            // expected.
            string video = Media.Make("keyframes.mp4", "-f lavfi -i testsrc=s=320x240:r=25:d=5 -c:v mpeg4 -g 25");

            Calls calls = Host.Invoke("CreateThumbnailAtlas_Async", new { videoFullPath = video, targetFileName = "atlas", thumbnailWidth = 80, thumbnailHeight = 60 });
            var result = calls.NextObject();

            // The call returns a GUID, and the rendered result comes through the callback.
            Assert.True(Guid.TryParse(calls.Return, out _));
            AssertRendered(result);
            Assert.Equal("{\"columns\":3,\"rows\":3,\"timestamps\":[0,1,2,3,4]}", result["metadata"]);
            // Three columns and three rows of 80x60 give 240x180.
            Assert.Equal("240,180", Media.Probe((string)result["file"], "stream=width,height"));
        }

        [Fact]
        public void CreateThumbnails_WritesOnePerInterval()
        {
            string folder = Media.NewFolder("thumbnails");
            // One thumbnail per second of the 3 s video, numbered from 001 by the %03d pattern. A
            // width of 80 keeps 4:3 with a height of 60.
            Calls calls = Host.InvokeMethod("CreateThumbnails_Async", new { sourceVideoFullPath = Media.Video, targetFolder = folder, targetFileName = "thumb_%03d.jpg", frequencyInSeconds = 1, targetWidth = 80 });

            Assert.Equal(new object[] { "true", "3", "null", "null", "null", "null" }, calls.NextArray());
            Assert.Equal(new[] { "thumb_001.jpg", "thumb_002.jpg", "thumb_003.jpg" }, Directory.GetFiles(folder, "*.jpg").Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal("80,60", Media.Probe(folder + "thumb_001.jpg", "stream=width,height"));
        }

        [Fact]
        public void PreloadAsset_DownloadsAndConvertsToAFragmentedMp4()
        {
            string folder = Media.NewFolder("preload");
            string clip = Media.Make("clip.mov", "-f lavfi -i testsrc=s=320x240:r=25:d=1 -c:v libx264 -pix_fmt yuv420p");
            using (Server server = new Server(Media.Folder))
            {
                var result = Host.Invoke("PreloadAsset_Async", new { assetPath = server.Url + "clip.mov", localFileName = "clip.mp4", targetFolder = folder }).Next();

                // The job adds "_f" to the stem: clip.mp4 becomes clip_f.mp4.
                Assert.Equal(folder + "clip_f.mp4", result);
            }
            Assert.True(Media.IsFragmented(folder + "clip_f.mp4"));
        }

        [Fact]
        public void GetBinaryFile_ReadsAFragmentedFile_AtOnceOrStreamed()
        {
            string fragmented = Media.Fragmented;
            byte[] bytes = File.ReadAllBytes(fragmented);

            object[] whole = Host.Invoke("GetBinaryFile_Async", new { filePath = fragmented, offset = 0, limit = 100 }).NextArray();
            Assert.Equal(true, whole[0]);
            Assert.Equal(string.Join(",", bytes), whole[1]);
            // Per RFC 6381, avc1 is followed by six hex digits, and mp4a.40.2 is AAC-LC.
            Assert.Matches("^video/mp4; codecs=\"avc1\\.[0-9a-f]{6},mp4a\\.40\\.2\"$", (string)whole[2]);
            Assert.Equal(bytes.Length, whole[3]);
            Assert.Equal(new object[] { false, "File isn't fragmented", false, File.ReadAllBytes(Media.Video).Length }, Host.Invoke("GetBinaryFile_Async", new { filePath = Media.Video, offset = 0, limit = 100 }).NextArray());

            // A read from an offset, longer than the default JSON length.
            string bigFile = Media.Make("big_fragmented.mp4", "-f lavfi -i testsrc2=s=1280x720:r=25:d=1 -c:v libx264 -qp 0 -pix_fmt yuv420p -movflags frag_keyframe+empty_moov+default_base_moof");
            byte[] big = File.ReadAllBytes(bigFile);
            // At least 1 MiB of bytes written as comma-separated decimals is several million
            // characters.
            Assert.InRange(big.Length, 1 << 20, int.MaxValue);
            // A read from a nonzero offset comes back with an empty MIME type.
            Assert.Equal(new object[] { true, string.Join(",", big.Skip(1000)), "", big.Length }, Host.Invoke("GetBinaryFile_Async", new { filePath = bigFile, offset = 1000, limit = 100 }).NextArray());

            // The listener is registered first, so the first buffer cannot be missed.
            Calls buffers = Host.InvokeMethod("ListenToFileBuffer_Async", "{}");
            object[] start = Host.Invoke("GetBinaryFile2_Async", new { filePath = fragmented, bufferSize = 1000 }).NextArray();
            Assert.Equal(new object[] { true, whole[2], bytes.Length }, start);
            Assert.True(buffers.Successes.TryTake(out string first, 10000));
            Assert.Equal(new object[] { fragmented, "0", "1000", string.Join(",", bytes.Take(1000)), "null", "null" }, (object[])Host.Json.DeserializeObject(first));

            Assert.Equal(new object[] { false, "File isn't fragmented", false }, Host.Invoke("GetBinaryFile2_Async", new { filePath = Media.Video, bufferSize = 1000 }).NextArray());

            Host.Invoke("StopGetBinaryFile_Async", new { filePath = fragmented }).Next();
            // The first pause lets buffers already in flight arrive before draining; the second
            // shows none come after the stop.
            Thread.Sleep(200);
            while (buffers.Successes.TryTake(out _)) { }
            Thread.Sleep(200);
            Assert.Empty(buffers.Successes);
        }

        /// <summary>A video whose second audio track is a tone with a changing level, shifted by the seconds.</summary>
        static string SyncVideo(string name, double shift)
        {
            // Only the envelope depends on the shift; it stays between 0.1 and 1, so the tone
            // never falls silent.
            string level = "0.5*sin(2*PI*440*t)*(0.1+0.9*abs(sin(PI*(t+" + shift + ")*0.9)*sin(PI*(t+" + shift + ")*2.3)))";
            return Media.Make(name, "-f lavfi -i testsrc=s=160x120:r=25:d=5 -f lavfi -i sine=d=5:r=48000 -f lavfi -i \"aevalsrc='" + level + "':s=48000:d=5\" -map 0:v -map 1:a -map 2:a -c:v libx264 -pix_fmt yuv420p -c:a aac -b:a 192k");
        }

        [Fact]
        public void SyncVideoFilesByAudioHistogram_FindsTheOffset_AndItsTestVariantTheCommand_OrFails()
        {
            // 48 AAC frames of 1024 samples at 48 kHz: the first video's second track is that far ahead.
            string ahead = SyncVideo("sync_ahead.mp4", 1.024), behind = SyncVideo("sync_behind.mp4", 0);

            object[] result = Host.Invoke("SyncVideoFilesByAudioHistogram_Async", new { input1 = ahead, input2 = behind }).NextArray();
            Assert.Equal(true, result[0]);
            Assert.Equal(false, ((Dictionary<string, object>)result[1])["isTrimmed"]);
            Assert.Equal(true, ((Dictionary<string, object>)result[2])["isTrimmed"]);
            // The shift of 1.024 s is expected as a seek of about 1024 ms on the second input.
            Assert.InRange((int)((Dictionary<string, object>)result[2])["seekInMS"], 1000, 1050);

            object[] test = Host.Invoke("TestSyncVideoFilesByAudioHistogram_Async", new { input1 = ahead, input2 = behind }).NextArray();
            Assert.Equal(behind, test[0]);
            // The pattern pins the input order, the -ss on the input that is behind, and the maps.
            Assert.Matches("^-i \"" + ahead + "\" -ss 1\\.0[0-9]* -i \"" + behind + "\" -map 1:v -map 0:a:2 ", (string)test[2]);

            // The answer holds the exception itself, which the bridge cannot write as JSON.
            var failed = new System.Collections.Concurrent.BlockingCollection<object[]>();
            new qb_media_composer.QbMediaComposer().SyncVideoFilesByAudioHistogram(Media.Folder + "missing.mp4", behind, (s1, s2, s3) => failed.Add(new[] { s1, s2, s3 }));
            // The wait allows up to 60 s, since the job runs ffmpeg before answering.
            Assert.True(failed.TryTake(out object[] missing, 60000), "no answer");
            Assert.Equal(new object[] { false, "Failed" }, new[] { missing[0], missing[2] });
            Assert.Contains("Expected result file is missing or empty", missing[1].ToString());

            // A second track of one frame gives no step between frames.
            string brief = Media.Make("sync_brief.mp4", "-f lavfi -i testsrc=s=160x120:r=25:d=1 -f lavfi -i sine=d=1:r=48000 -f lavfi -i sine=d=0.01:r=48000 -map 0:v -map 1:a -map 2:a -c:v libx264 -pix_fmt yuv420p -c:a aac");
            new qb_media_composer.QbMediaComposer().SyncVideoFilesByAudioHistogram(brief, behind, (s1, s2, s3) => failed.Add(new[] { s1, s2, s3 }));
            Assert.True(failed.TryTake(out object[] oneFrame, 60000), "no answer");
            Assert.Equal(new object[] { false, "Failed" }, new[] { oneFrame[0], oneFrame[2] });
        }

        [Fact]
        public void CheckForSpeech_FindsWhereTheSoundStartsAndEnds()
        {
            // The tone sounds only from 1 s to 2 s of 3 s, so 2/3 ≈ 0.67 of the file is silence.
            // The 440 Hz tone lies between highpass 200 and lowpass 3000.
            string audio = Media.Make("speech.wav", "-f lavfi -i \"aevalsrc='if(between(t,1,2),0.5*sin(2*PI*440*t),0)':s=44100:d=3\"");

            var result = Host.Result("CheckForSpeech_Async", new { fullFilePath = audio, lowpass = 3000, highpass = 200, silenceDuration = "0.5", noiseLevel = "-50dB" });

            Assert.InRange((int)result["earliestSpeechStartMS"], 950, 1050);
            Assert.InRange((int)result["latestSpeechEndMS"], 1950, 2050);
            Assert.InRange((decimal)result["silencePercentage"], 0.6m, 0.7m);
        }
    }

    /// <summary>Serves a folder's files over HTTP on 127.0.0.1.</summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public Server(string folder)
        {
            // Binding port 0 lets the system pick a free port, which is released again for
            // HttpListener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // An HttpListener prefix must end with '/'.
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // GetContext throws once the listener is closed; the exception is
                        // swallowed and the loop ends because IsListening is false.
                        HttpListenerContext context = listener.GetContext();
                        string path = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                        if (File.Exists(path))
                        {
                            byte[] content = File.ReadAllBytes(path);
                            // The length is set before the body is written, so the response is not
                            // sent chunked.
                            context.Response.ContentLength64 = content.Length;
                            context.Response.OutputStream.Write(content, 0, content.Length);
                        }
                        else
                        {
                            // This is the 404 that the missing.mp3 download receives.
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
