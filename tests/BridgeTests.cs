/*
 * Drives DllBridge's static entry points and the composer's settings jobs, checking both the
 * immediate return of each call and the callback values it yields. Named instances live in one
 * static store that every test shares. Tests that change settings first create an instance under a
 * fresh name, so their encoder and paths stay apart from the default instance the other tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 1-8: DllBridge's entry points and the composer's settings.</summary>
    public class BridgeTests
    {
        [Fact]
        public void LoadDllAssemblies_ReportsEachFileByNameOrError()
        {
            var results = new List<string>();
            // The file list is one comma-separated string, and each file is reported in order: the
            // loaded one by its assembly name, the absent one as "Error: " plus the file name.
            DllBridge.DllBridge.LoadDllAssemblies("qb_media_composer.dll,missing.dll", results.Add);

            Assert.Equal(2, results.Count);
            Assert.Equal("qb_media_composer", results[0]);
            Assert.StartsWith("Error: missing.dll", results[1]);
        }

        [Fact]
        public void CreateInstance_MakesANamedInstance_AndRefusesAnAssemblyNotLoaded()
        {
            DllBridge.DllBridge.LoadDllAssemblies("qb_media_composer.dll", s => { });
            DllBridge.DllBridge.CreateInstance("qb_media_composer", "qb_media_composer.QbMediaComposer", "created");
            // A newly created instance answers "software" before any SetEncoder call, which shows
            // the default encoder.
            Assert.Equal("software", Host.Invoke("GetEncoder_Async", "{}", "created").Next());

            var console = new StringWriter();
            TextWriter original = Console.Out;
            // Console output is captured because a refused CreateInstance shows up as a printed
            // error rather than a throw out of the bridge; the finally block puts the original
            // writer back so later tests still print.
            Console.SetOut(console);
            try
            {
                // System.Xml was never loaded through the whitelist, so the lookup in
                // allowedAssemblies fails and no instance named "refused" is stored.
                DllBridge.DllBridge.CreateInstance("System.Xml", "System.Xml.XmlDocument", "refused");
                Calls calls = Host.Invoke("GetEncoder_Async", "{}", "refused");
                Assert.Null(calls.Return);
                // Invoking a name that was never stored fails the instances lookup, so there is no
                // return value and the callback carries a KeyNotFoundException message.
                Assert.Contains("KeyNotFoundException", calls.Next());
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Contains("Error: CreateInstance", console.ToString());
            Assert.Contains("System.Xml", console.ToString());
        }

        [Fact]
        public void Invoke_GivesTheImmediateReturnAndTheLateCallback()
        {
            Calls calls = Host.Invoke("GetMediaFileInfo_Async", new { filePath = "/missing/file.mp4" });

            // The callback brings the missing-file error, while the return value is a GUID: the
            // call answers with an id straight away and reports its outcome later.
            Assert.Equal("File doesn't exists: /missing/file.mp4", calls.Next());
            Assert.True(Guid.TryParse(calls.Return, out _));
        }

        [Fact]
        public void Invoke_HandsACallbackOfSeveralValuesOnAsOneArray()
        {
            object[] values = Host.Invoke("GetBinaryFile2_Async", new { filePath = "/missing/file.mp4", bufferSize = 10 }).NextArray();

            // The method's callback takes three values, so CallbackOfType wraps it and the three
            // values arrive as one object[] in their original order.
            Assert.Equal(new object[] { false, "File doesn't exists: /missing/file.mp4", false }, values);
        }

        [Fact]
        public void InvokeSpecialStringStringString_WritesADataUri()
        {
            string folder = Media.NewFolder("datauri_text");
            var calls = new Calls();
            // Three string arguments go in with separate return and callback delegates; "hello",
            // base64-encoded inside a text/plain data URI, should come back as the written file's
            // text.
            DllBridge.DllBridge.InvokeSpecialStringStringString(Host.Instance, "WriteDataUriToMediaFile_Async", folder, "note.txt",
                "data:text/plain;base64," + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("hello")), s => calls.Return = s, calls.Callbacks.Add);

            Dictionary<string, object> result = calls.NextObject();
            Assert.Equal(folder + "note.txt", result["file"]);
            Assert.Equal("hello", File.ReadAllText(folder + "note.txt"));
        }

        [Fact]
        public void InvokeMethod_WritesABinaryFile_AndSendsAThrowToTheErrorCallback()
        {
            string folder = Media.NewFolder("binary");
            Calls calls = Host.InvokeMethod("WriteLocalBinaryFile_Async", new { folder, fileName = "a.bin", content = Convert.ToBase64String(new byte[] { 1, 2, 3 }) });
            // The six-value callback reports success as "true" with an empty error, and the four
            // unused slots come through as the text "null".
            Assert.Equal(new object[] { "true", "", "null", "null", "null", "null" }, calls.NextArray());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(folder + "a.bin"));

            // Without content the job throws, the KeyNotFoundException reaches the callback, and
            // no file is written.
            calls = Host.InvokeMethod("WriteLocalBinaryFile_Async", new { folder, fileName = "b.bin" });
            Assert.Contains("KeyNotFoundException", calls.Next());
            Assert.False(File.Exists(folder + "b.bin"));
        }

        [Fact]
        public void Init_ReadsSettingsFromJson_AndItsEncoderProbeEndsOnSoftware()
        {
            Host.NewInstance("init");
            // Setting intel first shows that the probe Init starts replaces an earlier choice.
            Host.Invoke("SetEncoder_Async", new { p_strEncoder = "intel" }, "init").Next();

            Assert.Equal("", Host.Invoke("Init_Async", new { fromElectron = true, editorResourcesFullPath = "/editor/resources" }, "init").Next());

            Assert.Equal("/editor/resources", Host.Invoke("GetAppPath_Async", "{}", "init").Next());
            // The probe finishes after Init returns, so the encoder is polled up to 100 times at
            // 100 ms (about ten seconds) until it reads software.
            for (int i = 0; i < 100 && Host.Invoke("GetEncoder_Async", "{}", "init").Next() != "software"; i++) Thread.Sleep(100);
            Assert.Equal("software", Host.Invoke("GetEncoder_Async", "{}", "init").Next());
        }

        [Fact]
        public void SetEncoder_TakesAValidOption_AndRefusesAnInvalidOne()
        {
            Host.NewInstance("encoder");

            // An unknown option is refused with an error and leaves the encoder at software.
            Assert.Contains("Invalid hardware option: gpu", Host.Invoke("SetEncoder_Async", new { p_strEncoder = "gpu" }, "encoder").Next());
            Assert.Equal("software", Host.Invoke("GetEncoder_Async", "{}", "encoder").Next());

            Assert.Equal("", Host.Invoke("SetEncoder_Async", new { p_strEncoder = "intel" }, "encoder").Next());
            Assert.Equal("intel", Host.Invoke("GetEncoder_Async", "{}", "encoder").Next());
        }

        [Fact]
        public void GetAppPath_IsTheFolderAbovePlugins()
        {
            // With no instance name the default instance is used, and its app path is the parent
            // folder of the plugins path.
            Assert.Equal(Path.GetDirectoryName(Host.Plugins), Host.Invoke("GetAppPath_Async", "{}").Next());
        }
    }
}
