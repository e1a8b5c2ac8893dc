using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

// The tests share one composer instance and its renderer keys, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Calls the composer through DllBridge as a host does: loaded once by name from the plugins
    /// folder, then called with JSON.
    /// </summary>
    static class Host
    {
        public const string Instance = "composer";
        public static readonly string Plugins = Path.GetDirectoryName(typeof(Host).Assembly.Location);
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static Host()
        {
            // The composer's temp folder, where it caches some results, starts empty.
            if (Directory.Exists(Path.GetTempPath() + "MedalTemp")) Directory.Delete(Path.GetTempPath() + "MedalTemp", true);
            DllBridge.DllBridge.LoadDllAssemblies("qb_media_composer.dll", s => { });
            NewInstance(Instance);
        }

        /// <summary>Another composer instance, created as the host creates one.</summary>
        public static string NewInstance(string name)
        {
            DllBridge.DllBridge.CreateInstance("qb_media_composer", "qb_media_composer.QbMediaComposer", name);
            return name;
        }

        public static Calls Invoke(string method, object args, string instance = Instance)
        {
            var calls = new Calls();
            DllBridge.DllBridge.Invoke(instance, method, args as string ?? Json.Serialize(args), s => calls.Return = s, calls.Callbacks.Add);
            return calls;
        }

        public static Calls InvokeMethod(string method, object args, string instance = Instance)
        {
            var calls = new Calls();
            DllBridge.DllBridge.InvokeMethod(instance, method, args as string ?? Json.Serialize(args),
                (s1, s2, s3, s4, s5, s6) => calls.Return = s1,
                (s1, s2, s3, s4, s5, s6) => calls.Callbacks.Add(Json.Serialize(new[] { s1, s2, s3, s4, s5, s6 })),
                (s1, s2, s3, s4, s5, s6) => calls.Successes.Add(Json.Serialize(new[] { s1, s2, s3, s4, s5, s6 })));
            return calls;
        }

        /// <summary>The defaults, with the properties of fields set over them.</summary>
        public static Dictionary<string, object> With(Dictionary<string, object> defaults, object fields)
        {
            foreach (PropertyInfo property in fields?.GetType().GetProperties() ?? new PropertyInfo[0]) defaults[property.Name] = property.GetValue(fields);
            return defaults;
        }

        /// <summary>The late callback of Invoke, parsed as JSON.</summary>
        public static Dictionary<string, object> Result(string method, object args, int seconds = 60)
        {
            return Invoke(method, args).NextObject(seconds);
        }
    }

    class Calls
    {
        public string Return;
        /// <summary>Invoke's callback, or InvokeMethod's first (error) callback as a JSON array of its six slots.</summary>
        public readonly BlockingCollection<string> Callbacks = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Successes = new BlockingCollection<string>();

        public string Next(int seconds = 60)
        {
            Assert.True(Callbacks.TryTake(out string s, seconds * 1000), "no callback within " + seconds + " s");
            return s;
        }

        public Dictionary<string, object> NextObject(int seconds = 60)
        {
            return (Dictionary<string, object>)Host.Json.DeserializeObject(Next(seconds));
        }

        public object[] NextArray(int seconds = 60)
        {
            return (object[])Host.Json.DeserializeObject(Next(seconds));
        }
    }

    /// <summary>Test media, made once with the machine's ffmpeg.</summary>
    static class Media
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "qb_media_composer_tests") + "/";

        /// <summary>A 3 s 320x240 h264/aac mp4 at 25 fps.</summary>
        public static string Video => Make("video.mp4", "-f lavfi -i testsrc=s=320x240:r=25:d=3 -f lavfi -i sine=f=440:d=3 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest");

        /// <summary>A 1 s fragmented mp4, readable without seeking.</summary>
        public static string Fragmented => Make("fragmented.mp4", "-f lavfi -i testsrc=s=320x240:r=25:d=1 -f lavfi -i sine=d=1 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest -movflags frag_keyframe+empty_moov+default_base_moof");

        public static string Make(string name, string ffmpegArgs)
        {
            string path = Folder + name;
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var process = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + ffmpegArgs + " \"" + path + "\"") { UseShellExecute = false });
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            return path;
        }

        /// <summary>ffprobe's csv values of the entries, e.g. "stream=width,height".</summary>
        public static string Probe(string path, string entries)
        {
            return Run("ffprobe", "-v error -show_entries " + entries + " -of csv=p=0 \"" + path + "\"").Trim();
        }

        public static string Run(string program, string arguments)
        {
            return System.Text.Encoding.UTF8.GetString(RunBytes(program, arguments));
        }

        public static byte[] RunBytes(string program, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            return output.ToArray();
        }

        /// <summary>The alpha values of the picture's pixels at the points.</summary>
        public static int[] Alpha(string picture, params (int x, int y)[] points)
        {
            return points.Select(p => (int)RunBytes("ffmpeg", "-v error -i \"" + picture + "\" -vf alphaextract,crop=1:1:" + p.x + ":" + p.y + " -f rawvideo -")[0]).ToArray();
        }

        /// <summary>Whether mp4info finds the file fragmented.</summary>
        public static bool IsFragmented(string path)
        {
            return Run(Host.Plugins + "/mp4info.exe", "--fast --format json \"" + path + "\"").Contains("\"fragments\": true");
        }

        /// <summary>A new empty folder for one test's output, ending with a slash.</summary>
        public static string NewFolder(string name)
        {
            string folder = Folder + name + "/";
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
