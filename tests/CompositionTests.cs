/*
 * Builds ffmpeg argument strings with RichMediaComposition and checks the graph fragment that each
 * input kind, transition, trim, crop box, extra output, filter type and video effect adds. Command
 * fixes the sizes at "320x240" and "640x480", and every expected string is compared verbatim,
 * doubled spaces included. Clips and filters are JSON built through MediaJobTests, so a test
 * changes only the fields it cares about. Filter coordinates come out halved in the graph: x 160
 * becomes 80.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using qb_media_composer;
using Xunit;

namespace Tests
{
    /// <summary>The filter graph and command that RichMediaComposition builds for a render.</summary>
    public class CompositionTests
    {
        const string Video = "/media/video.mp4";

        /// <summary>
        /// Any argument a test leaves out gets a neutral default: no filters, no crop box, no extra
        /// outputs, no trims and audio kept.
        /// </summary>
        static string Command(string[] inputs, string[] filters = null, string cropBox = null, List<RichMediaComposition.ExtraOutput> extraOutputs = null, int? trimStart = null, int? trimEnd = null, bool noAudio = false)
        {
            return new RichMediaComposition(new QbMediaComposer(), inputs, filters ?? new string[0], "320x240", "640x480", cropBox, 2f, -1, noAudio, false, extraOutputs)
                .GenerateFFMpegCommand(trimStart, trimEnd);
        }

        /// <summary>
        /// By default this is a 2000 ms video clip of the same file, with no transition and no
        /// video effects.
        /// </summary>
        static string Clip(string fullPath = Video, string clipType = "video", int end = 2000, int transitionToNextDuration = 0, params object[] vfx)
        {
            return MediaJobTests.Clip(fullPath, clipType, end, transitionToNextDuration, vfx);
        }

        [Fact]
        public void ClipsImagesAndColours_AreInputsJoinedByConcat()
        {
            string command = Command(new[] { Clip(), Clip("/media/image.png", "image", 1000), Clip("red", "color", 1000), Clip("/media/anim.gif", "image", 1000) });

            // Each clip becomes one input, in order: the video is capped at 2 s, the 1000 ms image
            // loops at 30 fps for 1 s, the colour is a 1 s lavfi source at the output size, and
            // the gif keeps its own looping.
            Assert.StartsWith("-t 2 -i \"/media/video.mp4\" -framerate 30 -loop 1 -t 1 -i \"/media/image.png\" -f lavfi -i  color=c=red:d=1:r=30:s=320x240  -ignore_loop 0 -t 1 -i \"/media/anim.gif\" ", command);
            // An image is scaled to fit inside 320x240 with its aspect ratio kept, then padded to
            // centre it, so it can be concatenated with the video.
            Assert.Contains("[1:v] scale=320x240:force_original_aspect_ratio=decrease, pad=320:240:(ow-iw)/2:(oh-ih)/2, setsar=1:1  [img_1]", command);
            // In concat=4:1:0, four segments are joined into one video stream and no audio stream;
            // the video clip enters as its own 0:v, the other three inputs through their prepared
            // labels.
            Assert.Contains("[0:v][img_1][2:v][img_3] concat=4:1:0, setpts=PTS-STARTPTS  [vid]", command);
            // Audio is joined in a separate concat with one audio stream: the clip's own 0:a
            // followed by the labelled streams of the three other inputs.
            Assert.Contains("[0:a][aud_1][aud_2][aud_3] concat=4:0:1 [aud]", command);
            Assert.EndsWith("-map [vid] -map [aud] -c:a aac -b:a 160k -c:v libx264 -preset:v superfast -crf 26 -maxrate 2M -vsync 2 ", command);
        }

        [Fact]
        public void AClipOfAnotherSize_IsScaledAndPadded_AndABadClipIsRefused()
        {
            // This clip is 640x360 at 25 fps with half volume, so it differs from the output in
            // size and in loudness.
            string other = Host.Json.Serialize(new { fullPath = Video, clipType = "video", start = 0, end = 1000, width = 640, height = 360, audioVolume = 0.5, frameRate = 25, vfx = new object[0] });

            string command = Command(new[] { other });

            // Its video is fitted and padded the same way as an image, then cut to its own 1000 ms
            // length, shown as trim=duration=1.
            Assert.Contains("[0:v] scale=320x240:force_original_aspect_ratio=decrease, pad=320:240:(ow-iw)/2:(oh-ih)/2, setsar=1:1, setpts=PTS-STARTPTS, trim=duration=1  [vid_0]", command);
            Assert.Contains("[0:a] volume=0.5 [aud_0]", command);
            // A clip ending at 0 ms has no length and is refused with InvalidDataException; an
            // unknown clip type throws a plain Exception, which Assert.Throws matches only by its
            // exact type.
            Assert.Throws<InvalidDataException>(() => Command(new[] { Clip(end: 0) }));
            Assert.Throws<Exception>(() => Command(new[] { Clip(clipType: "hologram") }));
        }

        [Fact]
        public void ATransition_OverlaysTheEndOfOneClipOnTheStartOfTheNext()
        {
            // The 2000 ms video hands over to the 1000 ms image through a 500 ms transition.
            string command = Command(new[] { Clip(transitionToNextDuration: 500), Clip("/media/image.png", "image", 1000) });

            // Worked through: the first clip plays alone up to 2 - 0.5 = 1.5 s, its last half
            // second fades out over the image's first 0.5 s, and the overlay [trans1] is placed
            // between the pre and post parts in a three-part concat.
            Assert.Contains("[preTrans0] trim=end=1.5, setpts=PTS-STARTPTS  [preTrans0]", command);
            Assert.Contains("[tranOut] trim=start=1.5, fade=t=out:alpha=1, setpts=PTS-STARTPTS  [tranOut]", command);
            Assert.Contains("[transIn] trim=end=0.5, fade=t=in:alpha=1, setpts=PTS-STARTPTS  [transIn]", command);
            Assert.Contains("[tranOut][transIn] overlay [trans1]", command);
            Assert.Contains("[preTrans0][trans1][postTrans1] concat=3:1:0", command);
            // The audio crossfades over the same 0.5 s, so only the single [aud_1] label is left
            // for the final audio concat.
            Assert.Contains("[0:a][aud_1] acrossfade=d=0.5 [aud_1]", command);
            Assert.Contains("[aud_1] concat=1:0:1 [aud]", command);
        }

        [Fact]
        public void Trims_CutVideoAndAudio_OrVideoAloneWithoutAudio()
        {
            // Trims are given in milliseconds and written in seconds (500 and 1500 become 0.5 and
            // 1.5), and they cut the joined video and the joined audio alike.
            Assert.Contains("[vid] trim=start=0.5:end=1.5, setpts=PTS-STARTPTS  [vid]; [aud] atrim=start=0.5:end=1.5, asetpts=PTS-STARTPTS  [aud]", Command(new[] { Clip() }, trimStart: 500, trimEnd: 1500));

            // With noAudio set, no audio label is made at all, even though a mute filter is
            // present, and with only trimEnd given the video trim has just an end.
            string silent = Command(new[] { Clip() }, new[] { MediaJobTests.Filter("mute", new { start = 500, end = 1000, duration = 500 }) }, trimEnd: 1500, noAudio: true);
            Assert.Contains("[vid] trim=end=1.5, setpts=PTS-STARTPTS  [vid]", silent);
            Assert.DoesNotContain("[aud]", silent);
        }

        /// <summary>
        /// A valid box becomes fractions of iw and ih in width:height:x:y order. A box covering the
        /// whole picture, one running past the right edge (0.75 + 0.5 = 1.25) and an empty string
        /// all produce no crop.
        /// </summary>
        [Theory]
        [InlineData("{\"display\":\"crop\",\"x\":0.1,\"y\":0.25,\"width\":0.5,\"height\":0.5}", "[vid] crop=0.5*iw:0.5*ih:0.1*iw:0.25*ih [vid]")]
        [InlineData("{\"display\":\"crop\",\"x\":0,\"y\":0,\"width\":1,\"height\":1}", null)]
        [InlineData("{\"display\":\"crop\",\"x\":0.75,\"y\":0,\"width\":0.5,\"height\":0.5}", null)]
        [InlineData("", null)]
        public void CropBoxes_CropOnlyAValidPartOfThePicture(string cropBox, string expected)
        {
            string command = Command(new[] { Clip() }, cropBox: cropBox);

            // A null expectation marks the cases where no crop filter may appear at all.
            if (expected == null) Assert.DoesNotContain("crop=", command);
            else Assert.Contains(expected, command);
        }

        [Fact]
        public void SecondaryOutputs_GetSplitLabelsThatTheirMapsName()
        {
            var extraOutputs = new List<RichMediaComposition.ExtraOutput>();
            // HandleExtraOutputs is called through the Private helper; it returns the extra output
            // arguments and fills extraOutputs, which the render then uses to split its streams.
            string outputs = (string)Private.Call(typeof(QbMediaComposer), "HandleExtraOutputs", "/out/", new[] { "gif", "png_160", "mp4" }, "name", extraOutputs);

            string command = Command(new[] { Clip() }, extraOutputs: extraOutputs);

            // Extra labels are numbered from 2 because [vid] stays the main output: the gif runs
            // at 10 fps and loops, png_160 takes a single frame, and only the mp4 maps audio.
            Assert.Equal(" -y -map [vid2] -q:v 30 -r 10 -loop 0 \"/out/name.gif\"  -y -map [vid3] -frames:v 1 \"/out/name.png\"  -y -map [vid4] -map [aud4] \"/out/name.mp4\"", outputs);
            // Video is split four ways and audio only two, since the mp4 alone needs sound; the
            // 160 in png_160 becomes the width, and h=-1 keeps the aspect ratio.
            Assert.Contains("[vid] split=4 [vid][vid2][vid3][vid4]; [aud] asplit=2 [aud][aud4]; [vid3] scale=w=160:h=-1 [vid3]", command);
        }

        public static IEnumerable<object[]> FilterTypes()
        {
            string Filter(string type, object fields = null) => MediaJobTests.Filter(type, fields);
            // A constant value of 1 over the first second, used as the mirror filter's
            // extraOption1.
            string animation = Host.Json.Serialize(new { start = 0, end = 1000, duration = 0, vectors = new[] { new { startingValue = 1, finalValue = 1, start = 0, end = 1000 } } });
            object[] Case(string expected, params string[] filters) => new object[] { filters, expected };
            // The watermark adds a looping input before -filter_complex, and the next case checks
            // its overlay, which uses input 1.
            yield return Case("-stream_loop -1 -i \"./watermark.mkv\"  -filter_complex", MediaJobTests.Watermark);
            yield return Case("[vid][1:v] overlay=x='20 + (34-w)/2':y='H-14-20':shortest=1 [vid]", MediaJobTests.Watermark);
            // With the watermark taking input 1, the sound effect becomes input 2 and gets its 0.5
            // volume.
            yield return Case("[2:a] volume=0.5 [sfx_2]", MediaJobTests.Watermark, Filter("sfx", new { path = "/media/sfx.mp3", audioVolume = 0.5 }));
            // The text box's x 160 and y 120 come out as 80 and 60, centred by subtracting half
            // the box size, and the box shows only from 0 to 1 s.
            yield return Case("text='Hello'  [textbox]; [vid][textbox] overlay=x='80-(w/2)':y='60-(h/2)':enable='gtelt(t, 0, 1)' [vid]", Filter("text", new { x = 160, y = 120, text = "Hello", path = MediaJobTests.Font, extraOption1 = "ffffff", extraOption4 = "300", extraOption5 = "100", extraOption6 = "30" }));
            yield return Case("-framerate 30 -loop 1 -t 1 -i \"/media/sticker.png\"", Filter("sticker", new { path = "/media/sticker.png", scale = new { x = 100, y = 100 } }));
            // Makes an x animation that runs from 0 to 100 over duration milliseconds and repeats
            // across a filter lasting 2000 ms.
            object Repeating(int start, int duration) => new { start, end = 2000, duration, vectors = new[] { new { startingValue = 0, finalValue = 100, start = 0, end = duration } } };
            // The 1000 ms vector repeats with mod(t,1), and the one starting at 500 ms repeats
            // with mod(t-0.5,0.5). The value 100 comes out as 50 times the elapsed fraction of the
            // period (ld(1)/0.5 for the half-second one), and each part is active from its own
            // start until 2 s.
            yield return Case("overlay=x='st(0, mod(t,1)); st(1, mod(t-0.5,0.5)); gtelt(t, 0, 2)*(gtelt(ld(0), 0, 1)*(50*(ld(0))))+ gtelt(t, 0.5, 2)*(gtelt(ld(1), 0, 0.5)*(50*(ld(1)/0.5)))-(w/2)'", Filter("sticker", new { path = "/media/sticker.png", scale = new { x = 100, y = 100 }, xAnimations = new[] { Repeating(0, 1000), Repeating(500, 500) } }));
            yield return Case("-ignore_loop 0 -t 1 -i \"/media/sticker.gif\"", Filter("gif-sticker", new { path = "/media/sticker.gif", scale = new { x = 100, y = 100 } }));
            yield return Case("[vid][blend_1] blend=c0_mode=addition", Filter("blended-video", new { path = Video, scale = new { x = 320, y = 240 } }));
            // noVideo overlays a black source during the filter's time span.
            yield return Case("[vid][black] overlay=enable='gtelt(t, 0, 1)' [vid]", Filter("noVideo"));
            // A scale of 0.5 zooms up by steps to at most 2 during the first second and then back
            // down to 1.
            yield return Case("zoompan=z='if(lte(time, 1), min(max(zoom, pzoom)+1, 2), max(max(zoom, pzoom)-1, 1))'", Filter("zoom", new { scale = new { x = 0.5, y = 0.5 } }));
            // Without a watermark the sound effect is input 1, and duration=first keeps the mix as
            // long as the clip's audio.
            yield return Case("[aud_overlay][1:a] amix=inputs=2:duration=first [aud_overlay]", Filter("sfx", new { path = "/media/sfx.mp3", audioVolume = 1 }));
            // The span from 0.5 to 1 s is replaced by silence placed between the audio before and
            // after it.
            yield return Case("[pre_mute][slience][post_mute] concat=3:0:1 [aud]", Filter("mute", new { start = 500, end = 1000, duration = 500 }));
            yield return Case("[vid] hflip=enable='gtelt(t, 0, 1)' [vid]", Filter("mirror", new { extraOption1 = animation }));
            // The matrix shader is followed by a conversion back to yuv420p.
            yield return Case("[vid] glsl=enable='gtelt(t,0, 1)':shader=matrix:power=1 [vid]; [vid] format=pix_fmts=yuv420p [vid]", Filter("matrix"));
            yield return Case("shader=vintage:power=1:is_color=1", Filter("vintage", new { extraOption1 = "1" }));
            yield return Case("glsl=shader=old_film", Filter("old-film"));
            yield return Case("shader=shockwave:power=1", Filter("shockwave"));
            yield return Case("[vid] boxblur=2:3:enable='gtelt(t, 0, 1)' [vid]", Filter("blur", new { scale = new { x = 2, y = 2 } }));
            // extraOption1 to extraOption3 become the red, green and blue gamma values.
            yield return Case("gamma_r=1.2:gamma_g=1:gamma_b=0.8:eval=init", Filter("gamma", new { extraOption1 = "1.2", extraOption2 = "1", extraOption3 = "0.8" }));
            yield return Case("shader=adjust:fs_textfile=./adjust.shader3.glsl:power=1:enable='gtelt(t, 0, 1)':r=1.2", Filter("image-eq-static", new { extraOption1 = "1.2" }));
            // transitionInTime 100 ms makes saturation fall from 1 to 0 over 0.1 s, and it then
            // stays at 0 until 1 s.
            yield return Case("saturation='gtelt(t, 0, 0.1)*lerp(1, 0, t/0.1) + 0*gtelt(t, 0.1, 1)':eval=frame", Filter("grayscale", new { transitionInTime = 100 }));
            yield return Case("[vid] negate=enable='gtelt(t, 0, 1)' [vid]", Filter("negate"));
        }

        [Theory]
        [MemberData(nameof(FilterTypes))]
        public void EachFilterType_AddsItsInputsAndFilters(string[] filters, string expected)
        {
            // Each row checks just one fragment of the command for a one-clip render.
            Assert.Contains(expected, Command(new[] { Clip() }, filters));
        }

        [Fact]
        public void VideoEffects_FreezeAFrameAndChangeTheSpeed()
        {
            // A freeze-frame at 500 ms lasting 500 ms, and double speed over the first 1000 ms.
            string command = Command(new[] { Clip(vfx: new object[] { new { filterType = "freeze-frame", start = 500, duration = 500 }, new { filterType = "speed", start = 0, end = 1000, scale = new { x = 2, y = 2 } } }) });

            // The video splits at 0.5 s: the first part is kept, and the first frame of the rest
            // is looped 13 times to fill the freeze before the two parts are joined again.
            Assert.Contains("[0:v] split=2 [freeze][post_freeze]; [post_freeze] trim=start=0.5, setpts=PTS-STARTPTS  [post_freeze]; [post_freeze] loop=size=1:loop=13 [post_freeze]; [freeze] trim=start=0:end=0.5, setpts=PTS-STARTPTS  [freeze]; [freeze][post_freeze] concat=2:1:0 [vid_0]", command);
            // The audio gets 0.5 s of silence at the same place, so it stays level with the frozen
            // video.
            Assert.Contains("[0:a] atimesplit=time=0.5 [pre_freeze][post_freeze];  aevalsrc=0|0:d=0.5 [slience]; [pre_freeze][slience][post_freeze] concat=3:0:1, asetpts=PTS-STARTPTS  [aud_0]", command);
            // During the first second, timestamps are divided by 2 and the rest plays unchanged;
            // atempo=2 does the same for the audio.
            Assert.Contains("[vid_0] split=2 [speed][post_speed]; [post_speed] trim=start=1, setpts=PTS-STARTPTS  [post_speed]; [speed] trim=start=0:end=1, setpts=PTS-STARTPTS, setpts=(PTS-STARTPTS)/2  [speed]; [speed][post_speed] concat=2:1:0 [vid_0]", command);
            Assert.Contains("[aspeed] atrim=start=0:end=1, asetpts=PTS-STARTPTS, atempo=2, asetpts=PTS-STARTPTS  [aspeed]; [aspeed][post_aspeed] concat=2:0:1 [aud_0]", command);
        }
    }
}
