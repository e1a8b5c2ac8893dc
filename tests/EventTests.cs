/*
 * Checks progress polling, the listener callbacks and the two migration jobs that report progress.
 * Each test gets its own named instance, so the events one test raises stay out of the others.
 * Listener callbacks come after the calls that cause them, so tests take them from Successes with
 * a timeout instead of reading them at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 9, 10 and 49: progress polling, events and the migrations that report progress.</summary>
    public class EventTests
    {
        /// <summary>A new instance, set up as the editor sets it up: Init with fromElectron.</summary>
        static string ElectronInstance(string name)
        {
            // Init runs with fromElectron set, and the fetch that follows empties whatever Init
            // raised, so later fetches hold only the events of the test.
            Host.Invoke("Init_Async", new { fromElectron = true, editorResourcesFullPath = Host.Plugins }, Host.NewInstance(name)).Next();
            Host.Invoke("FetchProgressStack_Async", "{}", name).Next();
            return name;
        }

        [Fact]
        public void FetchProgress_AnswersWhatWasRaisedSinceTheLastFetch()
        {
            string instance = ElectronInstance("polled");
            // A short 2 s render into a new folder; the callback only reports whether it started,
            // and the return value is the key its progress appears under.
            Calls render = Host.Invoke("CreateRichHighlight_Async", new { inputJsons = new[] { MediaJobTests.Clip(Media.Video, "video", 2000) }, filterJsons = new string[0], resolution = "320x240", canvasResolution = "320x240", targetFolder = Media.NewFolder("polled"), targetFileName = "polled", bitrateFactor = 2 }, instance);
            Assert.Null(render.NextObject()["error"]);

            Dictionary<string, object> state = Host.Invoke("FetchProgressState_Async", "{}", instance).NextObject();
            // Progress comes in after the call returns, so the state is polled up to 50 times at
            // 100 ms, about five seconds.
            for (int i = 0; i < 50 && !state.ContainsKey(render.Return); i++)
            {
                Thread.Sleep(100);
                state = Host.Invoke("FetchProgressState_Async", "{}", instance).NextObject();
            }
            Assert.True(state.ContainsKey(render.Return), "no render progress under the render's pid");

            Dictionary<string, object> stack = Host.Invoke("FetchProgressStack_Async", "{}", instance).NextObject();
            // The stack keeps one list per event name: sendMessage holds the ffmpeg command line,
            // and the last OnFFmpegLog entry is the output header.
            Assert.Contains(((object[])stack["sendMessage"]).Cast<string>(), message => message.Contains("ffmpeg.exe -hide_banner -t 2 -i"));
            Assert.Contains("Output #0, mp4", ((object[])stack["OnFFmpegLog"]).Cast<string>().Last());

            // A second fetch no longer holds sendMessage, which shows that fetching empties the
            // stack.
            Assert.DoesNotContain("sendMessage", Host.Invoke("FetchProgressStack_Async", "{}", instance).NextObject().Keys);
        }

        [Fact]
        public void ListenToTimedEvent_GetsATickEverySecond()
        {
            // Each tick is a JSON array whose first item is "timed event " followed by a time.
            Calls ticks = Host.InvokeMethod("ListenToTimedEvent_Async", "{}");

            Assert.True(ticks.Successes.TryTake(out string first, 3000), "no tick");
            Assert.True(ticks.Successes.TryTake(out string second, 3000), "no second tick");
            // The prefix is cut off by its own length, which leaves only the time to parse.
            DateTime firstTime = DateTime.Parse(((string)((object[])Host.Json.DeserializeObject(first))[0]).Substring("timed event ".Length));
            DateTime secondTime = DateTime.Parse(((string)((object[])Host.Json.DeserializeObject(second))[0]).Substring("timed event ".Length));
            // Two ticks in a row must be 0.5 to 1.5 s apart, which leaves room for timer and
            // scheduling delays around the one-second period.
            Assert.InRange((secondTime - firstTime).TotalSeconds, 0.5, 1.5);
        }

        [Fact]
        public void Listeners_GetMessagesFFmpegLogsAndDownloadProgress()
        {
            string instance = Host.NewInstance("listened");
            // All three listeners are registered before any job runs, so they catch what the probe
            // and the download raise.
            Calls messages = Host.InvokeMethod("ListenToSendMessage_Async", "{}", instance);
            Calls logs = Host.InvokeMethod("ListenToFFmpegLog_Async", "{}", instance);
            Calls downloads = Host.InvokeMethod("ListenToMediaDownloadProgress_Async", "{}", instance);
            string folder = Media.NewFolder("listened");

            Host.Invoke("GetMetadataOfMediaFile_Async", new { fullFilePath = Media.Video }, instance).Next();
            // A local server hands out the media folder, and disposing it right after the download
            // stops it.
            using (var server = new Server(Media.Folder))
            {
                Host.Invoke("DownloadVideoFileToFolder_Async", new { videoRemotePath = server.Url + "video.mp4", targetFolder = folder, videoFile = "listened", isAddTimestamp = false }, instance).Next();
            }

            // Messages arrive as JSON text, so the quotes around the path show up escaped as \" in
            // the command.
            Assert.Contains(messages.Successes, message => message.Contains("-i \\\"" + Media.Video + "\\\" -f ffmetadata -"));
            Assert.Contains(logs.Successes, log => log.Contains("Output #0, ffmetadata"));
            Assert.True(downloads.Successes.TryTake(out string progress, 5000), "no download progress");
            // The first item of a progress event is the remote URL on the local server.
            Assert.StartsWith("[\"" + "http://127.0.0.1:", progress);
        }

        [Fact]
        public void MigrateJsonFilesAndMigrateFolder_CompleteWithTwoProgressListeners()
        {
            string instance = ElectronInstance("migrating");
            Calls progress = Host.InvokeMethod("ListenToFFmpegRenderProgress_Async", "{}", instance);
            string folder = Media.NewFolder("migrate");
            Directory.CreateDirectory(folder + "json");
            Directory.CreateDirectory(folder + "moved/sub");
            // The project file holds a backslash path, written in JSON with doubled backslashes,
            // and a forward-slash copy of it; both should be rewritten.
            File.WriteAllText(folder + "json/project.json", "{\"clip\":\"C:\\\\Old\\\\clip.mp4\",\"copy\":\"C:/Old/clip.mp4\"}");
            File.WriteAllText(folder + "moved/a.txt", "a");

            // The progressId values "json" and "folder" come back as the first item of each
            // progress event.
            var json = Host.Invoke("MigrateJsonFiles_Async", new { fullSourceFolder = folder + "json", fullTargetFolder = folder + "json2", originalContainer = "C:\\Old", targetContainer = "D:\\New", progressId = "json" }, instance).NextObject();
            Assert.Null(json["error"]);
            // Both path forms now start with D:\New, and the source file is gone, so the files
            // were moved, not copied.
            Assert.Equal("{\"clip\":\"D:\\\\New\\\\clip.mp4\",\"copy\":\"D:/New/clip.mp4\"}", File.ReadAllText(folder + "json2/project.json"));
            Assert.False(File.Exists(folder + "json/project.json"));

            var moved = Host.Invoke("MigrateFolder_Async", new { source = folder + "moved", target = folder + "target", progressId = "folder" }, instance).NextObject();
            Assert.Null(moved["error"]);
            Assert.True(File.Exists(folder + "target/a.txt"));
            Assert.True(Directory.Exists(folder + "target/sub"));

            // Progress ids are collected until one second passes with no new event.
            var ids = new List<string>();
            while (progress.Successes.TryTake(out string raised, 1000)) ids.Add((string)((object[])Host.Json.DeserializeObject(raised))[0]);
            Assert.Contains("json", ids);
            Assert.Contains("folder", ids);
        }
    }
}
