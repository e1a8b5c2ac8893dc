/*
 * Drives the media render and conversion jobs by name and checks the files they leave behind. Jobs
 * run through Host or DllBridge; ProcessUnstableMedia is called directly on a new composer. Each
 * test makes its own folder with Media.NewFolder, runs a job, passes the result to
 * MediaJobTests.AssertRendered, and then inspects the output with Media.Probe, file names,
 * durations or WebP frame counts. The rich-highlight tests share the base arguments built by
 * Highlight. Results that name more than one file join the paths with "|||", so the tests split
 * them before checking each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The other jobs that render or convert media, through DllBridge.</summary>
    public class RenderJobTests
    {
        /// <summary>
        /// Gives Host.With the shared highlight base (one 3000 ms clip of Media.Video, no filters,
        /// a 320x240 resolution and canvas, and the target folder) together with each test's own
        /// fields, such as trims, names and secondary outputs.
        /// </summary>
        static object Highlight(string folder, object fields)
        {
            return Host.With(new Dictionary<string, object> { ["inputJsons"] = new[] { MediaJobTests.Clip(Media.Video, "video", 3000) }, ["filterJsons"] = new string[0], ["resolution"] = "320x240", ["canvasResolution"] = "320x240", ["targetFolder"] = folder }, fields);
        }

        static int AnimatedWebpFrames(string file)
        {
            // Maps each byte to one char so the RIFF chunk tags can be searched as text without
            // any decoding.
            string riff = new string(File.ReadAllBytes(file).Select(b => (char)b).ToArray());
            Assert.StartsWith("RIFF", riff);
            // Removing every "ANMF" shortens the string by four chars per match, so dividing by
            // four counts them. For example, 10 frames remove 40 chars, and 40 / 4 = 10.
            return (riff.Length - riff.Replace("ANMF", "").Length) / 4;
        }

        [Fact]
        public void CreateRichHighlightThumbnail_WritesOneFrameAtTrimStart()
        {
            string folder = Media.NewFolder("highlight_thumbnail");
            // The job gets "thumb" as its name and a trimStart of 1, and the asserts expect it to
            // add the .jpg extension and write one 320x240 MJPEG image.
            var result = Host.Result("CreateRichHighlightThumbnail_Async", Highlight(folder, new { targetFileName = "thumb", trimStart = 1 }));

            MediaJobTests.AssertRendered(result);
            Assert.Equal(folder + "thumb.jpg", result["file"]);
            Assert.Equal("mjpeg,320,240", Media.Probe(folder + "thumb.jpg", "stream=codec_name,width,height"));
        }

        [Fact]
        public void CreateRichHighlightWithTrimAndSecondaryOutputs_WritesEachKind()
        {
            string folder = Media.NewFolder("trimmed");
            // Trimming from 500 to 2500 ms leaves a 2 second span, and every duration range below
            // is centred on it. "png_160" asks for a PNG 160 pixels wide.
            var result = Host.Result("CreateRichHighlightWithTrimAndSecondaryOutputs_Async", Highlight(folder, new { trimStart = 500, trimEnd = 2500, secondaryOutputs = new[] { "gif", "webp", "png_160", "jpg", "mp4" } }));

            MediaJobTests.AssertRendered(result);
            // The first joined path is the main output, and its name without extension is the base
            // that every secondary output shares.
            string name = Path.GetFileNameWithoutExtension(((string)result["file"]).Split(new[] { "|||" }, 0)[0]);
            Assert.StartsWith("trimmed_rich_highlight_", name);
            Assert.InRange(double.Parse(Media.Probe(folder + name + ".mp4", "format=duration")), 1.9, 2.1);
            Assert.InRange(double.Parse(Media.Probe(folder + name + ".gif", "format=duration")), 1.9, 2.2);
            // The 2 second span yields 20 or 21 ANMF chunks.
            Assert.InRange(AnimatedWebpFrames(folder + name + ".webp"), 20, 21);
            // 160 wide at the source's 4:3 shape gives a height of 120.
            Assert.Equal("160,120", Media.Probe(folder + name + ".png", "stream=width,height"));
            Assert.Equal("320,240", Media.Probe(folder + name + ".jpg", "stream=width,height"));
        }

        [Fact]
        public void CreateRichHighlight_WebP_WithAndWithoutSecondaryOutputs()
        {
            string folder = Media.NewFolder("webp");
            // Invoke keeps both the callback object and the return value, and the return value
            // must parse as a GUID. Trimming from 0 to 1000 ms at 10 fps gives 10 frames, with one
            // more allowed.
            Calls plain = Host.Invoke("CreateRichHighlight_WebP_Async", Highlight(folder, new { targetFile = "plain", trimStart = 0, trimEnd = 1000, fps = 10 }));
            MediaJobTests.AssertRendered(plain.NextObject());
            Assert.True(Guid.TryParse(plain.Return, out _));
            Assert.InRange(AnimatedWebpFrames(folder + "plain.webp"), 10, 11);

            // Here the file names come from targetFile, so the webp and each secondary output are
            // all named "more".
            var result = Host.Result("CreateRichHighlight_WebPAndSecondaryOutputs_Async", Highlight(folder, new { targetFile = "more", trimStart = 500, trimEnd = 1500, fps = 10, secondaryOutputs = new[] { "gif", "png_100" } }));
            MediaJobTests.AssertRendered(result);
            // Sorting the names makes the check independent of the order in which the paths are
            // joined.
            Assert.Equal(new[] { "more.gif", "more.png", "more.webp" }, ((string)result["file"]).Split(new[] { "|||" }, 0).Select(Path.GetFileName).OrderBy(f => f));
            // "png_100" gives 100 wide, and 100 × 240 / 320 = 75 high.
            Assert.Equal("100,75", Media.Probe(folder + "more.png", "stream=width,height"));
        }

        [Fact]
        public void TrimMediaFile_CutsAVideo_AndConvertsAnAudioFile_ButNotAMissingOne()
        {
            string folder = Media.NewFolder("trim");
            // Trimming from 1000 to 2500 ms keeps 1.5 s, so a duration between 1.45 and 1.65 is
            // accepted.
            MediaJobTests.AssertRendered(Host.Result("TrimMediaFile_Async", new { inputFile = Media.Video, targetFolder = folder, targetFile = "cut.mp4", trimStart = 1000, trimEnd = 2500 }));
            Assert.InRange(double.Parse(Media.Probe(folder + "cut.mp4", "format=duration")), 1.45, 1.65);

            // The same job given an audio file and a .ogg target re-encodes it to Vorbis, and
            // trimming from 0 to 1000 ms leaves about 1 s.
            MediaJobTests.AssertRendered(Host.Result("TrimMediaFile_Async", new { inputFile = MediaJobTests.Sfx, targetFolder = folder, targetFile = "converted.ogg", trimStart = 0, trimEnd = 1000 }));
            Assert.Equal("vorbis", Media.Probe(folder + "converted.ogg", "stream=codec_name"));
            Assert.InRange(double.Parse(Media.Probe(folder + "converted.ogg", "format=duration")), 0.95, 1.05);

            // A missing input is reported as text under the result's "error" key.
            Assert.Equal("Could not create video file", Host.Result("TrimMediaFile_Async", new { inputFile = folder + "missing.mp4", targetFolder = folder, targetFile = "none.mp4", trimStart = 0, trimEnd = 1000 })["error"]);
        }

        [Fact]
        public void ProcessUnstableMedia_MakesTheFileSeekableInPlace_OrKeepsADamagedFile()
        {
            string folder = Media.NewFolder("unstable");
            File.Copy(Media.Video, folder + "unstable.mp4");
            var done = new System.Collections.Concurrent.BlockingCollection<object>();

            // The composer reports through the callback, and BlockingCollection lets the test wait
            // up to 60 s for that single result.
            new qb_media_composer.QbMediaComposer().ProcessUnstableMedia(folder + "unstable.mp4", done.Add);

            Assert.True(done.TryTake(out object result, 60000));
            Assert.Null(((qb_media_composer.QbMediaComposer.FFMpegResult)result).error);
            // The folder must hold only the original name, so the processed file replaced the
            // input and no working file is left over.
            Assert.Equal(new[] { "unstable.mp4" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.True(Media.IsFragmented(folder + "unstable.mp4"));

            // A damaged file stops ffmpeg part way, and the original stays.
            byte[] damaged = File.ReadAllBytes(Media.Video);
            // A fixed seed makes the overwritten bytes the same on every run. The bytes from 15%
            // to 90% of the length are replaced, while the head and tail stay intact.
            var random = new Random(1);
            for (int i = damaged.Length * 15 / 100; i < damaged.Length * 90 / 100; i++) damaged[i] = (byte)random.Next(256);
            File.WriteAllBytes(folder + "damaged.mp4", damaged);
            new qb_media_composer.QbMediaComposer().ProcessUnstableMedia(folder + "damaged.mp4", done.Add);
            Assert.True(done.TryTake(out result, 60000));
            Assert.NotNull(((qb_media_composer.QbMediaComposer.FFMpegResult)result).error);
            // A byte-for-byte match shows the damaged input was left as it was when the job
            // failed.
            Assert.Equal(damaged, File.ReadAllBytes(folder + "damaged.mp4"));
        }

        [Fact]
        public void GetAudioFileFromVideo_AndSaveStreamToFile_TakeOutTheAudio()
        {
            string folder = Media.NewFolder("audio");
            // The target asks for .wav, but the result is sound.aac holding AAC, so the extension
            // follows the extracted stream.
            var audio = Host.Result("GetAudioFileFromVideo_Async", new { inputFile = Media.Video, targetFolder = folder, targetFile = "sound.wav" });
            MediaJobTests.AssertRendered(audio);
            Assert.Equal(folder + "sound.aac", audio["file"]);
            Assert.Equal("aac", Media.Probe(folder + "sound.aac", "stream=codec_name"));

            // Two sine tracks lasting 1 s and 2 s are mapped in as audio streams 0 and 1.
            string twoTracks = Media.Make("two_tracks.mp4", "-f lavfi -i sine=d=1 -f lavfi -i sine=d=2 -map 0 -map 1 -c:a aac");
            // streamNumber 1 selects the second track, and its 2 s length tells it apart from the
            // first.
            MediaJobTests.AssertRendered(Host.Result("SaveStreamToFileFromMediaContainerFile_Async", new { inputFile = twoTracks, mediaType = "audio", streamNumber = 1, targetFolder = folder, targetFileName = "second.m4a" }));
            Assert.InRange(double.Parse(Media.Probe(folder + "second.m4a", "format=duration")), 1.9, 2.1);
        }

        [Fact]
        public void GenerateVideoFrame_SavesTheFrame_OrTheLastOnePastTheEnd()
        {
            string folder = Media.NewFolder("frame");
            // The expected name ends with the requested timing in milliseconds.
            var frame = Host.Result("GenerateVideoFrame_Async", new { videoFullPath = Media.Video, targetFolder = folder, timingInMS = 1500 });
            MediaJobTests.AssertRendered(frame);
            Assert.Equal(folder + "video_fr2_1500.png", frame["file"]);

            // 9000 ms lies past the end of the clip, so the job falls back to -sseof -1, which
            // seeks relative to the end of the file, and saves a frame from the last second.
            var last = Host.Result("GenerateVideoFrame_Async", new { videoFullPath = Media.Video, targetFolder = folder, timingInMS = 9000 });
            MediaJobTests.AssertRendered(last);
            Assert.Contains("-sseof -1", (string)last["command"]);
        }

        [Fact]
        public void GenerateFreezeFrame_LoopedWrapsAround_NotLoopedTakesTheLastFrame()
        {
            // A looped request at 4000 ms must equal a plain request at 1000 ms, which is the wrap
            // a 3000 ms clip gives (4000 − 3000 = 1000).
            var looped = Host.Result("GenerateFreezeFrame_Async", new { videoFullPath = Media.Video, timingInMS = 4000, isLooped = true });
            var wrapped = Host.Result("GenerateFreezeFrame_Async", new { videoFullPath = Media.Video, timingInMS = 1000, isLooped = false });
            // 7000 ms without looping runs past the end and takes the -sseof -1 path.
            var pastTheEnd = Host.Result("GenerateFreezeFrame_Async", new { videoFullPath = Media.Video, timingInMS = 7000, isLooped = false });

            MediaJobTests.AssertRendered(looped);
            MediaJobTests.AssertRendered(wrapped);
            MediaJobTests.AssertRendered(pastTheEnd);
            Assert.Equal(File.ReadAllBytes((string)wrapped["file"]), File.ReadAllBytes((string)looped["file"]));
            Assert.Contains("-sseof -1", (string)pastTheEnd["command"]);

            // This second input shares the file name video.mp4 but lives in another folder and is
            // 160x120, so a frame made from Media.Video must not be handed back for it.
            string sameName = Media.Make("other/video.mp4", "-f lavfi -i testsrc=s=160x120:r=25:d=3 -c:v libx264 -pix_fmt yuv420p");
            var other = Host.Result("GenerateFreezeFrame_Async", new { videoFullPath = sameName, timingInMS = 1000, isLooped = false });
            MediaJobTests.AssertRendered(other);
            Assert.Equal("160,120", Media.Probe((string)other["file"], "stream=width,height"));
        }

        [Fact]
        public void AppendBlobToVideo_WritesTheBlobAsAVideo_ThenAppendsTheNext()
        {
            // The "new/" subfolder does not exist yet, so the job has to create it.
            string folder = Media.NewFolder("blob") + "new/";
            string blob = "data:video/mp4;base64," + Convert.ToBase64String(File.ReadAllBytes(Media.Fragmented));

            // The first call writes the blob as a new file of about 1 s, and Next returns its
            // path.
            Assert.Equal(folder + "blob.mp4", Host.Invoke("AppendBlobToVideo_Async", new { blob, targetFolder = folder, targetFile = "blob.mp4" }).Next());
            Assert.InRange(double.Parse(Media.Probe(folder + "blob.mp4", "format=duration")), 0.9, 1.2);
            // Appending the same blob again roughly doubles the duration, and afterwards the
            // folder still holds a single file.
            Assert.Equal(folder + "blob.mp4", Host.Invoke("AppendBlobToVideo_Async", new { blob, targetFolder = folder, targetFile = "blob.mp4" }).Next());
            Assert.InRange(double.Parse(Media.Probe(folder + "blob.mp4", "format=duration")), 2.0, 2.4);
            Assert.Equal(new[] { "blob.mp4" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void WriteDataUriToMediaFile_ConvertsAudioAndVideo()
        {
            string folder = Media.NewFolder("datauri");
            // Each pair is a target name and a data URI: MPEG audio is written to an .mp4, and the
            // test video is sent as WebM.
            foreach (var (name, uri) in new[] { ("sound.mp4", "data:audio/mpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(MediaJobTests.Sfx))), ("clip.mp4", "data:video/webm;base64," + Convert.ToBase64String(File.ReadAllBytes(Media.Video))) })
            {
                var calls = new Calls();
                // This entry point takes three strings. The return value is stored on Calls, and
                // each callback is collected for NextObject.
                DllBridge.DllBridge.InvokeSpecialStringStringString(Host.Instance, "WriteDataUriToMediaFile_Async", folder, name, uri, s => calls.Return = s, calls.Callbacks.Add);
                MediaJobTests.AssertRendered(calls.NextObject());
            }

            Assert.Equal("aac", Media.Probe(folder + "sound.mp4", "stream=codec_name"));
            // ffprobe prints one codec per line, and "\r" is removed so Windows line endings still
            // compare equal.
            Assert.Equal("h264\naac", Media.Probe(folder + "clip.mp4", "stream=codec_name").Replace("\r", ""));
            // No intermediate "*.temp.*" file may remain after the conversions.
            Assert.Empty(Directory.GetFiles(folder, "*.temp.*"));
        }

        [Fact]
        public void StopAllRenders_StopsARunningRecording()
        {
            string folder = Media.NewFolder("stop_all");
            // Next waits for the first callback. The sleep then gives the recording time to write
            // data before it is stopped.
            Host.Invoke("RecordVideoFromWindow_Async", new { windowTitle = "Game", videoSize = "160x120", offsetX = 0, offsetY = 0, audioDevice = "Microphone", targetFolder = folder }).Next();
            Thread.Sleep(1500);

            // isForce is set with a 1000 ms delay, and the job answers "Stopped". The following
            // sleep lets the recording finish before it is probed.
            Assert.Equal("Stopped", Host.Invoke("StopAllRenders_Async", new { isForce = true, forceDelayInMS = 1000 }).Next());
            Thread.Sleep(500);
            // The stopped recording must still hold a readable video stream at the requested
            // 160x120.
            Assert.Equal("160,120", Media.Probe(folder + "record.mp4", "stream=width,height -select_streams v"));
        }
    }
}
