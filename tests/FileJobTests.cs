/*
 * Runs the file jobs through DllBridge against small media files made with ffmpeg by Media.Make,
 * using a local Server for the downloads. Depending on the job, results are read as dictionaries,
 * arrays or plain strings. Lengths and durations are checked through Media.Probe rather than by
 * trusting what the job itself reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Jobs that download, copy, fragment, probe or clear files, through DllBridge.</summary>
    public class FileJobTests
    {
        [Fact]
        public void GetMetadataOfMediaFile_ListsTheGlobalTags()
        {
            // A one-second sine tone with a title tag and a comment whose value itself contains
            // '='.
            string tagged = Media.Make("tagged.mp4", "-f lavfi -i sine=d=1 -metadata title=Highlight -metadata comment=a=b");

            var tags = Host.Invoke("GetMetadataOfMediaFile_Async", new { fullFilePath = tagged }).NextArray()
                .Cast<Dictionary<string, object>>().ToDictionary(tag => (string)tag["key"], tag => (string)tag["value"]);

            // The title is listed, while the comment holding '=' is missing from the tags.
            Assert.Equal("Highlight", tags["title"]);
            Assert.False(tags.ContainsKey("comment"));
        }

        [Fact]
        public void DownloadVideoFileToFolder_AndPreloadAudio_FetchFromTheServer()
        {
            string folder = Media.NewFolder("download");
            string sfx = MediaJobTests.Sfx;
            using (var server = new Server(Media.Folder))
            {
                // With isAddTimestamp false, the saved name still gets a trailing underscore
                // before its extension.
                var video = Host.Result("DownloadVideoFileToFolder_Async", new { videoRemotePath = server.Url + "video.mp4", targetFolder = folder, videoFile = "downloaded", isAddTimestamp = false });
                object[] audio = Host.Invoke("PreloadAudio_Async", new { audioPathList = new[] { server.Url + "sfx.mp3", server.Url + "missing.mp3" }, targetFolder = folder }).NextArray();

                Assert.Equal(true, video["Item1"]);
                Assert.Equal(folder + "downloaded_.mp4", video["Item2"]);
                // PreloadAudio answers each entry in order, with the local path or with null for
                // the file the server lacks.
                Assert.Equal(new object[] { folder + "sfx.mp3", null }, audio);
            }
            Assert.Equal(File.ReadAllBytes(Media.Video), File.ReadAllBytes(folder + "downloaded_.mp4"));
            Assert.Equal(File.ReadAllBytes(sfx), File.ReadAllBytes(folder + "sfx.mp3"));
        }

        [Fact]
        public void ClearStorageFromOldResults_AndClearTempFolder_DeleteTheFolders()
        {
            string folder = Media.NewFolder("old_results");
            File.WriteAllText(folder + "old.txt", "old");
            // A folder under the system temp path that ClearTempFolder is expected to delete.
            string temp = Path.GetTempPath() + "MedalTemp/";
            Directory.CreateDirectory(temp);
            File.WriteAllText(temp + "cached.txt", "cached");

            Assert.Equal("success", Host.Result("ClearStorageFromOldResults_Async", new { targetFolder = folder })["status"]);
            Assert.Equal("success", Host.Result("ClearTempFolder_Async", "{}")["status"]);

            Assert.False(Directory.Exists(folder));
            Assert.False(Directory.Exists(temp));
            // Asking to clear /tmp gives status error.
            Assert.Equal("error", Host.Result("ClearStorageFromOldResults_Async", new { targetFolder = "/tmp" })["status"]);
        }

        [Fact]
        public void CopyFileToFolderAndFragment_CopiesConvertsAndSegments()
        {
            string folder = Media.NewFolder("copy");
            string clip = Media.Make("clip.mov", "-f lavfi -i testsrc=s=320x240:r=25:d=1 -c:v libx264 -pix_fmt yuv420p");
            string scenes = Media.Make("scenes.mp4", "-f lavfi -i \"color=red:s=160x120:r=25:d=1[a];color=blue:s=160x120:r=25:d=1[b];[a][b]concat=2\" -c:v libx264 -pix_fmt yuv420p");
            // Only the first three callback values are kept: the target path or paths, the error
            // text, and "true" when the file was split into segments.
            object Copy(string source, string name, int maxFileSizeInBytes) => Host.InvokeMethod("CopyFileToFolderAndFragment_Async", new { sourceFile = source, newFileName = name, folder, segmentDuration = 1, maxFileSizeInBytes, isNoTimestamp = true }).NextArray().Take(3).ToArray();

            // An mp4 under the size limit is copied byte for byte.
            Assert.Equal(new object[] { folder + "copy.mp4", "", "false" }, Copy(Media.Video, "copy.mp4", 100000000));
            Assert.Equal(File.ReadAllBytes(Media.Video), File.ReadAllBytes(folder + "copy.mp4"));

            // A mov source is converted into a fragmented mp4.
            Assert.Equal(new object[] { folder + "converted.mp4", "", "false" }, Copy(clip, "converted.mp4", 100000000));
            Assert.True(Media.IsFragmented(folder + "converted.mp4"));

            // The 1000-byte limit forces segmenting at 1 s, so the two-second source becomes
            // part_000 and part_001 joined by "|||", and no single file is kept.
            Assert.Equal(new object[] { folder + "segmented/part_000.mp4|||" + folder + "segmented/part_001.mp4", "", "true" }, Copy(scenes, "segmented.mp4", 1000));
            Assert.False(File.Exists(folder + "segmented.mp4"));
        }

        [Fact]
        public void GenerateFragmentForHugeMedia_MakesTheSegmentOfTheIndex()
        {
            // -g 25 at 25 fps puts a keyframe every second, so segment cuts can fall on whole
            // seconds.
            string video = Media.Make("ten_seconds.mp4", "-f lavfi -i testsrc=s=160x120:r=25:d=10 -c:v libx264 -g 25 -pix_fmt yuv420p");
            string part = Path.Combine(Media.Folder, "ten_seconds", "part_001_002.mp4");
            // The part is deleted first so that the job has to create it again.
            if (File.Exists(part)) File.Delete(part);

            // segmentIndex 1 with 2 s segments gives part_001_002, in a folder named after the
            // source, covering about 2 s.
            Assert.Equal(part, Host.Invoke("GenerateFragmentForHugeMedia_Async", new { sourceFile = video, segmentIndex = 1, segmentDuration = 2 }).Next());

            Assert.InRange(double.Parse(Media.Probe(part, "format=duration")), 1.9, 2.1);
            // A missing source answers with the text "false".
            Assert.Equal("false", Host.Invoke("GenerateFragmentForHugeMedia_Async", new { sourceFile = "/missing.mp4", segmentIndex = 0, segmentDuration = 2 }).Next());
        }

        [Fact]
        public void FragmentVideo_AndFragmentAudio_WriteFragmentedMp4s()
        {
            string folder = Media.NewFolder("fragment");
            MediaJobTests.AssertRendered(Host.Result("FragmentVideo_Async", new { fullPath = Media.Video, fullTarget = folder + "video.mp4" }));
            MediaJobTests.AssertRendered(Host.Result("FragmentAudio_Async", new { fullPath = MediaJobTests.Sfx, fullfullTargetPath = folder + "audio.mp4" }));

            foreach (string file in new[] { "video.mp4", "audio.mp4" })
                Assert.True(Media.IsFragmented(folder + file));
        }

        [Fact]
        public void GetMediaFileInfo_WithAndWithoutVfr_AndTheAudioHealthCheck()
        {
            string ntsc = Media.Make("ntsc.mp4", "-f lavfi -i testsrc=s=320x240:r=30000/1001:d=1 -c:v libx264 -pix_fmt yuv420p");

            var info = Host.Result("GetMediaFileInfo_Async", new { filePath = Media.Video });
            Assert.Equal(true, info["hasAudio"]);
            // The duration is in milliseconds: the 3 s video gives 3000.
            Assert.Equal(3000, info["duration"]);
            Assert.Equal(new object[] { 320, 240, "h264", 25, false }, new[] { info["width"], info["height"], info["outVideoContainer"], info["frameRate"], info["vfrMode"] });
            var vfr = Host.Result("GetMediaFileInfoSkipVFR_Async", new { filePath = ntsc });
            // 30000/1001 fps is reported as 30 with vfrMode true, and the source has no audio.
            Assert.Equal(new object[] { 30, true, false }, new[] { vfr["frameRate"], vfr["vfrMode"], vfr["hasAudio"] });

            Assert.Equal(true, Host.Result("HealthCheckFileForAudio", new { filePath = Media.Video })["result"]);
            var missing = Host.Result("HealthCheckFileForAudio", new { filePath = "/missing.mp4" });
            Assert.Equal(false, missing["result"]);
            Assert.Equal("File doesn't exist or failed reading: /missing.mp4", missing["error"]);
        }

        [Fact]
        public void GetAudioFileDuration_AnswersSeconds()
        {
            // The duration is given as whole seconds in a string: "3".
            Assert.Equal("3", Host.Invoke("GetAudioFileDuration_Async", new { filePath = Media.Video }).Next());
            Assert.Equal("File doesn't exists: /missing.mp3", Host.Invoke("GetAudioFileDuration_Async", new { filePath = "/missing.mp3" }).Next());
        }

        [Fact]
        public void ExtractTrackNames_ListsTheNamesOfTheTracks()
        {
            string named = Media.Make("named.mp4", "-f lavfi -i testsrc=d=1 -f lavfi -i sine=d=1 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest -metadata:s:v:0 title=Game -metadata:s:a:0 title=Microphone");

            // The path goes in as a raw string, not JSON, and the names come back as a JSON array
            // in stream order.
            Assert.Equal("[\"Game\",\"Microphone\"]", Host.Invoke("ExtractTrackNames", named).Next());
            Assert.StartsWith("Error: ", Host.Invoke("ExtractTrackNames", "/missing.mp4").Next());
        }

        [Fact]
        public void RunSnipping_CutsThirtySecondsFromAConcatList()
        {
            string video = Media.Make("ten_seconds.mp4", "-f lavfi -i testsrc=s=160x120:r=25:d=10 -c:v libx264 -g 25 -pix_fmt yuv420p");
            string list = Media.Folder + "snip.txt";
            // Four copies of a 10 s video in an ffconcat list make 40 s, enough for a 30 s cut
            // starting at 5 s.
            File.WriteAllText(list, "ffconcat version 1.0\nfile '" + video + "'\nfile '" + video + "'\nfile '" + video + "'\nfile '" + video + "'\n");

            // Called directly on a new QbMediaComposer and waited on through Result.
            var result = new qb_media_composer.QbMediaComposer().RunSnipping(list, "00:00:05", 7).Result;

            // The output lands in a folder under the temp path, and its name includes the 7 passed
            // in.
            Assert.Equal(Path.GetTempPath() + "MedalTemp/f30sec7.mp4", result.file);
            Assert.InRange(double.Parse(Media.Probe(result.file, "format=duration")), 29.9, 30.1);
        }
    }
}
