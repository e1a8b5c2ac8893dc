/*
 * Exposes the composer's file, download and ffmpeg fragmenting operations to a host that sends a
 * JSON string and a callback. Each *_Async entry point parses its JSON with getJsonObj, reads
 * named fields and forwards them to the typed method of the same name. Those methods do their work
 * on a task, a dedicated thread or a thread-pool item, and report by invoking the callback instead
 * of returning a value. Media work goes through RunFFMPEG, and the background work waits on it
 * synchronously before checking the result's error and file fields. Shared state includes the
 * encoder setting, TempFolder, and activeFileReads, which GetBinaryFile2 polls and
 * StopGetBinaryFile clears to end a streaming read.
 */
namespace qb_media_composer {
    using System;
    using System.Web.Script.Serialization;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    public partial class QbMediaComposer
    {
        /// <summary>
        /// Only the three exact lowercase values are accepted. "Nvidia", an empty string or null
        /// throws, and the stored encoder keeps its previous value.
        /// </summary>
        public void SetEncoder(string p_strEncoder)
        {
            if (p_strEncoder != "nvidia" && p_strEncoder != "intel" && p_strEncoder != "software")
            {
                throw new Exception("Invalid hardware option: " + p_strEncoder);
            }
            else
            {
                encoder = p_strEncoder;
            }
        }

        public void GetEncoder_Async(string jsonString, Action<object> callback)
        {
            // The JSON argument is ignored. The current encoder string is passed back as the
            // single callback argument.
            callback(GetEncoder().ToString());
        }

        public string GetEncoder()
        {
            return encoder;
        }

        public void GetAppPath_Async(string jsonString, Action<object> callback)
        {
            try{
                // Any exception is returned through the same callback as text, so a caller
                // receives either a path or an exception dump. Both are strings.
                callback(GetAppPath());
            }catch(Exception e){
                callback(e.ToString());
            }
        }

        /// <summary>
        /// Under Electron the configured EDITOR_RESOURCES_PATH is used. Otherwise the result is the
        /// executing assembly's directory with its last 8 characters removed; a 20-character
        /// directory yields its first 12. A directory shorter than 8 characters makes Substring
        /// throw, and the catch then returns the exception message in place of a path.
        /// </summary>
        public string GetAppPath()
        {
            String resVal;
            try{
                if (FROM_ELECTRON){
                    resVal = EDITOR_RESOURCES_PATH;
                }else{
                    string executingLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // The null-conditional operator yields null when GetDirectoryName returns
                    // null, so no Substring call is attempted in that case.
                    resVal = executingLocation?.Substring(0, executingLocation.Length -8);
                }
            }catch(Exception ex){
                resVal = ex.Message;
            }
            return resVal;  
        }

        public void DownloadVideoFileToFolder_Async(string jsonString, Action<object> callback)
        {
            // All four keys are required. A missing key or a non-boolean isAddTimestamp throws
            // here, outside any try block, so the exception reaches the host and the callback is
            // never invoked.
            Dictionary<string, object> data = getJsonObj(jsonString);

            string videoRemotePath = data["videoRemotePath"].ToString();
            string targetFolder = data["targetFolder"].ToString();
            string videoFile = data["videoFile"].ToString();
            bool isAddTimestamp = bool.Parse(data["isAddTimestamp"].ToString());

            DownloadVideoFileToFolder(videoRemotePath, targetFolder, videoFile, isAddTimestamp, callback);
        }

        public void DownloadVideoFileToFolder(string videoRemotePath, string targetFolder, string videoFile, bool isAddTimestamp, Action<object> callback)
        {
            // Without a timestamp the underscore is still added. Example: videoFile "clip" gives
            // "clip_.mp4"; with the timestamp it gives "clip_<ticks>.mp4".
            string timestampStr = isAddTimestamp ? DateTime.Now.Ticks.ToString() : "";
            string targetFileName = videoFile + "_" + timestampStr + ".mp4";

            // The target path is built by plain concatenation, so targetFolder must already end
            // with a directory separator. Example: "C:\out\" + "clip_.mp4".
            CreateOrValidateFolder(targetFolder);

            // The continuation runs once the download task finishes. Both branches pass the whole
            // tuple to the callback; a failure also logs the tuple's second item through
            // ExternalMessage.
            GetOrDownloadFileAsync(videoRemotePath, targetFolder + targetFileName).ContinueWith((task) =>
            {
                if (!task.Result.Item1)
                {
                    ExternalMessage("Failed downloading video" + task.Result.Item2);
                    callback(task.Result);
                    return;
                }
                else
                {
                    callback(task.Result);
                }
            });
        }

        public void ClearStorageFromOldResults_Async(string jsonString, Action<object> callback)
        {
            string targetFolder = getJsonObj(jsonString)["targetFolder"].ToString();

            ClearStorageFromOldResults(targetFolder, callback);
        }

        public void ClearStorageFromOldResults(string targetFolder, Action<object> callback)
        {
            // A dedicated thread blocks on the deletion so the caller returns at once. The
            // callback receives whatever DeleteFolderAsync produced as its result.
            new Thread(() =>
                    {
                        var deleteFolderTask = DeleteFolderAsync(targetFolder);
                        Task.WaitAll(deleteFolderTask);
                        callback(deleteFolderTask.Result);
                    }).Start();
        }

        public void PreloadAsset_Async(string jsonString, Action<object> callback)
        {

            // The three keys are required. localFileName may be a short string to keep the asset's
            // own file name (see PreloadAsset).
            Dictionary<string, object> data = getJsonObj(jsonString);

            string assetPath = data["assetPath"].ToString();
            string localFileName = data["localFileName"].ToString();
            string targetFolder = data["targetFolder"].ToString();

            PreloadAsset(assetPath, localFileName, targetFolder, callback);
        }

        /// <summary>
        /// Downloads an asset into targetFolder and, where possible, converts it to a fragmented
        /// copy whose name ends in "_f" before the extension. The callback receives a path string
        /// on success or false on failure. An existing fragmented copy short-circuits everything;
        /// otherwise the method downloads, rejects tiny files, re-muxes or re-encodes MP4,
        /// transcodes to WebM when the requested extension calls for it, and falls back to the raw
        /// downloaded path.
        /// </summary>
        public void PreloadAsset(string assetPath, string localFileName, string targetFolder, Action<object> callback)
        {
            // Everything runs on the thread pool. The download and ffmpeg tasks below are awaited
            // with Task.WaitAll, which blocks that pool thread, not the caller.
            Task.Run(() =>
            {
                CreateOrValidateFolder(targetFolder);
                try
                {
                    string fileName = Path.GetFileName(assetPath);
                    // The override applies only when localFileName is longer than one character.
                    // An empty or single-character name keeps the asset's file name. A null name
                    // throws and is reported as false by the catch.
                    if (localFileName.Length > 1)
                    {
                        fileName = localFileName;
                    }
                    string targetFile = targetFolder + fileName;
                    // Example: fileName "intro.mp4" with folder "C:\cache\" gives
                    // "C:\cache\intro_f.mp4". A name without ".mp4", such as "a.webm", gives a
                    // path equal to folder + fileName.
                    string fragmentedFilePath = targetFolder + fileName.Replace(".mp4", "_f.mp4");

                    // If the converted output is already present, nothing is downloaded. Repeat
                    // calls for the same asset return the existing file, which this method does
                    // not refresh.
                    if (File.Exists(fragmentedFilePath))
                    {
                        callback(fragmentedFilePath);
                        return;
                    }

                    bool isExtensionChanged = false;
                    // The downloaded file keeps the source's extension, compared
                    // case-insensitively. Example: localFileName "a.webm" with asset "x.mp4"
                    // downloads to "a.mp4" and sets the flag used by the WebM branch below.
                    if (!Path.GetExtension(targetFile).ToLower().Equals(Path.GetExtension(assetPath).ToLower()))
                    {
                        targetFile = Path.ChangeExtension(targetFile, Path.GetExtension(assetPath));
                        isExtensionChanged = true;
                    }

                    var task = GetOrDownloadFileAsync(assetPath, targetFile);
                    Task.WaitAll(task);
                    // The tuple's second item is used as the local path and is also included in
                    // the failure message.
                    var localFileAbsPath = task.Result.Item2;
                    if (!task.Result.Item1 || !File.Exists(localFileAbsPath))
                    {
                        ExternalMessage("Failed downloading asset " + localFileAbsPath);
                        callback(false);
                        return;
                    }
                    // The file is opened only to read its length. FileShare.Read lets other
                    // readers open it at the same time.
                    using (var fs = new FileStream(localFileAbsPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // A download under 100 bytes is treated as a failure even though the file
                        // exists. The small file is not deleted here.
                        if (fs.Length < 100)
                        {
                            ExternalMessage(string.Format("Downloaded asset is too small ({0}), considering it as a failure: {1}", fs.Length, localFileAbsPath));
                            callback(false);
                            return;
                        }
                        else if (Path.GetExtension(fileName).ToLower().Equals(".mp4"))
                        {
                            string parms = "-c copy";

                            string decoder = "";
                            // A source whose last dot-separated part is exactly "mp4" is
                            // stream-copied. Anything else is re-encoded with the encoder and
                            // decoder snippets. Example: "X.MP4" or "a.mp4?x=1" takes the
                            // re-encode path because the comparison is case-sensitive and includes
                            // everything after the last dot.
                            if (!(assetPath.Split('.').Last().Equals("mp4")))
                            {
                                parms = GetVideoEncodingSnippet();
                                decoder = GetVideoDecodingSnippet();
                            }

                            // The output path is passed separately, quoted, as RunFFMPEG's second
                            // argument. The command adds faststart+frag_keyframe movflags, a
                            // keyframe interval of 30 (-g 30) and an output rate of 30 (-r 30).
                            var command = " " + decoder + " -i \"" + localFileAbsPath + "\" -movflags faststart+frag_keyframe -g 30 " + parms + " -r 30";
                            ExternalMessage(command);
                            var task2 = RunFFMPEG(command, "\"" + fragmentedFilePath + "\"");
                            Task.WaitAll(task2);
                            if (VERBOSE_MODE) Console.WriteLine("Done");

                            // On success the unfragmented download is deleted and the output path
                            // is returned. On failure control falls through to the WebM check and
                            // then to the raw-path fallback, so the caller may receive the
                            // unconverted file.
                            if (task2.Result.error == null && File.Exists(task2.Result.file))
                            {
                                DeleteFile(localFileAbsPath);
                                callback(task2.Result.file);
                                return;
                            }
                        }

                        // This applies only when the download's extension was changed and the
                        // requested name ends in .webm. The downloaded file is then transcoded
                        // into the requested format.
                        if (isExtensionChanged && Path.GetExtension(fragmentedFilePath).Equals(".webm")) // if requested targetFile extension differ from one that came from downloaded file
                        {
                            // The command encodes VP9 with a single thread and frame-parallel off,
                            // and forces the WebM container regardless of the input.
                            string command = "-i \"" + localFileAbsPath + "\"  -c:v libvpx-vp9 -threads 1 -frame-parallel 0 -f webm ";
                            ExternalMessage(command);
                            var task2 = RunFFMPEG(command, "\"" + fragmentedFilePath + "\"");
                            Task.WaitAll(task2);
                            if (VERBOSE_MODE) Console.WriteLine("Done");
                            if (task2.Result.error == null && File.Exists(task2.Result.file))
                            {
                                DeleteFile(localFileAbsPath);
                                callback(task2.Result.file);
                                return;
                            }
                        }

                        // This is reached for assets that are neither converted MP4 nor WebM, or
                        // whose conversion failed. The callback gets the downloaded file's path.
                        callback(localFileAbsPath);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from CreateOrValidateFolder or a null argument,
                    // is logged and reported as false.
                    ExternalMessage(ex.Message);
                    callback(false);
                }
            });
        }

        public void PreloadAudio_Async(string jsonString, Action<object> callback)
        {

            Dictionary<string, object> data = getJsonObj(jsonString);

            // audioPathList may arrive as a single string, an array or be absent.
            // ObjectToStringArray normalises each of these to a string array.
            string[] audioPathList = ObjectToStringArray(data["audioPathList"]);
            string targetFolder = data["targetFolder"].ToString();

            PreloadAudio(audioPathList, targetFolder, callback);
        }

        /// <summary>
        /// All downloads start at once, one per path, into targetFolder plus the path's file name.
        /// An entry whose setup throws is logged and skipped, so the result array can be shorter
        /// than the input. An empty list makes WhenAll complete immediately, and the callback gets
        /// an empty array.
        /// </summary>
        public void PreloadAudio(string[] audioPathList, string targetFolder, Action<object> callback)
        {
            CreateOrValidateFolder(targetFolder);
            var audioDownloadTasks = new List<Task<Tuple<bool, string>>>();
            foreach (string audioPath in audioPathList)
            {
                try
                {
                    string fileName = Path.GetFileName(audioPath);
                    string targetFile = targetFolder + fileName;
                    audioDownloadTasks.Add(
                        GetOrDownloadFileAsync(audioPath, targetFile)
                    );
                }catch (Exception ex)
                {
                    ExternalMessage(ex.Message);
                }
            }

            // If any download task faults, task.Result throws inside the continuation. The catch
            // then sends the message string instead of an array, so callers must check the
            // result's type.
            Task.WhenAll(audioDownloadTasks).ContinueWith((task) =>
            {
                try
                {
                    List<string> downloadedPaths = new List<string>();
                
                    foreach ( var downResult in task.Result )
                    {
                        // Failed downloads are logged but their second item is still added. The
                        // returned array therefore keeps one entry per started download, including
                        // failures.
                        if (!downResult.Item1) 
                        {
                            ExternalMessage("Failed downlaoding audio " + downResult.Item2); 
                        }
                        downloadedPaths.Add(downResult.Item2);

                    }
                    callback(downloadedPaths.ToArray());
                }
                catch (Exception ex)
                {
                    ExternalMessage(ex.Message);
                    callback(ex.Message);
                }
            });
        }


        public void CopyFileToFolderAndFragment_Async(string jsonString, Action<object, object, object, object, object, object> callback, Action<object, object, object, object, object, object> callback2) // callback2 is needed because browser expects callbacks with 6 arguments.
        {
            // sourceFile, newFileName, folder, segmentDuration and maxFileSizeInBytes are
            // required. The two numbers must be whole integers, so "1.5" throws from int.Parse
            // before any work starts.
            Dictionary<string, object> data = getJsonObj(jsonString);

            string sourceFile = data["sourceFile"].ToString();
            string newFileName = data["newFileName"].ToString();
            string folder = data["folder"].ToString();
            int segmentDuration = int.Parse(data["segmentDuration"].ToString());
            int maxFileSizeInBytes = int.Parse(data["maxFileSizeInBytes"].ToString());
            bool isNoTimestamp = false;
            try{
                // isNoTimestamp is optional. A missing key or an unparseable value leaves it
                // false, because the empty catch swallows the parse error.
                if ( data.ContainsKey("isNoTimestamp") ){
                    isNoTimestamp = bool.Parse(data["isNoTimestamp"].ToString());
                }
            }catch(Exception){ }

            // The inner three-argument callback is widened to the host's six-argument shape by
            // padding with nulls. callback2 is not used on this path.
            CopyFileToFolderAndFragment(
                    sourceFile: sourceFile,
                    newFileName: newFileName,
                    folder: folder,
                    segmentDuration: segmentDuration,
                    maxFileSizeInBytes: maxFileSizeInBytes,
                    callback: (s1, s2, s3) => callback(s1, s2, s3, null, null, null),
                    isNoTimestamp: isNoTimestamp
                );
        }



        /// <summary>
        /// Copies or transcodes sourceFile into folder and, for oversized video, re-encodes it into
        /// fixed-duration segments in a subfolder. The callback gets (result, error, isSegmented):
        /// result is a path, a separator-joined list of segment paths, or false. A null callback
        /// returns before any work is scheduled.
        /// </summary>
        public void CopyFileToFolderAndFragment(string sourceFile, string newFileName, string folder, int segmentDuration, int maxFileSizeInBytes, Action<object , object , object > callback, bool isNoTimestamp = false )
        {
            if (callback == null) return;

            try
            {
                Task.Run(() =>
                {
                    string destFile = string.Empty;
                    try
                    {
                        CreateOrValidateFolder(folder);
                        // When newFileName is empty, the source path itself supplies the name;
                        // GetFileNameWithoutExtension drops its directory part. Commas are
                        // removed. Example: "a,b.mov" with ticks T becomes "ab_T.mov", or "ab.mov"
                        // when isNoTimestamp is true.
                        string simpleName = string.IsNullOrEmpty(newFileName) ? sourceFile : newFileName;

                        simpleName = simpleName.Replace(",", "");
                        string timestamp = isNoTimestamp ? "" : ("_" + DateTime.Now.Ticks.ToString());
                        string destFileName = Path.GetFileNameWithoutExtension(simpleName) + timestamp + Path.GetExtension(simpleName);

                        // This check runs before any destination path is chosen. A missing source
                        // is therefore reported by the catch below with an empty destination in
                        // the message.
                        if (!File.Exists(sourceFile))
                        {
                            throw new FileNotFoundException(sourceFile);
                        }

                        destFile = Path.Combine(folder, destFileName);
                        if (File.Exists(destFile))
                        {
                            // Tries the names " (2)" through " (19)", eighteen candidates in all.
                            // Example: "ab_T (2).mov". If every candidate exists, a
                            // FileLoadException is thrown and reported by the catch as a failure.
                            for (int i = 2; File.Exists(destFile) && i < 20; i++)
                            {
                                var newName = Path.GetFileNameWithoutExtension(simpleName) + timestamp + " (" + i + ")" + Path.GetExtension(simpleName);
                                destFile = Path.Combine(folder, newName);
                            }
                            if (File.Exists(destFile))
                            {
                                throw new FileLoadException("Too many files exists");
                            }
                        }
                        // Differing extensions, compared case-insensitively, mean ffmpeg
                        // transcodes instead of copying. Only an .mp4 destination gets fragmenting
                        // movflags and the encoder snippet; other targets use ffmpeg's defaults
                        // for that extension. Example: source "clip.mov" with newFileName
                        // "clip.mp4".
                        if (!Path.GetExtension(sourceFile).ToLower().Equals(Path.GetExtension(destFile).ToLower()))
                        {
                            string parms = string.Empty;
                            if (Path.GetExtension(destFile).ToLower().Equals(".mp4"))
                            {
                                parms = " -movflags frag_keyframe+empty_moov+default_base_moof " + GetVideoEncodingSnippet();
                            }
                            var task = RunFFMPEG("-i \"" + sourceFile + "\"" + parms + " ", destFile);
                            Task.WaitAll(task);
                            // Any non-empty error string is a failure. An empty error with no
                            // output file, or with an output path that no longer exists, is also a
                            // failure.
                            if (!string.IsNullOrEmpty(task.Result.error))
                            {
                                callback(false, task.Result.error, false);
                                return;
                            }
                            if (string.IsNullOrEmpty(task.Result.file) || !File.Exists(task.Result.file))
                            {
                                callback(false, "Failed to transcode file", false);
                                return;
                            }
                        }
                        else
                        {
                            // A plain copy with overwrite set to false. A file that appears
                            // between the existence checks above and this call throws, and the
                            // catch reports it.
                            File.Copy(sourceFile, destFile, false);
                        }

                        var destFileInfo = new FileInfo(destFile);
                        // Segmentation applies only when the copy is larger than
                        // maxFileSizeInBytes and the source extension is listed in
                        // SUPPORTED_VIDEO_FILE_EXTENSIONS. Example: limit 50,000,000 and an 80 MB
                        // listed video gets segmented. A source with an unlisted extension is
                        // returned whole regardless of size.
                        if (destFileInfo.Length > maxFileSizeInBytes &&
                            SUPPORTED_VIDEO_FILE_EXTENSIONS.Contains(Path.GetExtension(sourceFile).ToLower())
                           )
                        {

                            // Segments go into a subfolder of folder named after the destination
                            // file without its extension. Example: "C:\media\ab_T\".
                            string subfolder = Path.Combine(folder, Path.GetFileNameWithoutExtension(destFileName));
                            CreateOrValidateFolder(subfolder);

                            string firstFile = Path.Combine(subfolder, "part_%3d.mp4");

                            // Segments are encoded from the original sourceFile, not the copy.
                            // Each segment is segmentDuration seconds long (-segment_time), and
                            // -reset_timestamps 1 makes each part start its timestamps at zero.
                            // The %3d in the output name is filled in by ffmpeg's segment muxer
                            // with a running number.
                            var task = RunFFMPEG("-i \"" + sourceFile + "\" " + GetVideoEncodingSnippet() + " " + string.Format("-segment_time {0} -f segment -reset_timestamps 1 ", segmentDuration), firstFile);
                            Task.WaitAll(task);
                            if (!string.IsNullOrEmpty(task.Result.error))
                            {
                                callback(false, task.Result.error, false);
                                return;
                            }
                            // The reported file field is split on MULTIPLE_OUTPUTS_SEPARATOR, and
                            // every listed segment must exist for the run to count as successful.
                            if (string.IsNullOrEmpty(task.Result.file) || !task.Result.file.Split(new[] { MULTIPLE_OUTPUTS_SEPARATOR }, StringSplitOptions.None).All(File.Exists))
                            {
                                callback(false, "Failed to create first segment", false);
                                return;
                            }
                            // Once the segments exist, the full-size copy is deleted. The caller
                            // gets the joined segment list and true as the third argument.
                            File.Delete(destFile);

                            callback(task.Result.file, "", true);
                            return;
                        }

                        // This is the unsegmented case. The caller gets the single destination
                        // path and false as the third argument.
                        callback(destFile, "", false);
                    }
                    catch (Exception ex)
                    {
                        // destFile is still empty here if the failure happened before the
                        // destination was chosen, for example a missing source.
                        callback(false, string.Format("unexpected error when trying to write from '{0}' to '{1}' : {2}", sourceFile, destFile, ex), false);
                    }
                });
            }
            catch (Exception ex)
            {
                // This outer catch covers only scheduling the task. Failures inside the task are
                // reported by the inner catch.
                callback(false, string.Format("error: {0}", ex), false);
            }
        }


        public void GenerateFragmentForHugeMedia_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, object> data = getJsonObj(jsonString);

            string sourceFile = data["sourceFile"].ToString();
            int segmentIndex = int.Parse(data["segmentIndex"].ToString());
            int segmentDuration = int.Parse(data["segmentDuration"].ToString());

            // The host sees only the first value, which is false on failure. The error text is
            // printed only in VERBOSE_MODE and is otherwise dropped.
            GenerateFragmentForHugeMedia(
                    sourceFile: sourceFile,
                    segmentIndex: segmentIndex,
                    segmentDuration: segmentDuration, 
                    callback: (ret, err) => {
                                    if ( err != null && VERBOSE_MODE ) Console.WriteLine("GenerateFragmentForHugeMedia_Async Error: " + err.ToString());
                                    callback(ret); 
                                }    
                );
        }

        /// <summary>
        /// Produces one on-demand segment of a large source. Segments are stored in a subfolder
        /// next to the source, named after the source's base name, with file names from
        /// GetPartNameForMinute(segmentIndex). An existing segment is returned immediately. The
        /// callback gets (path, null) or (false, message).
        /// </summary>
        public void GenerateFragmentForHugeMedia(string sourceFile, int segmentIndex, int segmentDuration, Action<object , object > callback)
        {
            if (callback == null) return;

            try
            {
                Task.Run(() =>
                {
                    string destFile = string.Empty;
                    try
                    {
                        if (!File.Exists(sourceFile))
                        {
                            throw new FileNotFoundException(sourceFile);
                        }

                        string subFolder = Path.Combine(Path.GetDirectoryName(sourceFile), Path.GetFileNameWithoutExtension(sourceFile));
                        CreateOrValidateFolder(subFolder);

                        // Reusing GetPartNameForMinute's name for the index lets repeated requests
                        // for the same index find the earlier output.
                        destFile = Path.Combine(subFolder, GetPartNameForMinute(segmentIndex));

                        if (File.Exists(destFile))
                        {
                            callback(destFile, null);
                            return;
                        }

                        string parms = FRAGMENT_VIDEO_SNIPPET + " " + GetVideoEncodingSnippet();

                        // -ss and -t come before -i, so they apply to the input. The start offset
                        // is segmentIndex * segmentDuration seconds. Example: index 3 with
                        // duration 60 gives "-ss 180 -t 60".
                        var task = RunFFMPEG(string.Format("-ss {0} -t {1} -i \"{2}\" {3} ", segmentIndex * (segmentDuration), segmentDuration, sourceFile, parms), destFile);
                        Task.WaitAll(task);
                        if (!string.IsNullOrEmpty(task.Result.error))
                        {
                            callback(false, task.Result.error);
                            return;
                        }
                        if (string.IsNullOrEmpty(task.Result.file) || !File.Exists(task.Result.file))
                        {
                            callback(false, "Failed to create segment");
                            return;
                        }

                        callback(task.Result.file, null);
                    }
                    catch (Exception ex)
                    {
                        // destFile is still empty if the source was missing, because the throw
                        // comes before the path is built.
                        callback(false, string.Format("unexpected error when trying to write from '{0}' to '{1}' : {2}", sourceFile, destFile, ex));
                    }
                });
            }
            catch (Exception ex)
            {
                callback(false, string.Format("error: {0}", ex));
            }
        }




        public Task<FFMpegResult> RunSnipping(string sourceVideoToSnip, string timestampToStartSnipping, int fileIndex)
        {
            // Cuts 30 seconds with stream copy starting at the given timestamp, and -sn drops
            // subtitle streams. -ss follows -i here, so it applies to the output. The timestamp
            // string goes into the command line unvalidated.
            var encodedPart = "-safe 0 -i " + QuoteCommandLineArgument(sourceVideoToSnip) + " -vcodec copy -acodec copy " + "-ss " + timestampToStartSnipping + " -t 00:00:30 -sn";
            // Output goes to TempFolder as "f30sec" + fileIndex + ".mp4". The task is returned
            // without waiting, so the caller decides when to await it.
            return RunFFMPEG(encodedPart, "\"" + TempFolder + "f30sec" + fileIndex + ".mp4\"");
        }

        public void FragmentVideo_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, object> data = getJsonObj(jsonString);

            string fullPath = data["fullPath"].ToString();
            string fullTarget = data["fullTarget"].ToString();

            FragmentVideo(fullPath, fullTarget, callback);
        }
        /// <summary>
        /// Re-muxes to a fragmented MP4 with an empty moov box and default-base-moof, using stream
        /// copy and no re-encoding. A null callback skips the work entirely.
        /// </summary>
        public void FragmentVideo(string fullPath, string fullTarget, Action<object> callback)
        {
            if (callback == null) return;

            Task.Run(() =>
            {
                try{
                    // QuoteFFmpegPath throws ArgumentException for an empty or invalid path. The
                    // catch below turns that into an FFMpegResult carrying the error.
                    string parms = " -i " + QuoteFFmpegPath(fullPath) + " -movflags frag_keyframe+empty_moov+default_base_moof -c copy";
                    ExternalMessage(parms);

                    var task = RunFFMPEG(parms, QuoteFFmpegPath(fullTarget));
                    Task.WaitAll(task);
                    if ( VERBOSE_MODE ) Console.WriteLine("Done");

                    // The command string is passed along with the result so
                    // CheckFFmpegResultAndCallback can decide what the callback receives.
                    CheckFFmpegResultAndCallback(parms,task.Result,callback);
                }catch(Exception e){
                    callback(new FFMpegResult{ error = string.Format("Exception FragmentVideo : {0}",e)});
                }
            });
        }

        public void FragmentAudio_Async(string jsonString, Action<object> callback)
        {
            Dictionary<string, object> data = getJsonObj(jsonString);

            string fullPath = data["fullPath"].ToString();
            // The target is read from the key "fullfullTargetPath", not the "fullTarget" key used
            // by FragmentVideo_Async. Hosts must send that exact key.
            string fullTarget = data["fullfullTargetPath"].ToString();

            FragmentAudio(fullPath, fullTarget, callback);
        }

        public void FragmentAudio(string fullPath, string fullTarget, Action<object> callback)
        {
            if (callback == null) return;

            Task.Run(() =>
            {
                try{
                    // No codec options are given, so ffmpeg uses its default codecs for MP4. -f
                    // mp4 forces the container whatever extension the target has.
                    string parms = " -i " + QuoteFFmpegPath(fullPath) + " " +  "-movflags frag_keyframe+faststart -f mp4";
                    ExternalMessage(parms);

                    var task = RunFFMPEG(parms, QuoteFFmpegPath(fullTarget));
                    Task.WaitAll(task);
                    if ( VERBOSE_MODE ) Console.WriteLine("Done");
                    CheckFFmpegResultAndCallback(parms,task.Result,callback);
                }catch(Exception e){
                    callback(new FFMpegResult{ error = string.Format("Exception FragmentAudio : {0}",e)});
                }
            }); 
        }

        // runs ffmpeg and saves the output to a file so we don't have to process it again
        //  returns false if the result is cached already, the callback is called with the cached result
        //  returns true if processing was needed, the callback is called with the new result before returning
        private bool GetCachedFFMPEGResult(string command, string resultFileName,  Action< string > callback, bool isSeparateOutputOnly = false, string alternateFileName = null, bool isWrittenByCommand = false, bool isFFProbe = false )
        {
            // A fresh Guid serves as the run id, so each call that actually runs ffmpeg or ffprobe
            // gets its own id.
            var pid = Guid.NewGuid();
            return GetCachedFFMPEGResult(command, resultFileName, pid, callback, isSeparateOutputOnly, alternateFileName, isWrittenByCommand, isFFProbe);
        }

        private bool GetCachedFFMPEGResult(string command, string resultFileName, Guid pid,  Action< string > callback, bool isSeparateOutputOnly = false, string alternateFileName = null, bool isWrittenByCommand = false, bool isFFProbe = false )
        {
            // Results are cached as text files in TempFolder under resultFileName. A file counts
            // as cached only when it exists and is over 10 bytes, so an empty or tiny file is
            // recomputed.
            string resultFilePath = TempFolder + resultFileName;
            FileInfo info = new FileInfo(resultFilePath);
            info.Refresh();
            
            Task<FFMpegResult> runTask;
            // if already cached, return it
            if (info.Exists && info.Length > 10)
            {
                string resultText = File.ReadAllText(resultFilePath);
                callback(resultText);
                return false;
            }

            // The alternate name is consulted only when the primary cache file is absent or too
            // small. A hit here also returns false.
            if (alternateFileName != null) // for pass 0, the result file is different so maybe its there
            {
                info = new FileInfo(TempFolder + alternateFileName);
                info.Refresh();
                if (info.Exists && info.Length > 10)
                {
                    string resultText = File.ReadAllText(TempFolder + alternateFileName);
                    callback(resultText);
                    return false;
                }
            }

            // isFFProbe selects ffprobe instead of ffmpeg. Both receive the run id and the flag
            // for reading separate output.
            if ( !isFFProbe ) runTask = RunFFMPEG(command, pid, "", "", isSeparateOutputOnly);
            else runTask = RunFFProbe(command, pid, isSeparateOutputOnly);

            // The trailing .Result blocks the calling thread until the continuation finishes. An
            // exception thrown inside the continuation resurfaces here wrapped in an
            // AggregateException, which callers such as GetAudioFileDuration catch.
            return runTask.ContinueWith( (task) =>
            {
                if (task.Result.error != null)
                {
                    throw new Exception(task.Result.error);
                }
                else if ( task.Result.isCancelled )
                {
                    // A cancelled run reports "cancelled", writes nothing to the cache and returns
                    // false, the same value as a cache hit.
                    callback("cancelled");
                    return false;
                }
                else
                {
                    if (isWrittenByCommand)
                    {
                        // The FileInfo snapshot was taken before the command ran, so it must be
                        // refreshed to see the file the command wrote.
                        info.Refresh();
                        if (info.Exists && info.Length > 10 ) // verify result is already writtem by command and not empty
                        {
                            string resultText = File.ReadAllText(resultFilePath);
                            callback(resultText);
                        }
                        else
                        {
                            throw new Exception("Expected result file is missing or empty");
                        }
                    }
                    else
                    { 
                        // When the command doesn't write the file itself, the captured output
                        // becomes the cached text. The callback runs before the write, so a write
                        // failure throws after the caller has already received the result.
                        string resultText = isSeparateOutputOnly ? task.Result.separateOutput : task.Result.output;
                        callback(resultText);
                        File.WriteAllText(resultFilePath, resultText);
                    }
                    return true;
                }
            }).Result; // wait for result since we're handling it synchronously
        }

        public string GetMediaFileInfoSkipVFR_Async(string jsonString, Action<object> callback)
        {
            string filePath = getJsonObj(jsonString)["filePath"].ToString();
            // Passes both the callback result and HandleGetMediaFileInfo's return value through to
            // the host.
            return GetMediaFileInfoSkipVFR(filePath, callback);
        }

        public string GetMediaFileInfoSkipVFR(string filePath, Action<object> callback)
        {
            // This variant passes false as HandleGetMediaFileInfo's third argument.
            // GetMediaFileInfo passes true; the two methods differ in nothing else.
            return HandleGetMediaFileInfo(filePath, callback, false);
        }

        public string GetMediaFileInfo_Async(string jsonString, Action<object> callback)
        {
            string filePath = getJsonObj(jsonString)["filePath"].ToString();
            return GetMediaFileInfo(filePath, callback);
        }

        public string GetMediaFileInfo(string filePath, Action<object> callback)
        {
            return HandleGetMediaFileInfo(filePath, callback, true);
        }

        public void GetAudioFileDuration_Async(string jsonString, Action<object> callback)
        {
            string filePath = getJsonObj(jsonString)["filePath"].ToString();

            GetAudioFileDuration(filePath, callback);
        }

        public void GetAudioFileDuration(string filePath, Action<object> callback)
        {
            if (callback == null) return;

            // The callback gets a float number of seconds on success or a string on failure, so
            // callers distinguish the two by type.
            Task.Run(()=>
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        callback("File doesn't exists: " + filePath);
                        return;
                    }
                }catch(Exception ex){
                    callback(string.Format("Exception GetTextFile : {0}",ex));
                    return;
                }

                try
                {
                    // The cache file name is built from the path's string hash. Example: a hash of
                    // 12345 gives "AFD_12345.txt" in TempFolder.
                    string resultFileName = string.Format("AFD_{0}.txt", filePath.GetHashCode());

                    string command = "-i \"" + filePath + "\" -";
                    GetCachedFFMPEGResult(command, resultFileName, (output) =>
                    {
                        // The parsed duration is in milliseconds and is converted to seconds.
                        // Example: 83500 becomes 83.5.
                        float msDuration = GetDurationFromFFMpegOutput(output);
                        float duration = msDuration / 1000f;
                        callback(duration);
                    });
                }
                catch (Exception e)
                {
                    // This catches the wrapped exception raised when the ffmpeg run reports an
                    // error or GetCachedFFMPEGResult throws.
                    callback("Fail to read file " + e);
                }
            });
        }

        public void GetBinaryFile_Async(string jsonString, Action<object, object, object, object> callback)
        {
            Dictionary<string, object> data = getJsonObj(jsonString);

            string filePath = data["filePath"].ToString();
            // offset and limit must parse as 32-bit integers, so this reads at most the first 2 GB
            // of any file by offset.
            int offset = int.Parse(data["offset"].ToString());
            int limit = int.Parse(data["limit"].ToString());


            GetBinaryFile(filePath, offset, limit, callback );
        }

        /// <summary>
        /// Returns one chunk of a file to the host as (success, payload, mimeType, fileLength). On
        /// success the payload is the chunk's bytes as comma-separated decimals; on failure it is a
        /// message. The MIME type is looked up only for the first chunk (offset 0), so later chunks
        /// report an empty MIME string.
        /// </summary>
        public void GetBinaryFile(string filePath, int offset, int limit, Action<object, object, object, object> callback)
        {
            if (callback == null) return;

            Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        callback(false,"File doesn't exists: " + filePath, false, false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    callback(false,string.Format("Exception GetTextFile : {0}", ex), false, false);
                    return;
                }
                string mimeType = string.Empty;
                if (offset == 0)
                {
                    try
                    {
                        // A lookup exception is only logged. The empty MIME string that results
                        // then causes the first request to be rejected below.
                        mimeType = GetMimeType(filePath);
                    }
                    catch (Exception ex)
                    {
                        ExternalMessage("GetCodecString exception: " + ex);
                    }
                }

                // The MIME lookup runs on the task, and the file read is handed on to a separate
                // thread-pool item. The task body returns as soon as the item is queued.
                ThreadPool.QueueUserWorkItem(target =>
                {
                    try
                    {
                        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            
                            // Reject the first request if file is not fragmented.
                            if (offset == 0 && string.IsNullOrEmpty(mimeType))
                            {
                                callback(false,"File isn't fragmented", false, fs.Length);
                                return;
                            }

                            // The chunk is the remaining length capped at the larger of
                            // MAX_FULL_LOAD_FILE_SIZE_IN_BYTES and limit, so limit can only
                            // enlarge a chunk. Example: with a maximum of 1,000,000 and a
                            // 5,000,000-byte file, limit 200,000 reads 1,000,000 bytes and limit
                            // 2,000,000 reads 2,000,000.
                            var bufferSize = (int)Math.Min(fs.Length - offset, Math.Max(this.MAX_FULL_LOAD_FILE_SIZE_IN_BYTES, limit));
                            // An offset equal to the file length gives zero and is reported as
                            // having no content. An offset past the end gives a negative size, and
                            // allocating the buffer then throws into the catch.
                            if (bufferSize == 0)
                            {
                                callback(false,"file has no content", mimeType, fs.Length);
                                return;
                            }

                            if (offset > 0)
                            {
                                fs.Seek(offset, SeekOrigin.Begin);
                            }

                            var buffer = new byte[bufferSize];
                            var numBytes = bufferSize;
                            int bufferPos = 0;
                            // A read may return fewer bytes than requested, so the loop advances
                            // bufferPos until the buffer is full or the stream ends.
                            while (numBytes > 0)
                            {
                                var read = fs.Read(buffer, bufferPos, numBytes);

                                if (read == 0)
                                {
                                    break;
                                }

                                bufferPos += read;
                                numBytes -= read;
                            }

                            // Each byte becomes decimal text. Example: bytes 0, 255, 16 become
                            // "0,255,16", so the payload is roughly three to four times the chunk
                            // size.
                            callback(true, String.Join<byte>(",", buffer), mimeType, fs.Length);
                        }

                    }
                    catch (Exception e)
                    {
                        callback(false,"Fail to read file " + e.ToString(), false, false);
                    }
                });
            });
        }

        public void GetBinaryFile2_Async(string jsonString, Action<object, object, object> callback)
        {
            Dictionary<string, object> data = getJsonObj(jsonString);

            string filePath = data["filePath"].ToString();
            int bufferSize = int.Parse(data["bufferSize"].ToString());

            GetBinaryFile2(filePath,  bufferSize , callback);
        }

        /// <summary>
        /// Streams a whole file to the host in chunks. The callback fires once up front with (true,
        /// mimeType, length); the data itself is delivered through SendFileBuffer. Unlike
        /// GetBinaryFile, a MIME lookup failure is reported and stops the read, and an empty MIME
        /// string is not rejected.
        /// </summary>
        public void GetBinaryFile2(string filePath,  int bufferSize, Action<object, object, object> callback)
        {
            if (callback == null) return;

            Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        callback(false, "File doesn't exists: " + filePath, false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    callback(false, string.Format("Exception GetTextFile : {0}", ex), false);
                    return;
                }
                string mimeType;
                try
                {
                    mimeType = GetMimeType(filePath);
                }
                catch (Exception ex)
                {
                    ExternalMessage("GetCodecString exception: " + ex);
                    callback(false, ex.Message, false);
                    return;
                }

                ThreadPool.QueueUserWorkItem(target =>
                {
                    try
                    {
                        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The success callback comes before any data is sent. The path is then
                            // registered in activeFileReads so StopGetBinaryFile can end the loop.
                            callback(true, mimeType, fs.Length);
                            activeFileReads.Add(filePath);

                            int offset = 0;

                            // Membership of filePath in activeFileReads is the only stop signal.
                            // It is checked before each chunk, so a stop takes effect after the
                            // chunk in progress.
                            while (offset < fs.Length && activeFileReads.Contains(filePath))
                            {
                                // Example: a 2,500-byte file with bufferSize 1,000 is sent as
                                // ranges [0,1000), [1000,2000) and [2000,2500). A bufferSize of
                                // zero logs a message and ends the read after the initial success
                                // callback.
                                var loadAmountBytes = (int)Math.Min(fs.Length - offset, bufferSize);
                                if (loadAmountBytes == 0)
                                {
                                    ExternalMessage(string.Format("GetBinaryFile2.for file has no content {0} {1}, {2}", offset, bufferSize, filePath));
                                    return;
                                }

                                var buffer = new byte[loadAmountBytes];
                                var numBytes = loadAmountBytes;
                                int bufferPos = 0;
                                while (numBytes > 0)
                                {
                                    var read = fs.Read(buffer, bufferPos, numBytes);

                                    if (read == 0)
                                    {
                                        break;
                                    }

                                    bufferPos += read;
                                    numBytes -= read;
                                }

                                // Each chunk goes out with its start and end offsets, where end is
                                // exclusive. The 10 ms pause that follows paces the sending of
                                // chunks.
                                SendFileBuffer(filePath, buffer, offset, offset + loadAmountBytes);
                                offset += loadAmountBytes;
                                Thread.Sleep(10);
                            }
                        }
                        activeFileReads.Remove(filePath);
                    }
                    catch (Exception e)
                    {
                        callback(false, "Fail to read file " + e.ToString(), false);
                        activeFileReads.Remove(filePath);
                    }
                });
            });
        }

        public void StopGetBinaryFile_Async(string jsonString, Action<object> callback)
        {
            string filePath = getJsonObj(jsonString)["filePath"].ToString();

            StopGetBinaryFile(filePath);
            callback("");
        }

        public void StopGetBinaryFile(string filePath)
        {
            // Removing the path ends any streaming read for that path at its next chunk check. The
            // callback in StopGetBinaryFile_Async fires without waiting for that.
            activeFileReads.Remove(filePath);
        }

        string toJson(object obj)
        {
            // A new JavaScriptSerializer is created on each call.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);
        }

        ///<summary> returns x and y factors that forms the closest factors for w and h that forms value overall </summary>
        static (int, int) CalculateIdealFactors(int width, int height, int value)
        {
            // The starting pair (1, value) is returned unchanged when value is 2 or less, because
            // the loop body never runs.
            int f1 = 1;
            int f2 = value;

            for (int i = 2; i < value; i++)
            {
                f1 = i;
                // f2 is the quotient plus the remainder, so f1 * f2 equals value only when i
                // divides it. The loop stops at the first i where the grid is relatively wider
                // than the target, meaning height * f2 < width * f1. Example: 1920x1080 with value
                // 6 stops at i=2 (3240 < 3840) and returns (2, 3). 100x100 with value 7 returns
                // (5, 3).
                f2 = (value / i) + (value % i);
                if (height * f2 < width * f1)
                    break;
            }

            return (f1, f2);
        }

        private static string QuoteFFmpegPath(string path)
        {
            // Rejects null, empty, or any path containing a character from
            // Path.GetInvalidPathChars by throwing ArgumentException. Otherwise the path is
            // wrapped in double quotes for use on the ffmpeg command line.
            if (string.IsNullOrEmpty(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new ArgumentException("Invalid path: " + path);
            }
            return "\"" + path + "\"";
        }

        private static string[] ObjectToStringArray(object arg)
        {
            // A string is checked before IEnumerable because a string is itself an enumerable of
            // characters. In the other order "a.mp3" would split into single-character entries.
            if (arg is string s) return new string[] { s };
            // Any other collection becomes one entry per element, using ToString on each element.
            // A null element throws.
            if (arg is System.Collections.IEnumerable e) return e.Cast<object>().Select(x => x.ToString()).ToArray();
            // This is reached only for null, since both type tests fail on null. The result is an
            // empty array.
            if ( arg == null ) return new string[]{};
            else
            {
                return new string[] { arg.ToString() };
            }
        }
    }
}
