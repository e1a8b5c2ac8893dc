/*
 * Turns a list of clip descriptions and a list of effect and overlay descriptions, each given as
 * JSON, into one FFmpeg argument string that renders them as a single video. GenerateFFMpegCommand
 * walks the clips in order, appending -i arguments to inputsSection and building three filter
 * graphs. preConcatFilterGraph holds per-clip preparation, transitions and the concat;
 * otherFiltersGraph holds effects on the joined [vid]/[aud] streams; stickerOverlayFilterGraph
 * holds overlays, text and the final trim. The graphs are merged in that order, so each stage
 * reads the labels the previous one left. Positions and sizes arrive in canvas pixels and are
 * converted to the render resolution, and animated values become FFmpeg expression strings built
 * by RepeatableAnimation and VectorInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace qb_media_composer
{
    /// <summary>
    /// Holds the parsed clip and filter descriptions plus the builder state of one render.
    /// GetExpectedDurationInSeconds and GetExpectedNumberOfFrames read the duration that
    /// GenerateFFMpegCommand accumulated.
    /// </summary>
    class RichMediaComposition
    {
        /// <summary>
        /// Used only to obtain the video encoding arguments, passing the bitrate computed from
        /// bitrateFactor and maxFPS.
        /// </summary>
        readonly QbMediaComposer qbMediaComposer;
        /// <summary>
        /// Clips in playback order. Each becomes an FFmpeg input and, after per-clip preparation,
        /// one or more inputs of the video concat.
        /// </summary>
        private readonly List<ComposerInput> inputs;
        /// <summary>
        /// Whole-timeline effects and overlays, applied in list order after the concat. Their start
        /// and end times are milliseconds on the joined output.
        /// </summary>
        private readonly List<FilterInfo> filters;
        /// <summary>
        /// Crop rectangle as fractions of the canvas. When no crop JSON is given, the default
        /// instance has a null display, which makes GetFfmpegCommandString return null, so no crop
        /// is added.
        /// </summary>
        private readonly CropBox cropBox;
        /// <summary>
        /// Render size as a "WxH" string. It is also compared as a string with each clip's width
        /// and height to decide whether scaling is needed.
        /// </summary>
        private readonly string resolution;
        /// <summary>
        /// Coordinate space in which filter positions and sizes are expressed, in the same "WxH"
        /// form.
        /// </summary>
        private readonly string canvasResolution;
        /// <summary>
        /// Render width divided by canvas width. With a 1280x720 render and a 1920x1080 canvas both
        /// ratios are about 0.667, so a canvas x of 960 becomes 640.
        /// </summary>
        private readonly float xRatio;
        private readonly float yRatio;
        /// <summary>
        /// Additional split copies of [vid] and [aud] requested by the caller; null or empty means
        /// a single output.
        /// </summary>
        private List<ExtraOutput> extraOutputs;
        /// <summary>
        /// A missing argument becomes a default struct whose responsiveWaveformMode is false, so
        /// normal video output is built.
        /// </summary>
        private ResponsiveWaveformParams waveformParams;
        
        /// <summary>
        /// Accumulated -i arguments. FFmpeg numbers inputs in the order they appear here, so every
        /// appended -i must be matched by one increment of currentInputIndex for N:v and N:a
        /// references to point at the right file.
        /// </summary>
        private StringBuilder inputsSection;
        
        /// <summary>
        /// Per-clip preparation, transitions, preparation of overlay sources and finally the
        /// concat. This graph is emitted first and the other two are merged after it.
        /// </summary>
        private FFMpegFilterGraph preConcatFilterGraph;
        /// <summary>
        /// Filters that draw on the joined [vid] and [aud]: stickers, text, watermark, blend and
        /// the optional trim. It is merged last, so these apply on top of every effect.
        /// </summary>
        private FFMpegFilterGraph stickerOverlayFilterGraph;
        /// <summary>
        /// Effects on the joined streams, such as zoom, mute, sfx and colour filters; merged
        /// between the concat and the overlays.
        /// </summary>
        private FFMpegFilterGraph otherFiltersGraph;
        /// <summary>
        /// Both concat filters gather inputs during the clip loop and are written to the graph only
        /// at the end, because FFMpegFilterGraph stores a filter's text at the moment it is added.
        /// </summary>
        private FFMpegFilter videoConcatFilter;
        private FFMpegFilter audioConcatFilter;
        private FFMpegFilter audioMixFilter = null;
        /// <summary>
        /// Index of the next FFmpeg input. Clips take 0..n-1 in order; stickers, sfx, blended
        /// videos and watermarks then take the following numbers as the filters are processed. It
        /// also makes labels such as vid_N and sticker_N distinct.
        /// </summary>
        private int currentInputIndex = 0;

        /// <summary>
        /// Expected output length in seconds: each clip's duration minus its outgoing transition,
        /// adjusted by speed effects.
        /// </summary>
        private float totalElapsedVideo = 0.0f;

        /// <summary>
        /// Length of the transition that began at the end of the previous clip. The current clip
        /// uses it to cut its fade-in head and to crossfade audio.
        /// </summary>
        private float previousTransitionTimeInSeconds = 0.0f;
        /// <summary>
        /// Audio label of the previous clip when it ends in a transition, consumed by acrossfade in
        /// HandleInputAudio; empty otherwise.
        /// </summary>
        private string previousTransitionAudioInputName;
        /// <summary>
        /// Cubic easing curve for the "out-back" scale animation. Its first control point has y
        /// 1.35, so the curve rises slightly above 1 before settling at 1.
        /// </summary>
        private static Bezier easeOutBack = new Bezier(0.35, 1.35, 0.35, 1);
        /// <summary>
        /// Set by some shader-based effects so that a format=yuv420p step is appended to [vid]
        /// after all effects.
        /// </summary>
        private bool includesGLSL;
        private readonly bool noAudio;
        private readonly bool noEncoding;
        /// <summary>
        /// Output frame rate passed as -r when positive. With the from-inputs flag it equals
        /// maxFPS; otherwise it is the caller's value, where -1 leaves the rate unset.
        /// </summary>
        internal readonly int forcedFPS;
        /// <summary>
        /// Highest clip frame rate, at least 30, and capped at 60 unless bitrateFactor is -1.
        /// </summary>
        internal readonly int maxFPS;
        /// <summary>
        /// Scales the video bitrate. The value -1 means no bitrate is given to the encoder and clip
        /// frame rates are not capped at 60.
        /// </summary>
        private readonly float bitrateFactor;
        /// <summary>
        /// Static counter that gives each instance its own generatorId, which keeps the
        /// scale-animation command files of different instances apart in the temp folder.
        /// </summary>
        static int generatorSequence = 1;
        int generatorId = generatorSequence++;

        /// <summary>
        /// DataContractJsonSerializer creates objects without running constructors or field
        /// initializers. Types implementing this interface restore their non-serialized defaults in
        /// Init, which ReadToObject calls after deserializing the root object.
        /// </summary>
        internal interface IPostDeserializeInitable
        {

            void Init();
        }

        /// <summary>
        /// One clip of the timeline as sent in JSON. Times are milliseconds into the source file;
        /// width and height are the source size and are compared with the render resolution.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class ComposerInput
        {
            [System.Runtime.Serialization.DataMember]
            internal string fullPath;
            /// <summary>
            /// One of "video", "looped_clip", "image" or "color"; any other value makes
            /// GenerateFFMpegCommand throw. For "color" the fullPath field carries the colour
            /// instead of a file path.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal string clipType;
            /// <summary>
            /// start and end are in milliseconds. end minus start is the clip duration, which must
            /// be positive for video clips.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal int start;
            [System.Runtime.Serialization.DataMember]
            internal int end;
            [System.Runtime.Serialization.DataMember]
            internal int width;
            [System.Runtime.Serialization.DataMember]
            internal int height;
            /// <summary>
            /// Volume multiplier for the clip's audio. The value -1 selects per-stream mixing from
            /// audioVolumes in HandleInputAudio.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal float audioVolume;
            [System.Runtime.Serialization.DataMember]
            internal AudioStreamVolume[] audioVolumes;
            [System.Runtime.Serialization.DataMember]
            internal bool isSilent;
            /// <summary>
            /// Milliseconds this clip overlaps the next one with an alpha fade. 0 means a hard cut,
            /// and also means this clip's audio goes straight into the audio concat.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal int transitionToNextDuration;
            [System.Runtime.Serialization.DataMember]
            internal string transitionToNextType;
            /// <summary>
            /// Source frame rate. When null it is filled with maxFPS before it is used to decide
            /// whether an fps filter is needed.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal int? frameRate;
            [System.Runtime.Serialization.DataMember]
            internal bool? hasOddFrameRate;
            /// <summary>
            /// Sample aspect ratio. A value other than 1 triggers a rescale to square pixels before
            /// fitting to the render size.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal float? sar;
            /// <summary>
            /// Per-clip effects ("freeze-frame" or "speed"), whose times are milliseconds relative
            /// to the clip's own start.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal FilterInfo[] vfx;
        }

        /// <summary>
        /// Volume for one audio stream of a multi-stream clip. streamIndex selects N:a:streamIndex,
        /// and name becomes part of that stream's label.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class AudioStreamVolume
        {
            [System.Runtime.Serialization.DataMember]
            internal string name;
            [System.Runtime.Serialization.DataMember]
            internal int streamIndex;
            [System.Runtime.Serialization.DataMember]
            internal float volume;
        }

        /// <summary>
        /// A timed animation made of VectorInfo segments that is turned into an FFmpeg expression.
        /// With duration 0 the segments play once at their own times. Otherwise they repeat every
        /// duration milliseconds between start and end, using a time value stored with st() and
        /// read back with ld().
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class RepeatableAnimation : IPostDeserializeInitable
        {
            [System.Runtime.Serialization.DataMember]
            internal int start;
            [System.Runtime.Serialization.DataMember]
            internal int end;
            /// <summary>
            /// Cycle length in milliseconds. 0 means the animation does not repeat, and
            /// GetRelativeTimeVariableSetter then returns an empty string.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal int duration;
            [System.Runtime.Serialization.DataMember]
            internal VectorInfo[] vectors;
            /// <summary>
            /// Multiplier applied to every segment value when no canvas or render sizes are set;
            /// HandleVectors sets it to xRatio or yRatio.
            /// </summary>
            internal float ratio = 1.0f;
            /// <summary>
            /// Name of the time variable inside the generated expression, for example t for most
            /// filters or T for geq.
            /// </summary>
            internal string timeConstant = "t";
            /// <summary>
            /// Text appended after the summed segments, inside the parentheses of the repeating
            /// form.
            /// </summary>
            internal string finalModifier;
            internal bool isLastInAnimation = false;
            internal bool isVerticalAnimation = false;
            /// <summary>
            /// When both sizes are set, segment values are treated as canvas pixels and converted
            /// to render pixels by RecalculateCoordinatesIfNeeded instead of being multiplied by
            /// ratio.
            /// </summary>
            internal Tuple<int, int> originalCanvasSize;
            internal Tuple<int, int> outputRenderSize;

            /// <summary>
            /// Restores the defaults the serializer skipped and does the same for every segment,
            /// since ReadToObject initialises only the root object.
            /// </summary>
            void IPostDeserializeInitable.Init()
            {

                this.ratio = 1.0f;
                this.timeConstant = "t";
                this.isLastInAnimation = false;
                foreach (VectorInfo vector in this.vectors)
                {
                    ((IPostDeserializeInitable)vector).Init();
                }
            }

            /// <summary>
            /// Builds the enable expression for this animation. For a one-shot animation it adds up
            /// the gtelt windows of all segments, which is non-zero while any segment runs. For a
            /// repeating one it is a single gtelt window from start to end in seconds.
            /// </summary>
            internal string GetTimingExpressionForEnableClause(float ratio, string timeConstant)
            {
                if (this.duration == 0)
                {
                    List<String> timings = new List<string>();
                    foreach (VectorInfo vector in this.vectors)
                    {
                        // Overwrites each segment's time variable and ratio as a side effect, so
                        // later ToString calls on those segments use these values.
                        vector.timeConstant = timeConstant;
                        vector.ratio = ratio;
                        timings.Add(vector.GetBetweenExpression(true));
                    }

                    // Two segments at 0-500 and 500-1000 ms on t give "(gtelt(t, 0, 0.5)+gtelt(t,
                    // 0.5, 1))".
                    return "(" + String.Join("+", timings) + ")";
                }

                float startInSeconds = this.start / 1000.0f;
                float endInSeconds = this.end / 1000.0f;
                return GetFromUntilTimesExpression(startInSeconds, endInSeconds, timeConstant);
            }

            /// <summary>
            /// Returns an st() call that stores the time within the current cycle in variable
            /// varIndex. With start 2000, duration 1000 and time t it yields "st(0, mod(t-2,1));",
            /// so at t=3.25 the stored value is 0.25.
            /// </summary>
            internal string GetRelativeTimeVariableSetter(int varIndex = 0)
            {
                if (this.duration == 0)
                {
                    return string.Empty;
                }

                float startInSeconds = this.start / 1000.0f;
                float durationInSeconds = this.duration / 1000.0f;
                // The minus sign is added only when start is positive, so an animation starting at
                // zero stores mod(t,duration).
                return string.Format("st({0}, mod({1}{2},{3}));", 
                    varIndex, 
                    this.timeConstant, 
                    startInSeconds > 0.0f ? (-1.0f*startInSeconds).ToString() : "", 
                    durationInSeconds);
            }

            /// <summary>
            /// Converts each segment's startingValue and finalValue from canvas pixels to render
            /// pixels along one axis, using the letterbox placement from
            /// CanvasCoordinatesToVideoPosition. The results are truncated to integers.
            /// </summary>
            internal void RecalculateCoordinatesIfNeeded(bool vertical = false)
            {
                if (this.originalCanvasSize == null|| this.outputRenderSize == null)
                {
                    Console.WriteLine("NOT RECALCULATING COORDINATES THIS TIME");
                }
                foreach (VectorInfo vector in this.vectors)
                {
                    // Values become render pixels here, so the ratio multiplier must not be
                    // applied on top of them.
                    vector.ratio = 1.0f;
                    if (this.isVerticalAnimation || vertical)
                    {
                        // Vertical case: only the y coordinate is converted, and the relative
                        // position is multiplied back by the render height. With a 1920x1080
                        // canvas and a 1280x720 render, a value of 540 becomes 360.
                        Tuple<float, float> startingValue = CanvasCoordinatesToVideoPosition(0, (int)vector.startingValue, this.originalCanvasSize, this.outputRenderSize);
                        Tuple<float, float> finalValue = CanvasCoordinatesToVideoPosition(0, (int)vector.finalValue, this.originalCanvasSize,
                            this.outputRenderSize);
                        vector.startingValue = (int)(startingValue.Item2 * this.outputRenderSize.Item2);
                        vector.finalValue = (int)(finalValue.Item2 * this.outputRenderSize.Item2);
                    }
                    else
                    {
                        // Horizontal case: the x coordinate goes through the same conversion and
                        // is scaled by the render width.
                        Tuple<float, float> startingValue = CanvasCoordinatesToVideoPosition((int)vector.startingValue, 0, this.originalCanvasSize, this.outputRenderSize);
                        Tuple<float, float> finalValue = CanvasCoordinatesToVideoPosition((int)vector.finalValue, 0, this.originalCanvasSize,
                            this.outputRenderSize);
                        vector.startingValue = (int)(startingValue.Item1 * this.outputRenderSize.Item1);
                        vector.finalValue = (int)(finalValue.Item1 * this.outputRenderSize.Item1);
                    }

                }
            }
            /// <summary>
            /// Produces the full expression for this animation. Non-repeating animations are the
            /// sum of their segment expressions on timeConstant. Repeating ones may start with the
            /// st() setter, then multiply a gtelt window for the whole animation by the summed
            /// segments, which read the cycle time from ld(varIndex).
            /// </summary>
            internal string ToAnimationString(bool isWithoutSetters = false, int varIndex = 0)
            {
                float startInSeconds = this.start / 1000.0f;
                float endInSeconds = this.end / 1000.0f;

                // Each segment contributes gtelt(window)*value, so their sum gives the value of
                // whichever segment is active at that time.
                if (this.duration == 0)
                {
                    foreach (VectorInfo vector in this.vectors)
                    {
                        vector.timeConstant = this.timeConstant;
                        // The ratio is applied only when no canvas conversion is in effect;
                        // converted segments keep the ratio of 1 set during recalculation.
                        if (this.originalCanvasSize == null && this.outputRenderSize == null)
                            vector.ratio = this.ratio;
                    }

                    if (this.isLastInAnimation)
                        this.vectors.Last().isLastInAnimation = true;

                    return string.Join("+", this.vectors.ToList());
                }

                string startSetter = string.Empty;
                // HandleVectors passes true and builds all setters itself in one prefix, so each
                // animation's setter appears once, before the sum.
                if (!isWithoutSetters)
                {
                    startSetter = GetRelativeTimeVariableSetter();
                }

                foreach (VectorInfo vector in this.vectors)
                {
                    // Segments read the relative cycle time stored by the setter instead of the
                    // absolute clock. varIndex must match the index used when the setter was
                    // built.
                    vector.timeConstant = string.Format("ld({0})", varIndex);
                    if (this.originalCanvasSize == null && this.outputRenderSize == null)
                        vector.ratio = this.ratio;
                }

                this.vectors.Last().isLastInAnimation = true;

                // For start 2000, end 6000 and duration 1000 with setters included, this yields
                // "st(0, mod(t-2,1)); gtelt(t, 2, 6)*(...)". The window uses timeConstant, and the
                // segments inside use ld(0).
                return startSetter + " " + GetFromUntilTimesExpression(startInSeconds, endInSeconds, this.timeConstant)
                       + "*(" + string.Join("+", this.vectors.ToList()) + finalModifier +")";
            }

            /// <summary>
            /// Used by string.Format calls that embed the animation directly; those therefore
            /// include the time setter.
            /// </summary>
            public override string ToString()
            {
                return this.ToAnimationString(false);
            }
        }

        /// <summary>
        /// One segment of an animation: a value moving from startingValue to finalValue between
        /// start and end milliseconds. It is turned into an expression that is zero outside that
        /// window.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class VectorInfo : IPostDeserializeInitable
        {
            /// <summary>
            /// The time variable and multiplier are not serialized. The owning RepeatableAnimation
            /// or GetPowerExpression sets them before ToString is called.
            /// </summary>
            internal string timeConstant = "t";
            internal float ratio = 1.0f;
            [System.Runtime.Serialization.DataMember]
            internal float startingValue;
            [System.Runtime.Serialization.DataMember]
            internal float? finalValue;
            [System.Runtime.Serialization.DataMember]
            internal int start;
            [System.Runtime.Serialization.DataMember]
            internal int end;
            /// <summary>
            /// Easing name. Unknown or missing names fall back to linear interpolation.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal string function;
            internal bool isLastInAnimation = false;


            /// <summary>
            /// Resets the non-serialized defaults that the serializer skipped.
            /// </summary>
            void IPostDeserializeInitable.Init()
            {
                this.ratio = 1.0f;
                this.timeConstant = "t";
            }

            /// <summary>
            /// Returns the segment's time window on timeConstant, in between() form or, with
            /// isGteLt, in gtelt() form.
            /// </summary>
            internal string GetBetweenExpression(bool isGteLt = false)
            {
                float startInSeconds = this.start / 1000.0f;
                float endInSeconds = this.end / 1000.0f;
                if (!isGteLt)
                {
                    return GetBetweenTimesExpression(startInSeconds, endInSeconds, this.timeConstant);
                }
                return GetFromUntilTimesExpression(startInSeconds, endInSeconds, this.timeConstant);
            }
            /// <summary>
            /// Builds gtelt(window)*value, where the value depends on the easing. Time inside the
            /// segment is shifted to start at 0. The linear case is simplified when the value is
            /// constant, starts at 0 or ends at 1.
            /// </summary>
            public override string ToString()
            {
                float startInSeconds = this.start / 1000.0f;
                float endInSeconds = this.end / 1000.0f;
                // Both ends are multiplied by ratio; a null finalValue stays null through the
                // multiplication.
                float startingValue = this.startingValue * this.ratio;
                float? finalValue = this.finalValue * this.ratio;
                string function = "lerp";
                // Maps easing names to the expression function names used in the generated string.
                // Each eased call receives the shifted time, the start value, the change and the
                // segment length in seconds.
                switch (this.function)
                {
                    case "ease-in":
                        function = "ease_is";
                        break;
                    case "ease-out":
                        function = "ease_os";
                        break;
                    case "ease-in-out":
                        function = "ease_ios";
                        break;
                    case "ease-in-qubic":
                        function = "ease_iq";
                        break;
                    case "ease-out-qubic":
                        function = "ease_oq";
                        break;
                    case "ease-in-out-qubic":
                        function = "ease_ioq";
                        break;
                }

                string timeCondition = GetFromUntilTimesExpression(startInSeconds, endInSeconds, this.timeConstant);
                // Shifted time: t itself when the segment starts at 0, otherwise (t-start). For a
                // segment starting at 1000 ms this is "(t-1)".
                string normalizedTimeConstant = startInSeconds == 0.0f ? this.timeConstant : String.Format("({0}-{1})", this.timeConstant, startInSeconds);
                if (function == "lerp")
                {
                    // Constant segment: just the window, or the window times the value when that
                    // value is not 1.
                    if (startingValue == finalValue)
                    {
                        if (startingValue == 1.0f)
                        {
                            return timeCondition;
                        }
                        return string.Format("{0}*{1}", timeCondition, startingValue);
                    }
                    // Divides by the segment length in seconds, except when that length is 0 or
                    // exactly 1. A 1000-3000 ms segment adds "/2".
                    string durationDivisor = endInSeconds - startInSeconds == 0 || endInSeconds - startInSeconds == 1 ? "" : string.Format("/{0}", (endInSeconds - startInSeconds));
                    // Values 0.2 to 0.8 over 1000-3000 ms give "gtelt(t, 1, 3)*lerp(0.2, 0.8,
                    // (t-1)/2)".
                    if (startingValue != 0.0f)
                    {
                        return timeCondition + "*lerp(" + string.Format("{0}, {1}, ", startingValue, finalValue) + normalizedTimeConstant + durationDivisor + ")";
                    }
                    // Start value 0: the value is final*(progress). For example, 0 to 2 over
                    // 1000-3000 ms gives "gtelt(t, 1, 3)*(2*((t-1)/2))".
                    if (finalValue != 1.0f)
                    {
                        return timeCondition + "*(" + string.Format("{0}*(", finalValue) + normalizedTimeConstant + durationDivisor + "))";
                    }
                    // Ramp from 0 to 1: the progress itself is the value.
                    return timeCondition + "*(" + normalizedTimeConstant + durationDivisor + ")";
                }

                // Eased form: the function receives shifted time, start, change (final minus
                // start) and duration. For example, 0 to 1 with "ease-in" over 0-500 ms gives
                // "gtelt(t, 0, 0.5)*ease_is(t,0, 1, 0.5)".
                return timeCondition + "*" + function + "(" + normalizedTimeConstant + "," + string.Format("{0}, {1}, ", startingValue, finalValue - startingValue)
                       + string.Format("{0}", (endInSeconds - startInSeconds)) + ")";
            }
        }

        /// <summary>
        /// One whole-timeline effect or overlay as sent in JSON. start, end, duration and the
        /// transition times are milliseconds; positions and sizes are canvas pixels. The meaning of
        /// extraOption1-7 depends on filterType.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class FilterInfo
        {
            [System.Runtime.Serialization.DataMember]
            internal string filterType;
            [System.Runtime.Serialization.DataMember]
            internal int start;
            [System.Runtime.Serialization.DataMember]
            internal int end;
            [System.Runtime.Serialization.DataMember]
            internal int duration;
            /// <summary>
            /// For stickers, text and blended video, x and y are treated as the item's centre,
            /// because the overlay expressions subtract half its width and height. For zoom they
            /// are the pan target.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal int x;
            [System.Runtime.Serialization.DataMember]
            internal RepeatableAnimation[] xAnimations;
            [System.Runtime.Serialization.DataMember]
            internal int y;
            [System.Runtime.Serialization.DataMember]
            internal RepeatableAnimation[] yAnimations;
            /// <summary>
            /// For overlays, scale.x and scale.y are the item's width and height in canvas pixels,
            /// and negative values request a flip. For effects, GetUniformScale gives the strength,
            /// zoom factor or speed.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal ScaleInfo scale;
            [System.Runtime.Serialization.DataMember]
            internal RepeatableAnimation[] scaleAnimations;
            /// <summary>
            /// Static rotation in degrees; rotationAnimations animate rotation separately.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal int rotation;
            [System.Runtime.Serialization.DataMember]
            internal RepeatableAnimation[] rotationAnimations;
            /// <summary>
            /// 1 leaves alpha untouched; other values are applied through colorchannelmixer's aa
            /// factor.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal float opacity;
            [System.Runtime.Serialization.DataMember]
            internal RepeatableAnimation[] alphaAnimations;
            [System.Runtime.Serialization.DataMember]
            internal string text;
            [System.Runtime.Serialization.DataMember]
            internal string path;
            /// <summary>
            /// Ramp-in and ramp-out lengths in milliseconds for the effect strength, used by
            /// GetPowerExpression.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal int transitionInTime;
            [System.Runtime.Serialization.DataMember]
            internal int transitionOutTime;
            [System.Runtime.Serialization.DataMember]
            internal float audioVolume;
            [System.Runtime.Serialization.DataMember]
            internal string extraOption1;
            [System.Runtime.Serialization.DataMember]
            internal string extraOption2;
            [System.Runtime.Serialization.DataMember]
            internal string extraOption3;
            [System.Runtime.Serialization.DataMember]
            internal string extraOption4;
            [System.Runtime.Serialization.DataMember]
            internal string extraOption5;
            [System.Runtime.Serialization.DataMember]
            internal string extraOption6;
            [System.Runtime.Serialization.DataMember]
            internal string extraOption7;
            [System.Runtime.Serialization.DataMember]
            internal int? textAlignment;
        }


        /// <summary>
        /// Crop rectangle with x, y, width and height as fractions of the canvas. It is converted
        /// into a crop filter argument expressed as fractions of the rendered frame.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class CropBox
        {
            [System.Runtime.Serialization.DataMember]
            internal string display;
            [System.Runtime.Serialization.DataMember]
            internal float x;
            [System.Runtime.Serialization.DataMember]
            internal float y;
            [System.Runtime.Serialization.DataMember]
            internal float width;
            [System.Runtime.Serialization.DataMember]
            internal float height;

            /// <summary>
            /// Turns fractional width and height into canvas pixels, truncating; 0.5 x 0.5 of
            /// 1920x1080 gives 960x540.
            /// </summary>
            public Tuple<int, int> GetScaledWidthAndHeight(Tuple<int, int> resolution)
            {
                int width = (int) (this.width * resolution.Item1);
                int height = (int) (this.height * resolution.Item2);

                return new Tuple<int, int>(width, height);
            }

            public Tuple<int, int> GetScaledTopLeft(Tuple<int, int> resolution)
            {
                int x = (int) (this.x * resolution.Item1);
                int y = (int) (this.y * resolution.Item2);

                return new Tuple<int, int>(x, y);
            }

            /// <summary>
            /// True when both fractions truncate to 1, meaning the box spans the whole canvas; in
            /// that case no crop is generated.
            /// </summary>
            private bool isOriginalSize()
            {
                return ((int) this.width == 1 && (int) this.height == 1);
            }

            /// <summary>
            /// Accepts the box only when display is set, the size is non-zero, and the converted
            /// corners lie within 0..1 with the bottom-right strictly below and to the right of the
            /// top-left.
            /// </summary>
            private bool isValidEntry(Tuple<float, float> topLeft, Tuple<float, float> bottomRight)
            {
                return this.display != null && 0f != width && 0f != height && topLeft.Item1 >= 0.0f &&
                       topLeft.Item2 >= 0.0f &&
                       bottomRight.Item1 > topLeft.Item1 && bottomRight.Item2 > topLeft.Item2 &&
                       topLeft.Item1 <= 1.0f && topLeft.Item2 <= 1.0f && bottomRight.Item1 <= 1.0f &&
                       bottomRight.Item2 <= 1.0f;
            }

            /// <summary>
            /// With canvas and render both 1920x1080 and a box x=0.25, y=0, width=0.5, height=1,
            /// the corners convert to (0.25,0) and (0.75,1), giving "0.5*iw:1*ih:0.25*iw:0*ih".
            /// Returns null when the box is invalid or full size.
            /// </summary>
            public string GetFfmpegCommandString(Tuple<int, int> canvasResolution, Tuple<int, int> outputResolution)
            {
                var topLeft = this.GetScaledTopLeft(canvasResolution);
                var widthHeight = this.GetScaledWidthAndHeight(canvasResolution);

                var relativeTopLeft = CanvasCoordinatesToVideoPosition(topLeft.Item1, topLeft.Item2, canvasResolution,
                    outputResolution);

                var relativeBottomRight = CanvasCoordinatesToVideoPosition(topLeft.Item1 + widthHeight.Item1, topLeft.Item2 + widthHeight.Item2,
                    canvasResolution,
                    outputResolution);

                var width = relativeBottomRight.Item1 - relativeTopLeft.Item1;
                var height = relativeBottomRight.Item2 - relativeTopLeft.Item2;

                return isValidEntry(relativeTopLeft, relativeBottomRight) && !this.isOriginalSize()
                    ? String.Format("{0}*iw:{1}*ih:{2}*iw:{3}*ih", width, height, relativeTopLeft.Item1,
                        relativeTopLeft.Item2)
                    : null;
            }
        }

        /// <summary>
        /// Two-axis scale. Overlays use it as a size, and effects use it as a single strength
        /// through GetUniformScale.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class ScaleInfo
        {
            [System.Runtime.Serialization.DataMember]
            internal float x;
            [System.Runtime.Serialization.DataMember]
            internal float y;

            /// <summary>
            /// The larger axis wins, so {x:0.5, y:2} gives 2.
            /// </summary>
            public float GetUniformScale()
            {
                return Math.Max(x, y);
            }
        }

        /// <summary>
        /// Builder for one filter with labelled inputs and outputs. Each method returns the same
        /// instance so calls can be chained; the filter text is produced only by ToString.
        /// </summary>
        internal class FFMpegFilter
        {
            internal string name;
            internal List<string> inputs = new List<string>();
            internal List<string> outputs = new List<string>();
            internal List<string> arguments = new List<string>();

            /// <summary>
            /// Arguments are joined with ':' in the order they were added, which is also the order
            /// FFmpeg reads positional values.
            /// </summary>
            internal FFMpegFilter AddNamedArgument(string name, string value)
            {
                this.arguments.Add(name + "=" + value);
                return this;
            }

            internal FFMpegFilter AddNamedArgument(string name, float value)
            {
                this.arguments.Add(string.Format("{0}={1}", name, value));
                return this;
            }

            internal FFMpegFilter AddArgument(string value)
            {
                this.arguments.Add(value);
                return this;
            }

            internal FFMpegFilter AddArgument(int value)
            {
                this.arguments.Add(value.ToString());
                return this;
            }

            internal FFMpegFilter AddArgument(float value)
            {
                this.arguments.Add(value.ToString());
                return this;
            }

            /// <summary>
            /// Adds a named pad as [name].
            /// </summary>
            internal FFMpegFilter Input(string name)
            {
                this.inputs.Add("[" + name +"]");
                return this;
            }

            /// <summary>
            /// Adds a raw input stream reference such as [2:v].
            /// </summary>
            internal FFMpegFilter Input(int index, string stream)
            {
                this.inputs.Add(string.Format("[{0}:{1}]", index, stream));
                return this;
            }

            /// <summary>
            /// Uses the named label when isNamed is true, otherwise the raw N:stream reference.
            /// AddSfxFilter switches to the label once it has produced one.
            /// </summary>
            internal FFMpegFilter Input(bool isNamed, string name, int index, string stream) {
                if (isNamed)
                {
                    this.inputs.Add("[" + name + "]");
                }
                else
                {
                    this.inputs.Add(string.Format("[{0}:{1}]", index, stream));
                }
                return this;
            }



            internal FFMpegFilter Output(string name)
            {
                this.outputs.Add("[" + name + "]");
                return this;
            }

            /// <summary>
            /// Starts a chain with this filter followed by the given one. The second filter takes
            /// over this filter's output list, so labels set on either end up on the chain's last
            /// filter, whose outputs are the only ones printed.
            /// </summary>
            internal FFMpegFilterChain Chain(FFMpegFilter filter)
            {
                FFMpegFilterChain chain = new FFMpegFilterChain();
                chain.Chain(this);
                filter.outputs = this.outputs;
                chain.Chain(filter);
                return chain;
            }

            internal static FFMpegFilter Name(string filterName)
            {
                return new FFMpegFilter { name = filterName };
            }

            /// <summary>
            /// Produces "[in1][in2] name=a:b [out]". The '=' is left out when there are no
            /// arguments.
            /// </summary>
            public override string ToString()
            {
                return string.Join(string.Empty, this.inputs) + " " + this.name + (this.arguments.Count > 0 ? "=" : string.Empty) 
                    + string.Join(":", this.arguments) + " " + string.Join(string.Empty, this.outputs);
            }
        }

        /// <summary>
        /// Comma-separated sequence of filters, printed with the first filter's inputs and the last
        /// filter's outputs; labels on the filters in between do not appear in the text.
        /// </summary>
        internal class FFMpegFilterChain
        {
            private readonly List<FFMpegFilter> filters = new List<FFMpegFilter>();

            /// <summary>
            /// A filter added without outputs inherits the current last filter's output list, so an
            /// earlier Output call still applies after more filters are chained.
            /// </summary>
            internal FFMpegFilterChain Chain(FFMpegFilter filter)
            {
                if (this.filters.Count > 0 && filter.outputs.Count == 0)
                {
                    filter.outputs = this.filters.Last().outputs;
                }
                this.filters.Add(filter);
                return this;
            }

            /// <summary>
            /// Inputs attach to the first filter and outputs to the last; calling either on an
            /// empty chain throws.
            /// </summary>
            internal FFMpegFilterChain Input(string name)
            {
                this.filters[0].Input(name);
                return this;
            }

            internal FFMpegFilterChain Input(int index, string stream)
            {
                this.filters[0].Input(index, stream);
                return this;
            }

            internal FFMpegFilterChain Output(string name)
            {
                this.filters[this.filters.Count - 1].Output(name);
                return this;
            }

            /// <summary>
            /// For a scale and pad chain reading 0:v into vid_0, this gives "[0:v] scale=...,
            /// pad=...  [vid_0]".
            /// </summary>
            public override string ToString()
            {
                String inputsAsString = string.Join(string.Empty, this.filters[0].inputs) ?? "";
                String outputsAsString = string.Join(string.Empty, this.filters[this.filters.Count - 1].outputs) ?? "";
                string filtersAsString = string.Join(", ", this.filters.Select(delegate(FFMpegFilter filter) {
                    return filter.name + (filter.arguments.Count > 0 ? "=" : string.Empty) +
                           string.Join(":", filter.arguments);
                }));
                return inputsAsString + " " + filtersAsString + "  " + outputsAsString;
            }
        }

        /// <summary>
        /// Ordered list of chain texts joined with "; ". Filters are converted to text when added,
        /// so later changes to a filter object do not reach the graph.
        /// </summary>
        internal class FFMpegFilterGraph
        {
            private readonly List<string> chains = new List<string>();

            internal FFMpegFilterGraph Add(FFMpegFilterChain chain)
            {
                this.chains.Add(chain.ToString());
                return this;
            }

            internal FFMpegFilterGraph Add(FFMpegFilter filter)
            {
                this.chains.Add(filter.ToString());
                return this;
            }

            internal FFMpegFilterGraph Add(string filter)
            {
                this.chains.Add(filter);
                return this;
            }

            /// <summary>
            /// Moves the other graph's chains to the end of this one and empties the other graph.
            /// The order of appending decides the order of the chains in the final graph.
            /// </summary>
            internal FFMpegFilterGraph Merge(FFMpegFilterGraph graph)
            {
                this.chains.AddRange(graph.chains);
                graph.chains.Clear();
                graph = null;
                return this;
            }

            public override string ToString()
            {
                return string.Join("; ", this.chains);
            }

            /// <summary>
            /// Keeps only chains that do not mention a video stream matching the pattern (numbered
            /// :v references, [vid_N] or [vid]). Waveform mode uses this to drop the video
            /// processing while keeping the audio path.
            /// </summary>
            public string ToStringAudioOnly()
            {
                string vidPattern = "[[0-9]+:v\\]|\\[vid_[0-9]+\\]|\\[vid\\]";
                Regex vidRegex = new Regex(vidPattern);
                List<string> audList = new List<string>();
                this.chains.ForEach(delegate(string chain)
                {
                    if (!vidRegex.IsMatch(chain))
                    {
                        audList.Add(chain);
                    }
                });

                return string.Join("; ", audList);
            }
        }

        /// <summary>
        /// Parses every clip and filter JSON, derives frame-rate limits from the clips, and
        /// computes the render-to-canvas ratios. Both resolution strings must be in "WxH" form, or
        /// parsing throws.
        /// </summary>
        public RichMediaComposition(QbMediaComposer p_qbMediaComposer, String[] inputJsons, String[] filterJsons, String p_strResolution, String p_strCanvasResolution, string p_cropBox, float p_flBitrateFactor, int p_intForcedFPS = -1, bool p_blnNoAudio = false, bool p_blnNoEncoding = false, List<ExtraOutput> extraOutputs = null, bool p_blnIsSetForcedFpsFromInputs = false, ResponsiveWaveformParams? p_waveformParams = null)
        {

            // Each JSON string goes through ReadToObject, which wraps parse errors together with
            // the offending text.
            this.inputs = inputJsons.ToList().Select(ReadToObject<ComposerInput>).ToList();
            this.filters = filterJsons.ToList().Select(ReadToObject<FilterInfo>).ToList();
            this.resolution = p_strResolution;
            this.canvasResolution = p_strCanvasResolution;
            this.qbMediaComposer = p_qbMediaComposer;
            this.bitrateFactor = p_flBitrateFactor;
            this.waveformParams = p_waveformParams ?? new ResponsiveWaveformParams();
            // Null or empty crop JSON yields an empty CropBox, which produces no crop filter
            // later.
            if (p_cropBox != null && !Object.Equals("", p_cropBox))
            {
                this.cropBox = ReadToObject<CropBox>(p_cropBox);
            }
            else
            {
                this.cropBox = new CropBox();
            }

            int maxFps = 30;
            // Calculate fps
            this.inputs.ForEach(delegate(ComposerInput input) {
                if (input.frameRate.HasValue) {
                    // Starting from 30, each clip with a known rate can raise the maximum. Unless
                    // bitrateFactor is -1, the clip rate is capped at 60, so clips at 24 and 120
                    // fps give 60. With -1 they give 120.
                    maxFps = Math.Max(Math.Min(this.bitrateFactor == -1 ? input.frameRate.Value : 60, input.frameRate.Value), maxFps);
                }
            });

            maxFPS = maxFps;

            // The forced rate is either copied from maxFPS or taken from the caller.
            if (p_blnIsSetForcedFpsFromInputs)
            {
                forcedFPS = maxFPS;
            } else
            {
                forcedFPS = p_intForcedFPS;
            }

            this.noAudio = p_blnNoAudio;
            this.noEncoding = p_blnNoEncoding;
            this.extraOutputs = extraOutputs;

            Tuple<int, int> renderResolutionTuple = ResolutionStringToWidthAndHeight(this.resolution);
            Tuple<int, int> canvasResolutionTuple = ResolutionStringToWidthAndHeight(p_strCanvasResolution);

            // Used to convert canvas-pixel sizes and positions; with a 1280x720 render and a
            // 1920x1080 canvas both ratios are about 0.667.
            this.xRatio = (float)renderResolutionTuple.Item1 / canvasResolutionTuple.Item1;
            this.yRatio = (float)renderResolutionTuple.Item2 / canvasResolutionTuple.Item2;
        }

        /// <summary>
        /// Fits a box with videoSize's aspect ratio inside canvasSize, centred, and returns (left,
        /// top, width, height) in canvas pixels. Canvas 1920x1080 with video 1080x1920 gives width
        /// 607 (1920*0.5625/1.7778, truncated), height 1080, left 656, top 0. Equal aspect ratios
        /// return the whole canvas.
        /// </summary>
        public static Tuple<int, int, int, int> GetVideoCoordinatesOnCanvas(Tuple<int, int> canvasSize,
            Tuple<int, int> videoSize)
        {

            // calculate actual image size on canvas ("in_w" and "in_h" are adjusted resolution of the image)
            float canvasRatio = ((float) canvasSize.Item2 / canvasSize.Item1);
            // Ratios are height over width, so a larger value means a taller shape.
            float imageRatio = (float) videoSize.Item2 / videoSize.Item1;


            int outW = canvasSize.Item1;
            int outH = canvasSize.Item2;
            if (canvasRatio < imageRatio)
            {
                // canvas wider that image
                outH = canvasSize.Item2;
                outW = (int) (canvasSize.Item1 * canvasRatio / imageRatio);
            } else if (canvasRatio > imageRatio)
            {
                // canvas taller that image
                outW = canvasSize.Item1;
                outH = (int) (canvasSize.Item2 * imageRatio / canvasRatio);
            }

            // Integer halves of the leftover space centre the box.
            int startX = (canvasSize.Item1 - outW) / 2;
            int startY = (canvasSize.Item2 - outH) / 2;

            return new Tuple<int, int, int, int>(startX, startY, outW, outH);
        }

        /// <summary>
        /// Converts a canvas point to a fraction of the fitted video box. With the 1080x1920
        /// example above, x=960 gives (960-656)/607, about 0.50. Points outside the box give values
        /// below 0 or above 1.
        /// </summary>
        public static Tuple<float, float> CanvasCoordinatesToVideoPosition(int x, int y, Tuple<int, int> canvasSize,
            Tuple<int, int> videoSize)
        {
            Tuple<int, int, int, int> outLocationSize = GetVideoCoordinatesOnCanvas(canvasSize, videoSize);
            float xPosition = (float)(x - outLocationSize.Item1) / outLocationSize.Item3;
            float yPosition = (float)(y - outLocationSize.Item2) / outLocationSize.Item4;
            
            return new Tuple<float, float>(xPosition, yPosition);
        }

        /// <summary>
        /// Builds the complete FFmpeg argument string. Clips are prepared one by one and fed into
        /// the concat; then the filters add effects and overlays on [vid]/[aud]. The graphs are
        /// merged, extra outputs and the crop are applied, and encoding options are appended. The
        /// optional trim bounds are milliseconds on the output timeline.
        /// </summary>
        public string GenerateFFMpegCommand(int? p_intTrimStart = null, int? p_intTrimEnd = null)
        {
            this.totalElapsedVideo = 0.0f;
            this.inputsSection = new StringBuilder();
            this.preConcatFilterGraph = new FFMpegFilterGraph();
            this.stickerOverlayFilterGraph = new FFMpegFilterGraph();
            this.otherFiltersGraph = new FFMpegFilterGraph();
            this.currentInputIndex = 0;
            this.audioMixFilter = null;
            this.includesGLSL = false;
            bool needsPostConcatFPS = false;

            // With several clips, the video concat takes n segments with 1 video and 0 audio
            // streams each, and a separate concat takes 0 video and 1 audio. n is provisional and
            // is rewritten after the loop.
            if (this.inputs.Count > 1) {
                this.videoConcatFilter = FFMpegFilter.Name("concat").AddArgument(this.inputs.Count)
                    .AddArgument(1)
                    .AddArgument(0)
                    .Output("vid");

                this.audioConcatFilter = FFMpegFilter.Name("concat").AddArgument(this.inputs.Count)
                    .AddArgument(0)
                    .AddArgument(1)
                    .Output("aud");
            } else {
                // A single clip needs no concat, so pass-through filters still produce the [vid]
                // and [aud] labels that the later stages expect.
                this.videoConcatFilter = FFMpegFilter.Name("null").Output("vid");
                this.audioConcatFilter = FFMpegFilter.Name("anull").Output("aud");
            }

            this.inputs.ForEach(delegate(ComposerInput item)
            {
                // Clip timing converted to seconds; durationInSeconds is the length taken from the
                // source.
                float startInSeconds = item.start / 1000.0f;
                float durationInSeconds = (item.end / 1000.0f) - startInSeconds;
                float transitionDurationInSeconds = item.transitionToNextDuration / 1000.0f;

                string videoInputName = "";
                string audioInputName = "";

                switch (item.clipType)
                {
                    case "looped_clip":
                    case "video":
                        // Looped clips repeat the source with -stream_loop -1, and -ss/-t seek and
                        // limit reading, so the input stream already has the clip's length.
                        if (durationInSeconds <= 0)
                        {
                            throw new InvalidDataException("Input \"" + item.fullPath + "\" is has no duration");
                        }

                        this.inputsSection.Append((item.clipType == "looped_clip" ? "-stream_loop -1 " : string.Empty) +
                                                  (startInSeconds > 0.0f
                                                      ? string.Format("-ss {0} ", startInSeconds)
                                                      : string.Empty) +
                                                  string.Format("-t {0} ", durationInSeconds) + "-i \"" + item.fullPath + "\" ");
                        // videoInputName and audioInputName hold the current label of this clip's
                        // streams. Each processing step reads them and replaces them with its own
                        // output label.
                        videoInputName = string.Format("{0}:v", this.currentInputIndex);
                        if (!this.noAudio)
                        {
                            // Silent clips get a generated two-channel silent track of the clip
                            // length, so the audio concat still receives one segment for the clip.
                            // Volume is set to 1 so HandleInputAudio adds no volume filter.
                            if (item.isSilent)
                            {
                                this.preConcatFilterGraph.Add(FFMpegFilter.Name("aevalsrc").AddArgument("0|0")
                                    .AddNamedArgument("d", durationInSeconds).Output(audioInputName = (string.Format("aud_{0}", this.currentInputIndex))));
                                item.audioVolume = 1.0f;
                            }
                            else
                            {
                                audioInputName = string.Format("{0}:a", this.currentInputIndex);
                                // Per-stream mixing is handled here, before the vfx. Other volumes
                                // are handled after the switch, so the effect-processed audio
                                // label is the one used.
                                if (item.audioVolume == -1.0f)
                                {
                                    audioInputName = HandleInputAudio(item, audioInputName);
                                }
                            }
                        }

                        // Missing frame rates default to maxFPS, so the fps checks below have a
                        // value.
                        if (item.frameRate == null)
                        {
                            item.frameRate = this.maxFPS;
                        }
                        // Scaling happens when the clip's size string differs from the render size
                        // or its pixels are not square. A 1080x1920 clip in a 1920x1080 render is
                        // scaled down to the 1080 height and padded left and right to centre it.
                        if (!string.Format("{0}x{1}", item.width, item.height).Equals(this.resolution) || (item.sar.HasValue && item.sar.Value != 1.0f)) {
                            FFMpegFilterChain filterChain = new FFMpegFilterChain();

                            // Handle scaling
                            if (item.sar != null) {
                                if (item.sar != 1.0f) {
                                    // Non-square pixels are first stretched to the display width
                                    // (ih*dar, truncated), so the fit below works on the displayed
                                    // shape.
                                    filterChain.Chain(FFMpegFilter.Name("scale").AddArgument("trunc(ih*dar)").AddArgument("ih"));
                                }
                                filterChain.Chain(FFMpegFilter.Name("scale").AddArgument(this.resolution).AddNamedArgument("force_original_aspect_ratio", "decrease"));
                            } else {
                                filterChain.Chain(FFMpegFilter.Name("scale").AddArgument(this.resolution).AddNamedArgument("force_original_aspect_ratio", "decrease"));
                            }

                            // Pad
                            filterChain.Input(videoInputName).Chain(FFMpegFilter.Name("pad")
                                .AddArgument(string.Join(":", this.resolution.Split('x')))
                                .AddArgument("(ow-iw)/2")
                                .AddArgument("(oh-ih)/2"))
                                .Chain(FFMpegFilter.Name("setsar").AddArgument("1:1"))
                                .Chain(FixPresentationTimestamp());

                            // An fps filter is added for clips flagged with an odd rate, or above
                            // 60 when a bitrate factor is set. The rate is capped at 60 unless
                            // bitrateFactor is -1, and timestamps are rounded down.
                            if ((item.hasOddFrameRate.HasValue && item.hasOddFrameRate.Value) || (item.frameRate.Value > 60 && this.bitrateFactor > 0)) {
                                filterChain.Chain(FFMpegFilter.Name("fps").AddArgument(this.bitrateFactor == -1 ? item.frameRate.Value : Math.Min(60, item.frameRate.Value)).AddNamedArgument("round", "down"));
                            }
                            // The trim keeps the scaled stream at the clip duration before it is
                            // labelled vid_N.
                            preConcatFilterGraph.Add(filterChain.Chain(FFMpegFilter.Name("trim").AddNamedArgument("duration", durationInSeconds)).Output(videoInputName = (string.Format("vid_{0}", this.currentInputIndex))));
                        } else if ((item.hasOddFrameRate.HasValue && item.hasOddFrameRate.Value) || (item.frameRate.Value > 60 && this.bitrateFactor > 0)) {
                            // Correctly sized clips only need a timestamp reset and rate
                            // conversion, under the same rate conditions.
                            this.preConcatFilterGraph.Add(FixPresentationTimestamp().Input(videoInputName).Chain(FFMpegFilter.Name("fps").AddArgument(this.bitrateFactor == -1 ? item.frameRate.Value : Math.Min(60, item.frameRate.Value)).AddNamedArgument("round", "down")).Output(videoInputName = (string.Format("vid_{0}", this.currentInputIndex))));
                        }

                        // Handle vfx
                        item.vfx.ToList().ForEach(delegate(FilterInfo effect) {
                            // Each effect reads the current labels and writes vid_N/aud_N, so
                            // several effects on one clip apply in list order.
                            switch (effect.filterType) {
                                case "freeze-frame":
                                    // Freeze start is relative to the clip; a start beyond the
                                    // clip length is skipped with a console message.
                                    if (effect.start > item.end - item.start) {
                                        Console.WriteLine("Skipping bad vfx");
                                        return;
                                    }

                                    string freezeVideoInput = videoInputName;
                                    videoInputName = string.Format("vid_{0}", this.currentInputIndex);
                                    string freezeAudioInput = audioInputName;
                                    audioInputName = string.Format("aud_{0}", this.currentInputIndex);
                                    // The clip's frame rate decides how many frames the freeze
                                    // repeats.
                                    this.AddFreezeFrameFilter(effect, this.preConcatFilterGraph, freezeVideoInput, videoInputName, freezeAudioInput, audioInputName, item.frameRate.Value);
                                    break;
                                case "speed":
                                    // Speed windows must end within the clip, and their start must
                                    // not come after their end.
                                    if (effect.end > item.end - item.start || effect.start > effect.end)
                                    {
                                        Console.WriteLine("Skipping bad vfx");
                                        return;
                                    }
                                    string speedVideoInput = videoInputName;
                                    videoInputName = string.Format("vid_{0}", this.currentInputIndex);
                                    string speedAudioInput = audioInputName;
                                    audioInputName = string.Format("aud_{0}", this.currentInputIndex);
                                    this.AddSpeedChangeFilter(effect, this.preConcatFilterGraph, speedVideoInput, videoInputName, speedAudioInput, audioInputName);
                                    break;
                                // Unknown effect types are reported and ignored.
                                default:
                                    Console.WriteLine("Unexepcted vfx on input " + effect.filterType);
                                    break;
                            }
                        });

                        break;
                    case "image":
                        // Images have no audio, so a silent track of the clip length is generated
                        // for the audio concat.
                        if (!this.noAudio)
                        {
                            this.preConcatFilterGraph.Add(FFMpegFilter.Name("aevalsrc").AddArgument("0|0")
                                .AddNamedArgument("d", durationInSeconds)
                                .Output(audioInputName = (string.Format("aud_{0}", this.currentInputIndex))));
                            item.audioVolume = 1.0f;
                        }
                        
                        videoInputName = string.Format("{0}:v", this.currentInputIndex);
                        var ignoreLoop = string.Empty;
                        // GIFs keep their own animation. Still images are read at 30 fps and
                        // looped for the -t duration, except in waveform mode, where no loop is
                        // requested.
                        if (Path.GetExtension(item.fullPath).Equals(".gif"))
                        {
                            ignoreLoop = "-ignore_loop 0";
                        }
                        else if(!this.waveformParams.responsiveWaveformMode) {
                            ignoreLoop = "-framerate 30 -loop 1";
                        }
                        this.inputsSection.Append(string.Format("{0} -t {1} -i \"{2}\" ", ignoreLoop, durationInSeconds, item.fullPath));

                        // Images are fitted inside the render size, padded to centre them with
                        // square pixels, and labelled img_N.
                        this.preConcatFilterGraph.Add(FFMpegFilter.Name("scale").Input(videoInputName).AddArgument(this.resolution).AddNamedArgument("force_original_aspect_ratio", "decrease").Chain(FFMpegFilter.Name("pad")
                            .AddArgument(string.Join(":", this.resolution.Split('x')))
                            .AddArgument("(ow-iw)/2")
                            .AddArgument("(oh-ih)/2"))
                            .Chain(FFMpegFilter.Name("setsar").AddArgument("1:1"))
                            .Output(videoInputName = (string.Format("img_{0}", this.currentInputIndex))));
                        break;
                    case "color":
                        if (!this.noAudio)
                        {
                            this.preConcatFilterGraph.Add(FFMpegFilter.Name("aevalsrc").AddArgument("0|0")
                                .AddNamedArgument("d", durationInSeconds)
                                .Output(audioInputName = (string.Format("aud_{0}", this.currentInputIndex))));
                            item.audioVolume = 1.0f;
                        }
                        // Colour clips become an lavfi color source input. fullPath holds the
                        // colour, and the size and a fixed 30 fps match the render.
                        string colorArg = FFMpegFilter.Name("color").AddNamedArgument("c", item.fullPath)
                            .AddNamedArgument("d", durationInSeconds)
                            .AddNamedArgument("r", 30)
                            .AddNamedArgument("s", this.resolution).ToString();
                        this.inputsSection.Append("-f lavfi -i " + colorArg + " ");
                        videoInputName = string.Format("{0}:v", this.currentInputIndex);

                        break;
                    default:
                        throw new Exception("clipType " + item.clipType + " is invalid");
                }

                // Applies volume, the transition crossfade and concat registration for every clip
                // not already handled by per-stream mixing.
                if (!this.noAudio && item.audioVolume != -1.0f)
                {
                    audioInputName = HandleInputAudio(item, audioInputName);
                }

                // When the previous clip ended in a transition, the head of this clip is split
                // off, faded in and overlaid on the previous tail. The overlay and the rest of the
                // clip both go to the concat.
                if (this.previousTransitionTimeInSeconds > 0.0f)
                {
                    videoInputName = FinishPreviousTransition(videoInputName);
                }

                // An outgoing transition splits the clip into the part shown alone and its tail of
                // transitionDurationInSeconds, which is faded out under the next clip's head.
                if (transitionDurationInSeconds > 0.0f)
                {
                    // yuva420p gives the frames an alpha plane, so the fade can work on
                    // transparency.
                    this.preConcatFilterGraph.Add(
                        FFMpegFilter.Name("format").Input(videoInputName).AddNamedArgument("pix_fmts", "yuva420p")
                            .Chain(FFMpegFilter.Name("split").AddArgument(2))
                            .Output(videoInputName = (string.Format("preTrans{0}", this.currentInputIndex))).Output("tranOut"));

                    // End of the solo part. The stream may already lack the previous transition's
                    // head, so that length is subtracted too. A 5 s clip with a 1 s incoming and a
                    // 1 s outgoing transition keeps its first 3 s here, which are seconds 1 to 4
                    // of the clip.
                    this.preConcatFilterGraph.Add(FFMpegFilter.Name("trim").Input(videoInputName)
                        .AddNamedArgument("end", durationInSeconds - transitionDurationInSeconds - this.previousTransitionTimeInSeconds)
                        .Chain(FixPresentationTimestamp())
                        .Output(videoInputName));

                    // The tail starts at the same point and fades its alpha out. It is labelled
                    // tranOut and consumed by the next clip's overlay.
                    this.preConcatFilterGraph.Add(FFMpegFilter.Name("trim").Input("tranOut").AddNamedArgument("start", durationInSeconds - transitionDurationInSeconds - this.previousTransitionTimeInSeconds)
                        .Chain(FFMpegFilter.Name("fade").AddNamedArgument("t", "out")
                            .AddNamedArgument("alpha", 1.0f)).Chain(FixPresentationTimestamp())
                        .Output("tranOut"));
                    // Remembered for the next clip's acrossfade. The current audio is not added to
                    // the concat, because the output of that crossfade will be.
                    this.previousTransitionAudioInputName = audioInputName;
                }
                else
                {
                    this.previousTransitionAudioInputName = "";
                }

                // Registers the clip's main part after any trans{N} overlay added by
                // FinishPreviousTransition, which keeps the segments in order.
                this.videoConcatFilter.Input(videoInputName);

                this.currentInputIndex++;
                this.previousTransitionTimeInSeconds = transitionDurationInSeconds;
                // Two clips of 5 s and 4 s with a 1 s transition give 4 + 4 = 8 s. This matches
                // preTrans0 (4 s) plus the overlay (1 s) plus postTrans1 (3 s).
                this.totalElapsedVideo += durationInSeconds - transitionDurationInSeconds;

            });

            if (this.inputs.Count > 1)
            {
                // A transition adds its overlay to the video concat and crossfades two audio inputs into one.
                this.videoConcatFilter.arguments[0] = this.videoConcatFilter.inputs.Count.ToString();
                // For two clips joined by a transition, the video concat ends with three inputs
                // (preTrans0, trans1, postTrans1) and the audio concat with one crossfaded input.
                this.audioConcatFilter.arguments[0] = this.audioConcatFilter.inputs.Count.ToString();
            }

            // Each filter either appends chains to the graphs now or registers new inputs; unknown
            // types are ignored.
            this.filters.ForEach(delegate(FilterInfo filterInfo) {
                switch (filterInfo.filterType) {
                    case "watermark":
                        this.AddWatermarkFilter(filterInfo);
                        break;
                    case "text":
                        this.AddTextOverlayFilter(filterInfo);
                        break;
                    case "sticker":
                    case "gif-sticker":
                        this.AddStickerOverlayFilter(filterInfo);
                        break;
                    case "blended-video":
                        this.AddBlendedVideoFilter(filterInfo);
                        break;
                    case "noVideo":
                        this.AddNoVideoFilter(filterInfo);
                        break;
                    case "zoom":
                        // Zoom gets the output rate for zoompan and sets a flag that adds an fps
                        // filter after the concat.
                        this.AddZoomFilter(filterInfo, this.forcedFPS > 0 ? this.forcedFPS : this.maxFPS);
                        needsPostConcatFPS = true;

                        break;
                    case "sfx":
                        // Audio effects are skipped when audio is disabled, since no [aud] is
                        // produced then.
                        if (this.noAudio)
                        {
                            break;
                        }

                        this.AddSfxFilter(filterInfo);
                        break;
                    case "mute":
                        if (this.noAudio)
                        {
                            break;
                        }

                        this.AddMuteFilter(filterInfo);
                        break;
                    case "mirror":
                        this.AddMirrorFilter(filterInfo);
                        break;
                    case "matrix":
                        this.AddMatrixFilter(filterInfo);
                        break;
                    case "vintage":
                        this.AddVintageFilter(filterInfo);
                        break;
                    case "old-film":
                        this.AddOldFilmFilter(filterInfo);
                        break;
                    case "shockwave":
                        this.AddShockwaveFilter(filterInfo);
                        break;
                    case "blur":
                        this.AddBlurFilter(filterInfo);
                        break;
                    case "gamma":
                        this.AddGammaFilter(filterInfo);
                        break;
                    case "image-eq-static":
                    case "image-eq":
                        this.AddImageAdjustFilter(filterInfo);
                        break;
                    case "grayscale":
                        this.AddGrayscaleFilter(filterInfo);
                        break;
                    case "negate":
                        this.AddNegateFilter(filterInfo);

                        break;
                            
                }
            });

            // Some shader-based effects need a conversion back to yuv420p on [vid] after all
            // effects.
            if (this.includesGLSL)
            {
                this.otherFiltersGraph.Add(FFMpegFilter.Name("format").Input("vid").AddNamedArgument("pix_fmts", "yuv420p").Output("vid"));
            }

            if (this.audioMixFilter != null)
            {
                this.stickerOverlayFilterGraph.Add(
                    this.audioMixFilter.AddNamedArgument("inputs", audioMixFilter.inputs.Count)
                        .Chain(FFMpegFilter.Name("volume").AddArgument(audioMixFilter.inputs.Count))
                        .Output("aud"));
            }

            // Trimming runs when at least one bound is given. Bounds are milliseconds converted to
            // seconds, so 2500 becomes start=2.5.
            if (p_intTrimStart != null && p_intTrimStart != null || p_intTrimEnd != null && p_intTrimEnd != null) {
                FFMpegFilter videoTrim = FFMpegFilter.Name("trim").Input("vid");
                FFMpegFilter audioTrim = FFMpegFilter.Name("atrim").Input("aud");

                if (p_intTrimStart != null) {
                    videoTrim.AddNamedArgument("start", (float) p_intTrimStart.Value / 1000);
                    audioTrim.AddNamedArgument("start", (float) p_intTrimStart.Value / 1000);
                }
                
                if (p_intTrimEnd != null) {
                    videoTrim.AddNamedArgument("end", (float) p_intTrimEnd.Value / 1000);    
                    audioTrim.AddNamedArgument("end", (float) p_intTrimEnd.Value / 1000);
                }

                // Added to the overlay graph, which is merged last, so trimming cuts the finished
                // picture. Timestamps are reset so the output starts at zero.
                this.stickerOverlayFilterGraph.Add(videoTrim.Chain(FixPresentationTimestamp()).Output("vid"));
                if (!this.noAudio)
                {
                    this.stickerOverlayFilterGraph.Add(audioTrim.Chain(FixPresentationTimestamp(true)).Output("aud"));
                }
            }

            // The concat output is re-timed from zero and, through the shared output list, is
            // still labelled [vid].
            FFMpegFilterChain concatChain = this.videoConcatFilter.Chain(FixPresentationTimestamp());

            if(needsPostConcatFPS) {
                // Zoompan produces frames at its own rate, so the whole concat output is
                // normalised to the forced or maximum rate.
                concatChain.Chain(FFMpegFilter.Name("fps").AddArgument(this.forcedFPS > 0 ? this.forcedFPS : this.maxFPS));
            }

            this.preConcatFilterGraph.Add(concatChain);

            // Without audio the audio concat is left out, so no [aud] is produced.
            if(!this.noAudio) {
                this.preConcatFilterGraph.Add(this.audioConcatFilter);
            }

            // Order of the final graph: per-clip work and the concat, then effects, then overlays
            // and the trim.
            this.preConcatFilterGraph.Merge(this.otherFiltersGraph).Merge(this.stickerOverlayFilterGraph);

            // Extra outputs get split copies labelled vid2, vid3, ... and aud2, aud3, ...,
            // numbered by their position in the list starting at 2. [vid] and [aud] remain the
            // main output.
            if (this.extraOutputs != null && this.extraOutputs.Count > 0)
            {
                var splitOutputsGraph = new FFMpegFilterGraph();
                var videoSplit = FFMpegFilter.Name("split").Input("vid").Output("vid");
                var audioSplit = FFMpegFilter.Name("asplit").Input("aud").Output("aud");
                var extraFilters = new List<FFMpegFilter>();

                var index = 2;
                this.extraOutputs.ForEach(delegate(ExtraOutput extraOutput)
                {
                    if (extraOutput.isAudio)
                    {
                        audioSplit.Output(String.Format("aud{0}", index));
                    }
                    
                    if (extraOutput.isVideo)
                    {
                        videoSplit.Output(String.Format("vid{0}", index));
                        // A positive rescaleWidth scales that copy to the given width with h=-1,
                        // keeping the aspect ratio.
                        if (extraOutput.rescaleWidth > 0)
                        {
                            extraFilters.Add(FFMpegFilter.Name("scale").Input(String.Format("vid{0}", index))
                                .AddNamedArgument("w", extraOutput.rescaleWidth).AddNamedArgument("h", -1)
                                .Output(String.Format("vid{0}", index)));
                        }
                    }

                    index++;
                });

                // split/asplit get their output count and are added only when a copy was
                // requested; with just the main label, no split is added.
                if (videoSplit.outputs.Count > 1) {
                    videoSplit.AddArgument(videoSplit.outputs.Count);
                    splitOutputsGraph.Add(videoSplit);
                }

                if (audioSplit.outputs.Count > 1 && !this.noAudio) {
                    audioSplit.AddArgument(audioSplit.outputs.Count);
                    splitOutputsGraph.Add(audioSplit);
                }

                if (extraFilters.Count > 0)
                {
                    extraFilters.ForEach(delegate(FFMpegFilter filter)
                    {
                        splitOutputsGraph.Add(filter);
                    });
                }
                
                this.preConcatFilterGraph.Merge(splitOutputsGraph);
            }
            
            string filters;
            // Waveform mode appends a chain that draws [aud] as a picture, then drops all chains
            // that touch video.
            if (waveformParams.responsiveWaveformMode)
            {
                string waveformChain = "[aud] " + GetWaveformChain(this.waveformParams.width, this.waveformParams.height, this.waveformParams.color);
                this.preConcatFilterGraph.Add(waveformChain);
                filters = this.preConcatFilterGraph.ToStringAudioOnly();
            }
            else
            {
                Tuple<int, int> outputTuple = ResolutionStringToWidthAndHeight(this.resolution);
                Tuple<int, int> canvasTuple = ResolutionStringToWidthAndHeight(this.canvasResolution);

                // The crop is expressed in fractions of the rendered frame and is appended last,
                // after any extra-output split.
                string cropFilter = this.cropBox.GetFfmpegCommandString(canvasTuple, outputTuple);
                if (cropFilter != null)
                {
                    this.preConcatFilterGraph.Add(FFMpegFilter.Name("crop").Input("vid").AddArgument(cropFilter).Output("vid"));
                }
                filters = preConcatFilterGraph.ToString();
            }

            // Graph text longer than 4000 characters is written to a temp file named by the
            // current tick count and passed with -filter_complex_script, which keeps the command
            // line short.
            if(filters.Length > 4000) {
                string textTmpFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), String.Format("filter_graph.{0}.txt", System.DateTime.Now.Ticks));
                System.IO.File.WriteAllText(textTmpFile, filters);
                filters = "-filter_complex_script \"" + textTmpFile + "\"";
            } else {
                filters = "-filter_complex \"" + filters + "\"";
            }

            float videoBitrate = -1.0f;
            if (this.bitrateFactor != -1.0f) {
                // Bitrate scales with frame rate relative to 30: factor 2 at 60 fps gives 4. -1 is
                // passed through when no factor is set.
                videoBitrate = this.bitrateFactor * Math.Min(this.maxFPS, 60) / 30;
            }
            string ffmpegVideoEncoding = this.qbMediaComposer.GetVideoEncodingSnippet(videoBitrate);
            string ffmpegAudioEncoding = QbMediaComposer.GetAudioEncodingSnippet(false);
            // noEncoding drops both encoding snippets from the command.
            if (noEncoding)
            {
                ffmpegVideoEncoding = String.Empty;
                ffmpegAudioEncoding = String.Empty;
            }

            string ffmpegFps = this.forcedFPS > 0 ? String.Format("-r {0}", this.forcedFPS) : "";
            string output;

            if (waveformParams.responsiveWaveformMode)
            {
                output = String.Format("{0} {1} {2} {3}", waveformParams.cmdExtraArgsPrefix, this.inputsSection, filters, waveformParams.cmdExtraArgsSuffix);
            }
            else
            {
                // Normal mode maps [vid], and [aud] with its encoding when audio is enabled,
                // followed by the video encoding and the optional -r.
                output = String.Format("{0} {1} -map [vid] {2}{3} {4}", this.inputsSection, filters,
                    this.noAudio ? String.Empty : "-map [aud] " + ffmpegAudioEncoding + " ", ffmpegVideoEncoding, ffmpegFps);
            }

            return output;
        }

        /// <summary>
        /// Frames for the accumulated duration, rounded up; 8.2 s at 30 fps gives 246.
        /// </summary>
        public int GetExpectedNumberOfFrames(int fps)
        {
            return (int)Math.Ceiling(totalElapsedVideo * fps);
        }

        /// <summary>
        /// Meaningful only after GenerateFFMpegCommand has run, since the total is accumulated
        /// there.
        /// </summary>
        public float GetExpectedDurationInSeconds()
        {
            return this.totalElapsedVideo;
        }

        /// <summary>
        /// Linear interpolation: LERP(0.5, 1.0, 0.5) = 0.75. Progress outside 0..1 extrapolates.
        /// </summary>
        public static double LERP(double from, double to, double progress)
        {
            return from + ((to - from) * progress);
        }

        /// <summary>
        /// Flips [vid] horizontally while the animation parsed from extraOption1 is non-zero. The
        /// animation's ToString includes its time setter when it repeats.
        /// </summary>
        private void AddMirrorFilter(FilterInfo filterInfo)
        {
            RepeatableAnimation flipAnimation = ReadToObject<RepeatableAnimation>(filterInfo.extraOption1);
            this.otherFiltersGraph.Add(FFMpegFilter.Name("hflip").Input("vid")
                .AddNamedArgument("enable", String.Format("'{0}'", flipAnimation)).Output("vid"));

        }

        /// <summary>
        /// Shader effect with a fixed power taken from the scale, enabled between start and end in
        /// seconds.
        /// </summary>
        private void AddMatrixFilter(FilterInfo filterInfo)
        {
            float startInSeconds = filterInfo.start / 1000.0f;
            float endInSeconds = filterInfo.end / 1000.0f;

            this.otherFiltersGraph.Add(FFMpegFilter.Name("glsl").Input("vid")
                .AddNamedArgument("enable", String.Format("'gtelt(t,{0}, {1})'", startInSeconds, endInSeconds))
                .AddNamedArgument("shader", "matrix")
                .AddNamedArgument("power", filterInfo.scale.GetUniformScale()).Output("vid"));
            includesGLSL = true;
        }

        /// <summary>
        /// Shader effect whose power can ramp in and out. extraOption1 is passed through as
        /// is_color.
        /// </summary>
        private void AddVintageFilter(FilterInfo filterInfo)
        {
            float startInSeconds = filterInfo.start / 1000.0f;
            float endInSeconds = filterInfo.end / 1000.0f;
            string powerExpression = GetPowerExpression(filterInfo, filterInfo.scale.GetUniformScale());
            
            this.otherFiltersGraph.Add(FFMpegFilter.Name("glsl").Input("vid").
                AddNamedArgument("enable", String.Format("'gtelt(t,{0}, {1})'", startInSeconds, endInSeconds)).
                AddNamedArgument("shader", "vintage").
                AddNamedArgument("power", powerExpression).
                AddNamedArgument("is_color", filterInfo.extraOption1).
                Output("vid"));

            includesGLSL = true;
        }

        /// <summary>
        /// eq with per-channel gamma parsed from extraOption1-3, ramping from 1 during transitions.
        /// With ramps, eval=frame re-evaluates the expressions each frame; otherwise they are
        /// evaluated once.
        /// </summary>
        private void AddGammaFilter(FilterInfo filterInfo)
        {
            this.otherFiltersGraph.Add(FFMpegFilter.Name("eq").Input("vid").
                AddNamedArgument("enable", "'"+GetFromUntilTimesExpression(filterInfo.start, filterInfo.end)+"'").
                AddNamedArgument("gamma_r", GetPowerExpression(filterInfo, float.Parse(filterInfo.extraOption1), 1.0f)).
                AddNamedArgument("gamma_g", GetPowerExpression(filterInfo, float.Parse(filterInfo.extraOption2), 1.0f)).
                AddNamedArgument("gamma_b", GetPowerExpression(filterInfo, float.Parse(filterInfo.extraOption3), 1.0f)).
                AddNamedArgument("eval", filterInfo.transitionInTime+filterInfo.transitionOutTime > 0 ? "frame": "init").
                Output("vid"));
        }

        /// <summary>
        /// Shader effect whose power is the expression random(0), with no ramping.
        /// </summary>
        private void AddOldFilmFilter(FilterInfo filterInfo)
        {
            this.otherFiltersGraph.Add(FFMpegFilter.Name("glsl").Input("vid").
                AddNamedArgument("shader", "old_film").
                AddNamedArgument("power", "'random(0)'").
                AddNamedArgument("enable", "'"+GetFromUntilTimesExpression(filterInfo.start, filterInfo.end)+"'").
                Output("vid"));
        }

        /// <summary>
        /// Colour adjustment shader. The static variant passes extraOption1-6 as fixed r, g, b,
        /// contrast, brightness and saturation. The animated variant parses each option as
        /// RepeatableAnimation JSON. Null or empty options are left out.
        /// </summary>
        private void AddImageAdjustFilter(FilterInfo filterInfo)
        {
            string power = GetPowerExpression(filterInfo, filterInfo.scale.GetUniformScale());
            FFMpegFilter filter = FFMpegFilter.Name("glsl").Input("vid").
                AddNamedArgument("shader", "adjust").
                AddNamedArgument("fs_textfile", "./adjust.shader3.glsl").
                AddNamedArgument("power", power).
                AddNamedArgument("enable", "'"+GetFromUntilTimesExpression(filterInfo.start, filterInfo.end)+"'").
                Output("vid");

            if (filterInfo.filterType == "image-eq-static")
            {
                if (filterInfo.extraOption1 != null && !filterInfo.extraOption1.Equals(String.Empty))
                {
                    filter.AddNamedArgument("r", filterInfo.extraOption1);
                }

                if (filterInfo.extraOption2 != null && !filterInfo.extraOption2.Equals(String.Empty))
                {
                    filter.AddNamedArgument("g", filterInfo.extraOption2);
                }

                if (filterInfo.extraOption3 != null && !filterInfo.extraOption3.Equals(String.Empty))
                {
                    filter.AddNamedArgument("b", filterInfo.extraOption3);
                }

                if (filterInfo.extraOption4 != null && !filterInfo.extraOption4.Equals(String.Empty))
                {
                    filter.AddNamedArgument("contrast", filterInfo.extraOption4);
                }

                if (filterInfo.extraOption5 != null && !filterInfo.extraOption5.Equals(String.Empty))
                {
                    filter.AddNamedArgument("brightness", filterInfo.extraOption5);
                }

                if (filterInfo.extraOption6 != null && !filterInfo.extraOption6.Equals(String.Empty))
                {
                    filter.AddNamedArgument("saturation", filterInfo.extraOption6);
                }
            }
            else
            {
                if (filterInfo.extraOption1 != null && !filterInfo.extraOption1.Equals(String.Empty))
                {
                    RepeatableAnimation rAnimation = ReadToObject<RepeatableAnimation>(filterInfo.extraOption1);
                    filter.AddNamedArgument("r", String.Format("'{0}'", rAnimation));
                }

                if (filterInfo.extraOption2 != null && !filterInfo.extraOption2.Equals(String.Empty))
                {
                    RepeatableAnimation gAnimation = ReadToObject<RepeatableAnimation>(filterInfo.extraOption2);
                    filter.AddNamedArgument("g", String.Format("'{0}'", gAnimation));
                }

                if (filterInfo.extraOption3 != null && !filterInfo.extraOption3.Equals(String.Empty))
                {
                    RepeatableAnimation bAnimation = ReadToObject<RepeatableAnimation>(filterInfo.extraOption3);
                    filter.AddNamedArgument("b", String.Format("'{0}'", bAnimation));
                }

                if (filterInfo.extraOption4 != null && !filterInfo.extraOption4.Equals(String.Empty))
                {
                    RepeatableAnimation contrastAnimation = ReadToObject<RepeatableAnimation>(filterInfo.extraOption4);
                    filter.AddNamedArgument("contrast", String.Format("'{0}'", contrastAnimation));
                }

                if (filterInfo.extraOption5 != null && !filterInfo.extraOption5.Equals(String.Empty))
                {
                    RepeatableAnimation brightnessAnimation = ReadToObject<RepeatableAnimation>(filterInfo.extraOption5);
                    filter.AddNamedArgument("brightness", String.Format("'{0}'", brightnessAnimation));
                }

                if (filterInfo.extraOption6 != null && !filterInfo.extraOption6.Equals(String.Empty))
                {
                    RepeatableAnimation saturationAnimation = ReadToObject<RepeatableAnimation>(filterInfo.extraOption6);
                    filter.AddNamedArgument("saturation", String.Format("'{0}'", saturationAnimation));
                }
            }

            this.otherFiltersGraph.Add(filter);
        }

        /// <summary>
        /// Saturation ramps from 1 to 0 during transitions and is 0 in between, which gives
        /// grayscale within the window.
        /// </summary>
        private void AddGrayscaleFilter(FilterInfo filterInfo)
        {
            this.otherFiltersGraph.Add(FFMpegFilter.Name("eq").Input("vid")
                .AddNamedArgument("enable", "'"+GetFromUntilTimesExpression(filterInfo.start, filterInfo.end)+"'")
                .AddNamedArgument("saturation", GetPowerExpression(filterInfo, 0.0f, 1.0f))
                .AddNamedArgument("eval", filterInfo.transitionInTime + filterInfo.transitionOutTime > 0 ? "frame" : "init")
                .Output("vid"));
        }

        /// <summary>
        /// Inverts colours between start and end.
        /// </summary>
        private void AddNegateFilter(FilterInfo filterInfo)
        {
            this.otherFiltersGraph.Add(FFMpegFilter.Name("negate").Input("vid")
                .AddNamedArgument("enable", "'"+GetFromUntilTimesExpression(filterInfo.start, filterInfo.end)+"'")
                .Output("vid"));
        }

        /// <summary>
        /// Shader effect with a ramped power.
        /// </summary>
        private void AddShockwaveFilter(FilterInfo filterInfo)
        {
            string power = GetPowerExpression(filterInfo, filterInfo.scale.GetUniformScale());

            this.otherFiltersGraph.Add(FFMpegFilter.Name("glsl").Input("vid").
                AddNamedArgument("enable", "'" + GetFromUntilTimesExpression(filterInfo.start, filterInfo.end) + "'").
                AddNamedArgument("shader","shockwave").
                AddNamedArgument("power", power).
                Output("vid"));

            includesGLSL = true;
        }

        /// <summary>
        /// Builds a value that ramps from startingValue to finalValue during transitionInTime,
        /// holds finalValue, then ramps back during transitionOutTime. Start 1000, end 5000, 500 ms
        /// ramps and final 0.8 from 0 give "'gtelt(t, 1, 1.5)*(0.8*((t-1)/0.5)) + 0.8*gtelt(t, 1.5,
        /// 4.5) + gtelt(t, 4.5, 5)*lerp(0.8, 0, (t-4.5)/0.5)'". Without ramps the result is just
        /// finalValue.
        /// </summary>
        private static string GetPowerExpression(FilterInfo filterInfo, float finalValue, float startingValue = 0.0f)
        {
            string result = finalValue.ToString();
            if (filterInfo.transitionInTime + filterInfo.transitionOutTime > 0)
            {
                List<string> expressionParts = new List<string>();
                if (filterInfo.transitionInTime > 0)
                {
                    VectorInfo transitionInVector = new VectorInfo
                    {
                        startingValue = startingValue,
                        finalValue = finalValue,
                        start = filterInfo.start,
                        end = filterInfo.start + filterInfo.transitionInTime
                    };
                    expressionParts.Add(transitionInVector.ToString());
                }

                // The hold part; the multiplier is omitted when the value is 1.
                expressionParts.Add(
                    (finalValue != 1.0f ? (finalValue + "*") : "") +
                    GetFromUntilTimesExpression(filterInfo.start + filterInfo.transitionInTime, filterInfo.end - filterInfo.transitionOutTime));

                if (filterInfo.transitionOutTime > 0)
                {
                    VectorInfo transitionOutVector = new VectorInfo
                    {
                        startingValue = finalValue,
                        finalValue = startingValue,
                        start = filterInfo.end - filterInfo.transitionOutTime,
                        end = filterInfo.end
                    };
                    expressionParts.Add(transitionOutVector.ToString());
                }

                // Quoted because the expression contains commas that would otherwise split the
                // filter arguments.
                result = "'" + string.Join(" + ", expressionParts) + "'";
            }
            return result;
        }

        /// <summary>
        /// Box blur radius follows the ramped strength, with 3 as the second positional argument,
        /// enabled between start and end.
        /// </summary>
        private void AddBlurFilter(FilterInfo filterInfo)
        {
            string power = GetPowerExpression(filterInfo, filterInfo.scale.GetUniformScale());
            
            this.otherFiltersGraph.Add(FFMpegFilter.Name("boxblur").Input("vid").AddArgument(power).AddArgument(3).
                AddNamedArgument("enable", "'" + GetFromUntilTimesExpression(filterInfo.start, filterInfo.end) + "'").
                Output("vid"));
        }

        /// <summary>
        /// Handles the incoming side of a transition. It splits the clip with alpha, fades in its
        /// first previousTransitionTimeInSeconds as transIn, cuts that head from the rest, overlays
        /// transIn on the previous clip's tranOut, and registers the result with the concat.
        /// Returns the label of the remaining part.
        /// </summary>
        private string FinishPreviousTransition(string videoInputName)
        {
            this.preConcatFilterGraph.Add(
                FFMpegFilter.Name("format").Input(videoInputName)
                    .AddNamedArgument("pix_fmts", "yuva420p")
                    .Chain(FFMpegFilter.Name("split").AddArgument(2))
                    .Output("transIn")
                    .Output(videoInputName = (string.Format("postTrans{0}", this.currentInputIndex))));

            this.preConcatFilterGraph.Add(FFMpegFilter.Name("trim").Input("transIn")
                .AddNamedArgument("end", this.previousTransitionTimeInSeconds)
                .Chain(FFMpegFilter.Name("fade").AddNamedArgument("t", "in")
                    .AddNamedArgument("alpha", 1.0f)).Chain(FixPresentationTimestamp())
                .Output("transIn"));

            // The rest of the clip starts after the faded head, so those frames are not shown
            // twice.
            this.preConcatFilterGraph.Add(FFMpegFilter.Name("trim").Input(videoInputName)
                .AddNamedArgument("start", this.previousTransitionTimeInSeconds)
                .Chain(FixPresentationTimestamp())
                .Output(videoInputName));

            this.preConcatFilterGraph.Add(FFMpegFilter.Name("overlay").Input("tranOut").Input("transIn")
                    .Output(string.Format("trans{0}", this.currentInputIndex)));

            // Added to the concat before the caller adds the remaining part, so the overlay plays
            // between the previous clip and this one.
            this.videoConcatFilter.Input(string.Format("trans{0}", this.currentInputIndex));
            return videoInputName;
        }

        /// <summary>
        /// Applies the clip's volume, crossfades with the previous clip's audio when a transition
        /// leads in, and adds the result to the audio concat unless a transition leads out. Returns
        /// the final audio label.
        /// </summary>
        private string HandleInputAudio(ComposerInput item, string audioInputName)
        {
            if (item.audioVolume == -1.0f)
            {
                FFMpegFilter mixFilter = FFMpegFilter.Name("amix");
                // Each stream with positive volume gets a volume or pass-through filter into
                // aud_N_name and becomes an amix input; streams with zero volume are skipped.
                item.audioVolumes.ToList().ForEach(delegate(AudioStreamVolume audioStream)
                {
                    if (audioStream.volume > 0.0f)
                    {
                        string formatName = string.Format("aud_{0}_{1}", this.currentInputIndex, audioStream.name);
                        if (audioStream.volume != 1.0f)
                        {
                            this.preConcatFilterGraph.Add(FFMpegFilter.Name("volume")
                                .Input(string.Format("{0}:a:{1}", this.currentInputIndex, audioStream.streamIndex))
                                .AddArgument(audioStream.volume).Output(formatName));
                        }
                        else
                        {
                            this.preConcatFilterGraph.Add(FFMpegFilter.Name("anull")
                                .Input(string.Format("{0}:a:{1}", this.currentInputIndex, audioStream.streamIndex))
                                .Output(formatName));
                        }

                        mixFilter.Input(formatName);
                    }
                });

                if (mixFilter.inputs.Count > 0)
                {
                    // amix scales its inputs down, so multiplying by the input count restores the
                    // level; two streams give amix inputs=2 followed by volume=2.
                    this.preConcatFilterGraph.Add(mixFilter.AddNamedArgument("inputs", mixFilter.inputs.Count)
                        .Chain(FFMpegFilter.Name("volume").AddArgument(mixFilter.inputs.Count))
                        .Output(audioInputName = (string.Format("aud_{0}", this.currentInputIndex))));
                }
                else
                {
                    // All streams muted: stream 0 at volume 0 still provides a silent track of the
                    // right length.
                    this.preConcatFilterGraph.Add(
                        FFMpegFilter.Name("volume").Input(string.Format("{0}:a:0", this.currentInputIndex)).AddArgument(0)
                            .Output(audioInputName = (string.Format("aud_{0}", this.currentInputIndex))));
                }
            }
            else if (item.audioVolume != 1.0f)
            {
                // Plain volume change; a value of exactly 1 keeps the original label.
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("volume").Input(audioInputName).AddArgument(item.audioVolume)
                    .Output(audioInputName = (string.Format("aud_{0}", this.currentInputIndex))));
            }

            if (this.previousTransitionTimeInSeconds > 0.0f)
            {
                // Crossfades the previous clip's audio into this one over the transition length,
                // which shortens the joined audio the same way the video overlay does.
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("acrossfade").Input(this.previousTransitionAudioInputName).Input(audioInputName)
                    .AddNamedArgument("d", this.previousTransitionTimeInSeconds)
                    .Output(audioInputName = (string.Format("aud_{0}", this.currentInputIndex))));
            }

            if (item.transitionToNextDuration == 0)
            {
                // Clips ending in a transition are left out here; their audio reaches the concat
                // through the next clip's crossfade.
                this.audioConcatFilter.Input(audioInputName);
            }

            return audioInputName;
        }


        /// <summary>
        /// Deserializes JSON into T and runs Init for types that need their defaults restored.
        /// Parse failures are rethrown with the JSON text in the message, and the original
        /// exception is kept as the inner one.
        /// </summary>
        internal static T ReadToObject<T>(string json) where T : class
        {
            T deserializedObject;

            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                try
                {
                    var ser = new DataContractJsonSerializer(typeof(T));
                    deserializedObject = ser.ReadObject(ms) as T;
                    if (deserializedObject is IPostDeserializeInitable) {
                        ((IPostDeserializeInitable) deserializedObject).Init();
                    }
                }
                catch (Exception exception) {
                    throw new Exception("Failed parsing JSON: " + json, exception);
                }

                ms.Close();
            }
            return deserializedObject;
        }

        /// <summary>
        /// Turns an audio stream into a waveform picture: the audio is made mono, compressed by
        /// acontrast, drawn at twice the height and cropped to the top half. Width 800 and height
        /// 100 draw 800x200 and keep 800x100.
        /// </summary>
        internal static string GetWaveformChain(int width, int height, string color)
        {
            return FFMpegFilter.Name("aformat").AddNamedArgument("channel_layouts", "mono")
                                   .Chain(FFMpegFilter.Name("acontrast").AddArgument(1))
                                   .Chain(FFMpegFilter.Name("showwavespic").AddNamedArgument("s",
                                       String.Format("{0}x{1}", width, height * 2)).AddNamedArgument("colors", color)
                                       .AddNamedArgument("scale", "cbrt"))
                                   .Chain(FFMpegFilter.Name("crop").AddNamedArgument("h", "ih/2").AddNamedArgument("y", 0)).ToString();

        }
        /// <summary>
        /// Keys out the given colour and returns a chain with alpha. With output names, the result
        /// is split: the last name becomes a 15 fps, 960-wide palette-mapped copy, and the first is
        /// converted to yuva420p. Without names, the caller supplies labels around the returned
        /// chain.
        /// </summary>
        internal static string GetChromaKeyedVideoChain(string color = "06ff07", float blend = 0.0f, float similarity = 0.2f, string[] outputNames = null)
        {
            FFMpegFilter chromakeyFilter = FFMpegFilter.Name("chromakey").AddArgument("0x"+color)
                .AddNamedArgument("blend", blend).AddNamedArgument("similarity", similarity);

            if (outputNames != null && outputNames.Length > 0)
            {
                FFMpegFilterChain chain = chromakeyFilter.Chain(FFMpegFilter.Name("split").AddArgument(outputNames.Length));
                string lastOutputName = "";
                foreach (string outputName in outputNames)
                {
                    chain.Output(outputName);
                    lastOutputName = outputName;
                }

                FFMpegFilterGraph graph = new FFMpegFilterGraph();
                
                graph.Add(chain);

                // palettegen and paletteuse build and apply a palette from the same frames, split
                // into p1 and p2.
                FFMpegFilterChain capturedChain = FFMpegFilter.Name("fps").Input(lastOutputName).AddArgument("15")
                    .Chain(FFMpegFilter.Name("scale").AddArgument("960").AddArgument("-1"));
                
                graph.Add(capturedChain.Chain(FFMpegFilter.Name("split").AddArgument(2).Output("p1").Output("p2")));
                graph.Add(FFMpegFilter.Name("palettegen").Input("p1").Output("p1"));
                graph.Add(FFMpegFilter.Name("paletteuse").Input("p2").Input("p1").Output(lastOutputName));
                graph.Add(FFMpegFilter.Name("format").Input(outputNames[0]).AddNamedArgument("pix_fmts", "yuva420p").
                    Output(outputNames[0]));

                return graph.ToString();
            }
            return chromakeyFilter.Chain(FFMpegFilter.Name("format").AddNamedArgument("pix_fmts", "yuva420p")).ToString();
        }

        /// <summary>
        /// Scales frames to the given height keeping the aspect ratio (-1), then tiles them into a
        /// cols x rows grid.
        /// </summary>
        internal static string GetThumbnailsTileChain(int height, int cols, int rows)
        {
            return FFMpegFilter.Name("scale").AddArgument("-1").AddArgument(height).
                Chain(FFMpegFilter.Name("tile").AddArgument(string.Format("{0}x{1}", cols, rows))).ToString();
        }

        /// <summary>
        /// Restarts timestamps at zero after trims or splits, so later time windows, concats and
        /// overlays line up. The audio variant uses asetpts.
        /// </summary>
        private static FFMpegFilter FixPresentationTimestamp(bool isAudioFrames = false)
        {
            return FFMpegFilter.Name((isAudioFrames?"a":"")+"setpts").AddArgument("PTS-STARTPTS");
        }

        /// <summary>
        /// Millisecond overloads convert to seconds, so 1500 becomes 1.5.
        /// </summary>
        private static string GetBetweenTimesExpression(int start, int end, string timeConstant = "t")
        {
            return GetBetweenTimesExpression(start / 1000.0f, end / 1000.0f, timeConstant);
        }

        private static string GetFromUntilTimesExpression(int start, int end, string timeConstant = "t")
        {
            return GetFromUntilTimesExpression(start / 1000.0f, end / 1000.0f, timeConstant);
        }

        /// <summary>
        /// between() includes both ends.
        /// </summary>
        private static string GetBetweenTimesExpression(float startInSeconds, float endInSeconds, string timeConstant = "t")
        {
            return string.Format("between({0}, {1}, {2})", timeConstant, startInSeconds, endInSeconds);
        }

        private static string GetFromUntilTimesExpression(float startInSeconds, float endInSeconds, string timeConstant = "t")
        {
            return string.Format("gtelt({0}, {1}, {2})", timeConstant, startInSeconds, endInSeconds);
        }

        /// <summary>
        /// Cuts a stream into the part before the effect, the effect window and the part after, all
        /// re-timed from zero. The returned chain trims the window but is not yet in the graph. The
        /// caller appends its effect, adds the chain with output label name, and only then invokes
        /// the action, which concatenates the parts into outputName. For a 2-5 s window, pre is 0-2
        /// s, the window is 2-5 s and post starts at 5 s.
        /// </summary>
        private static Tuple<FFMpegFilterChain, Action> SplitStreamForTrimmedEffect(FFMpegFilterGraph filterGraph, string name,
            float startingPointInSeconds, float endingPointInSeconds, string inputName = "vid", string outputName = "vid", bool isVideo = true)
        {
            string postName = "post_" + name;
            Action restorePostAction;
            string filter = isVideo ? "trim" : "atrim";
            string split = isVideo ? "split": "asplit";

            // A window starting at 0 has no leading part, so the split has two outputs and the
            // concat two inputs.
            if (startingPointInSeconds > 0.0f)
            {
                string preName = "pre_" + name;
                filterGraph.Add(FFMpegFilter.Name(split).Input(inputName).AddArgument(3).Output(preName).Output(name).Output(postName));
                filterGraph.Add(FFMpegFilter.Name(filter).Input(preName)
                    .AddNamedArgument("end", startingPointInSeconds).Chain(FixPresentationTimestamp(!isVideo)).Output(preName));
                
                // Deferred so that the concat is added after the caller's effect chain, whose
                // label it reads.
                restorePostAction = delegate
                {
                    // concat arguments are n, v and a: 1 video and 0 audio streams per segment for
                    // video, the reverse for audio.
                    filterGraph.Add(
                        FFMpegFilter.Name("concat").Input(preName).Input(name).Input(postName).AddArgument(3)
                            .AddArgument(isVideo ? 1 : 0).AddArgument(isVideo ? 0 : 1).Output(outputName));
                };
            } else {
                filterGraph.Add(FFMpegFilter.Name(split).Input(inputName).AddArgument(2).Output(name).Output(postName));
                restorePostAction = delegate
                {
                    filterGraph.Add(
                        FFMpegFilter.Name("concat").Input(name).Input(postName).AddArgument(2)
                            .AddArgument(isVideo ? 1 : 0).AddArgument(isVideo ? 0 : 1).Output(outputName));
                };
            }

            var filterChain = FFMpegFilter.Name(filter).Input(name)
                .AddNamedArgument("start", startingPointInSeconds)
                .AddNamedArgument("end", endingPointInSeconds).Chain(FixPresentationTimestamp(!isVideo));

            // The post part starts at the window end; the window chain itself has no output label
            // yet.
            filterGraph.Add(FFMpegFilter.Name(filter).Input(postName)
                .AddNamedArgument("start", endingPointInSeconds).Chain(FixPresentationTimestamp(!isVideo)).Output(postName));

            return new Tuple<FFMpegFilterChain, Action>(filterChain, restorePostAction);
        }

        /// <summary>
        /// Zooms into part of the canvas during the filter window by running zoompan on that
        /// section of [vid] and splicing it back. The target factor is 1/scale; it is reached over
        /// the ramp-in time and returns to 1 over the ramp-out time.
        /// </summary>
        private void AddZoomFilter(FilterInfo filterInfo, int fps = 30)
        {
            float startInSeconds = filterInfo.start / 1000.0f;
            float endInSeconds = filterInfo.end / 1000.0f;
            float transitionInInSeconds = filterInfo.transitionInTime / 1000.0f;
            float transitionOutInSeconds = filterInfo.transitionOutTime / 1000.0f;
            
            // A scale of 0.25 gives a target zoom of 4.
            double progressIncrement = 1.0d / filterInfo.scale.GetUniformScale();
            bool needsAnotherZoomPan = false;
            // Targets above 10 are split into two zoompan passes of the square root each, so 16
            // becomes two passes of 4.
            if (progressIncrement > 10.0)
            {
                progressIncrement = Math.Sqrt(progressIncrement);
                needsAnotherZoomPan = true;
            }
            double sticker_zoom_amount = progressIncrement - 1.0f;
            // Per-frame zoom step. Target 4 with a 0.5 s ramp at 30 fps gives (4-1)/15 = 0.2;
            // without a ramp the step is the full amount, so the target is reached in one frame.
            double visualTimeIncrement = ((sticker_zoom_amount) / ((transitionInInSeconds > 0.0f) ? transitionInInSeconds * fps : 1));
            double visualTimeDecrement = (sticker_zoom_amount / ((transitionOutInSeconds > 0.0f) ? transitionOutInSeconds * fps : 1));

            Tuple<int, int> canvasResolutionTuple = ResolutionStringToWidthAndHeight(this.canvasResolution);

            double zoomWidth = canvasResolutionTuple.Item1 / progressIncrement;
            double zoomHeight = canvasResolutionTuple.Item2 / progressIncrement;
            double xDelta = canvasResolutionTuple.Item1 - zoomWidth;
            double yDelta = canvasResolutionTuple.Item2 - zoomHeight;

            // Pan position as a fraction of the space left when zoomed. With a 1920 canvas and
            // zoom 4, the visible width is 480 and the travel 1440, so x=720 gives 0.5, a centred
            // view.
            double xPercent = filterInfo.x / xDelta;
            double yPercent = filterInfo.y / yDelta;

            // zoompan x is the left edge in input pixels. iw*(1-1/zoom) is the travel at the
            // current zoom, so the fraction keeps the pan proportional as the zoom changes.
            // Non-positive positions pin the view to the left or top.
            string xValue =
                filterInfo.x > 0 ? String.Format("'iw*(1-1/zoom)*{0}'", xPercent) : "0";

            string yValue =
                filterInfo.y > 0 ? String.Format("'ih*(1-1/zoom)*{0}'", yPercent) : "0";


            Tuple<FFMpegFilterChain, Action> restore = SplitStreamForTrimmedEffect(this.otherFiltersGraph, "zoom",
                startInSeconds, endInSeconds);
            FFMpegFilterChain timeFilterChain = restore.Item1;
            Action restorePostAction = restore.Item2;

            // time runs inside the re-timed window: zoom grows until the ramp-out begins, then
            // shrinks towards 1.
            string isChangingAmount = String.Format("lte(time, {0})", endInSeconds - startInSeconds - transitionOutInSeconds);
            // Builds on the larger of zoom and pzoom so the value carries over from the previous
            // frame. It is clamped to the target, and to 1 on the way out.
            string isIncrementingAmount = String.Format("min(max(zoom, pzoom)+{0}, {1})",
                visualTimeIncrement,
                progressIncrement);
            string isDecrementing = String.Format("max(max(zoom, pzoom)-{0}, 1)",
                visualTimeDecrement);

            // d=1 emits one frame per input frame, fps sets the output rate and s keeps the render
            // size.
            FFMpegFilter overlayFilterElement =
                FFMpegFilter.Name("zoompan").
                    AddNamedArgument("z", "'if("+isChangingAmount+", " + isIncrementingAmount + ", " + isDecrementing+ ")'").
                    AddNamedArgument("x", xValue).
                    AddNamedArgument("y", yValue).
                    AddNamedArgument("d", 1).AddNamedArgument("fps", fps).
                    AddNamedArgument("s", this.resolution);

            timeFilterChain.Chain(overlayFilterElement);

            if (needsAnotherZoomPan)
            {
                // Chaining the same filter object again prints it twice, which gives the second
                // pass.
                timeFilterChain.Chain(overlayFilterElement);
            }

            // The zoomed window is labelled zoom, the name the deferred concat reads.
            this.otherFiltersGraph.Add(timeFilterChain.Chain(FixPresentationTimestamp()).Output("zoom"));
            restorePostAction.Invoke();

        }

        /// <summary>
        /// Holds one frame for duration milliseconds at the effect start. The stream is cut at
        /// startInSeconds, the first frame of the later part is repeated by loop, and the parts are
        /// rejoined; audio gets a silent gap of the same length. Labels default to [vid]/[aud], but
        /// the clip loop passes its own.
        /// </summary>
        private void AddFreezeFrameFilter(FilterInfo filterInfo, FFMpegFilterGraph filterGraph = null, string videoInputName = "vid",
            string videoOutputName = "vid", string audioInputName = "aud", string audioOutputName = "aud", int fps = 30)
        {
            float startInSeconds = filterInfo.start / 1000.0f;

            float durationInSeconds = filterInfo.duration / 1000.0f;
            // Number of extra frames: 2000 ms at 30 fps gives 60.
            double delta = Math.Ceiling(durationInSeconds * fps);
            if (filterGraph == null) {
                filterGraph = this.otherFiltersGraph;
            }
            // The window from 0 to start is labelled freeze and post_freeze carries the rest;
            // passing 0 as the window start gives a two-way split.
            Tuple<FFMpegFilterChain, Action> restore = SplitStreamForTrimmedEffect(filterGraph, "freeze",
                0.0f, startInSeconds, videoInputName, videoOutputName);

            FFMpegFilterChain filterChain = restore.Item1;
            Action restorePostAction = restore.Item2;

            // loop with size 1 repeats the first frame of post_freeze delta extra times.
            filterGraph.Add(FFMpegFilter.Name("loop").Input("post_freeze").AddNamedArgument("size", 1).AddNamedArgument("loop", delta.ToString()).Output("post_freeze"));
            filterGraph.Add(filterChain.Output("freeze"));
            restorePostAction.Invoke();

            if (!noAudio) {
                if (startInSeconds > 0.0f)
                {
                    // When the freeze starts later, the audio is split at the start time, silence
                    // is inserted, and the three parts are rejoined with timestamps reset.
                    filterGraph.Add(FFMpegFilter.Name("atimesplit").Input(audioInputName).AddNamedArgument("time", startInSeconds).Output("pre_freeze").Output("post_freeze"));
                    filterGraph.Add(FFMpegFilter.Name("aevalsrc").AddArgument("0|0")
                        .AddNamedArgument("d", durationInSeconds).Output("slience"));

                    filterGraph.Add(FFMpegFilter.Name("concat").Input("pre_freeze").Input("slience").Input("post_freeze")
                        .AddArgument(3).AddArgument(0).AddArgument(1).Chain(FixPresentationTimestamp(isAudioFrames: true)).Output(audioOutputName));
                } else {
                    // At time 0 the silence simply comes before the whole audio.
                    filterGraph.Add(FFMpegFilter.Name("aevalsrc").AddArgument("0|0")
                        .AddNamedArgument("d", durationInSeconds).Output("slience"));

                    filterGraph.Add(FFMpegFilter.Name("concat").Input("slience").Input(audioInputName)
                        .AddArgument(2).AddArgument(0).AddArgument(1).Chain(FixPresentationTimestamp(true)).Output(audioOutputName));
                }
            }
        }

        /// <summary>
        /// Changes the playback speed of a window by scaling its timestamps and, for audio,
        /// chaining atempo filters, then splices the window back. totalElapsedVideo is updated
        /// because the clip's length changes.
        /// </summary>
        private void AddSpeedChangeFilter(FilterInfo filterInfo, FFMpegFilterGraph filterGraph = null, string videoInputName = "vid",
            string videoOutputName = "vid", string audioInputName = "aud", string audioOutputName = "aud", int fps=30)
        {
            float startInSeconds = filterInfo.start / 1000.0f;
            float endInSeconds = filterInfo.end / 1000.0f;
            
            if (filterGraph == null) {
                filterGraph = this.otherFiltersGraph;
            }

            float speed = filterInfo.scale.GetUniformScale();
            float durationInSeconds = (endInSeconds - startInSeconds);

            // Both branches add d/s - d, so a 4 s window at 2x removes 2 s and at 0.5x adds 4 s.
            if (speed > 1.0f) {
                totalElapsedVideo -= durationInSeconds * (1.0f - 1.0f / speed);
            } else {
                totalElapsedVideo += durationInSeconds * ((1.0f / speed) - 1);
            }
            
            Tuple<FFMpegFilterChain, Action> restore = SplitStreamForTrimmedEffect(filterGraph, "speed",
                startInSeconds, endInSeconds, videoInputName, videoOutputName);
            // Dividing timestamps by the speed shortens the window for speeds above 1 and
            // stretches it below 1.
            filterGraph.Add(restore.Item1.Chain(FFMpegFilter.Name("setpts").AddArgument(string.Format("(PTS-STARTPTS)/{0}", speed)))
                .Output("speed"));
            restore.Item2.Invoke();

            if (!noAudio) {
                double currentSpeed = filterInfo.scale.GetUniformScale();
                string currentSpeedStr = currentSpeed.ToString();
                int numberOfTempoFilters = 1;

                // Speeds below 0.5 are split into equal stages by repeated square roots, so each
                // atempo factor is at least 0.5. A speed of 0.2 becomes four stages of
                // sqrt(sqrt(0.2)), about 0.669, whose product is 0.2.
                while (currentSpeed < 0.5f) {
                    currentSpeed = Math.Sqrt(currentSpeed);
                    currentSpeedStr = "sqrt(" + currentSpeedStr + ")";
                    numberOfTempoFilters *= 2;
                }
                // Audio uses its own split, so its labels (aspeed, pre_aspeed, post_aspeed) do not
                // clash with the video ones.
                restore = SplitStreamForTrimmedEffect(filterGraph, "aspeed",
                    startInSeconds, endInSeconds, audioInputName, audioOutputName, isVideo: false);
                FFMpegFilterChain tempoFilterChain = restore.Item1;
                while (numberOfTempoFilters-- > 0) {
                    tempoFilterChain.Chain(FFMpegFilter.Name("atempo")
                        .AddArgument(currentSpeedStr));
                }
                filterGraph.Add(tempoFilterChain.Chain(FixPresentationTimestamp(true))
                    .Output("aspeed"));
                restore.Item2.Invoke();
            }
            
        }

        /// <summary>
        /// Adds a separate video input that is scaled, optionally flipped and rotated, and placed
        /// on a black frame at its position. It is blended into [vid] during its window, with
        /// raised saturation and lowered brightness there. It takes a new input index.
        /// </summary>
        private void AddBlendedVideoFilter(FilterInfo filter, int fps = 30)
        {
            string videoName = string.Format("blend_{0}", this.currentInputIndex);
            string blackFrameName = string.Format("black_{0}", this.currentInputIndex);
            float startInSeconds = filter.start / 1000.0f;
            float endInSeconds = filter.end / 1000.0f;
            float durationInSeconds = endInSeconds - startInSeconds;

            
            // The whole file is read; its length is limited by the trim below.
            this.inputsSection.Append("-i \"" + filter.path + "\" ");

            // Sticker stream processing
            FFMpegFilterChain prepareStickerForOverlay = new FFMpegFilterChain();

            // trim to needed length
            prepareStickerForOverlay.Chain(FFMpegFilter.Name("trim").AddNamedArgument("end", durationInSeconds)).
                Chain(FixPresentationTimestamp());

            HandleOverlayItemFlip(filter, prepareStickerForOverlay);

            // scale holds canvas pixels, so width and height are converted with the ratios and
            // floored.
            int width = (int)Math.Floor(filter.scale.x * this.xRatio);
            int height = (int)Math.Floor(filter.scale.y * this.yRatio);
            
            prepareStickerForOverlay.Chain(FFMpegFilter.Name("scale").AddNamedArgument("w", width).AddNamedArgument("h", height));
            prepareStickerForOverlay.Chain(FFMpegFilter.Name("setsar").AddArgument("1:1"));
            
            // Rotation enlarges the frame to fit the rotated content (rotw/roth) and fills the
            // corners with no colour, which needs an alpha format unless the source is a GIF
            // sticker.
            if (filter.rotation != 0) {
                if (filter.filterType != "gif-sticker") {
                    prepareStickerForOverlay.Chain(FFMpegFilter.Name("format").AddNamedArgument("pix_fmts", "yuva420p"));
                }
                string rotateParameter = string.Format("{0}*PI/180", filter.rotation);
                
                prepareStickerForOverlay.Chain(FFMpegFilter.Name("rotate").AddArgument(rotateParameter)
                                                 .AddNamedArgument("c", "none")
                                                 .AddNamedArgument("ow", "'rotw(" + rotateParameter + ")'")
                                                 .AddNamedArgument("oh", "'roth(" + rotateParameter + ")'")
                                         );
            }


            // The prepared overlay reads this filter's own input index and is labelled blend_N.
            this.preConcatFilterGraph.Add(prepareStickerForOverlay.Input(this.currentInputIndex, "v").Output(videoName));

            // add delay
            if (startInSeconds > 0.0f)
            {
                // Black frames covering the start offset are prepended so the overlay's time lines
                // up with the output timeline. scale2ref sizes the black frames to match the
                // overlay before the concat.
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("color").AddNamedArgument("c", "black")
                    .AddNamedArgument("d", startInSeconds)
                    .AddNamedArgument("r", fps)
                    .AddNamedArgument("s", string.Format("{0}x{1}", width, height)).Output(blackFrameName));
                
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("scale2ref")
                    .Input(blackFrameName).Input(videoName).Output(blackFrameName).Output(videoName));
                
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("setsar").Input(blackFrameName)
                    .AddArgument("1:1").Output(blackFrameName));
                
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("concat").Input(blackFrameName).Input(videoName)
                    .AddArgument(2).AddArgument(1).AddArgument(0).Output(videoName));
            }

            // add color filter
            this.preConcatFilterGraph.Add(FFMpegFilter.Name("color").AddNamedArgument("c", "black")
                .AddNamedArgument("d", endInSeconds)
                .AddNamedArgument("r", fps)
                .AddNamedArgument("s", this.resolution).Output(blackFrameName));

            // overlay on black
            this.preConcatFilterGraph.Add(FFMpegFilter.Name("overlay").Input(blackFrameName).Input(videoName)
                .AddNamedArgument("x",
                    HandleVectors(filter.x, filter.xAnimations, this.xRatio, "-(w/2)"))
                .AddNamedArgument("y",
                    HandleVectors(filter.y, filter.yAnimations, this.yRatio, "-(h/2)"))
                .Output(videoName));

            // Blends in the overlay only inside the window, and adjusts saturation and brightness
            // there.
            this.stickerOverlayFilterGraph.Add(
                FFMpegFilter.Name("blend").Input("vid").Input(videoName)
                    .AddNamedArgument("c0_mode", "addition").AddNamedArgument("c1_mode", "average")
                    .AddNamedArgument("c2_mode", "average")
                    .AddNamedArgument("enable",
                        String.Format("'gtelt(t, {0}, {1})'", startInSeconds, endInSeconds))
                    .Chain(FFMpegFilter.Name("eq").AddNamedArgument("saturation", 2)
                        .AddNamedArgument("brightness", -0.1f).AddNamedArgument("enable",
                            String.Format("'gtelt(t, {0}, {1})'", startInSeconds, endInSeconds)))
                    .Output("vid"));

            // Overlays with positive volume also mix their own audio through AddSfxFilter, reusing
            // this input's index instead of adding a new input.
            if (filter.audioVolume > 0.0f && !noAudio)
            {
                // Add another audio input to merge
                this.AddSfxFilter(filter, this.currentInputIndex);
            }

            // Advanced after AddSfxFilter so both refer to the same input.
            this.currentInputIndex++;

        }

        /// <summary>
        /// Blacks out the picture between start and end by overlaying a black colour source on
        /// [vid]; the source lasts until end.
        /// </summary>
        private void AddNoVideoFilter(FilterInfo filterInfo, int fps = 30)
        {
            float startInSeconds = filterInfo.start / 1000.0f;
            float endInSeconds = filterInfo.end / 1000.0f;
            
            string colorOutputName = "black";

            // add color filter
            this.otherFiltersGraph.Add(FFMpegFilter.Name("color").AddNamedArgument("c", colorOutputName)
                .AddNamedArgument("d", endInSeconds)
                .AddNamedArgument("r", fps)
                .AddNamedArgument("s", this.resolution).Output(colorOutputName));

            // overlay on black
            this.otherFiltersGraph.Add(FFMpegFilter.Name("overlay").Input("vid").Input(colorOutputName)
                .AddNamedArgument("enable",
                    String.Format("'gtelt(t, {0}, {1})'", startInSeconds, endInSeconds))
                .Output("vid"));
        }

        /// <summary>
        /// Adds a sticker input and draws it on [vid] between start and end. The input options
        /// depend on the type. The picture is flipped, sized, padded, rotated, re-timed and faded
        /// as requested, delayed to its start time, animated, and finally overlaid with its centre
        /// at the given canvas position.
        /// </summary>
        private void AddStickerOverlayFilter(FilterInfo filter, int fps = 30)
        {
            string stickerName = string.Format("sticker_{0}", this.currentInputIndex);
            string blankName = string.Format("blank_{0}", this.currentInputIndex);
            float startInSeconds = filter.start / 1000.0f;
            float endInSeconds = filter.end / 1000.0f;
            float durationInSeconds = endInSeconds - startInSeconds;
            bool isAnimatedSticker = false;

            // GIF stickers keep their own looping, and stills are looped at fps. Anything else is
            // treated as a video and repeated with -stream_loop, with a VP9 decoder for webm when
            // extraOption4 asks for it.
            if (filter.filterType == "gif-sticker")
            {
                this.inputsSection.Append("-ignore_loop 0 ");
                isAnimatedSticker = true;
            }
            else if (new Regex("(png|bmp|jpg|jpeg|tiff)$").IsMatch(filter.path))
            {
                this.inputsSection.Append(string.Format("-framerate {0} -loop 1 ", fps));
            }
            else
            {
                this.inputsSection.Append("-stream_loop -1 ");
                if (new Regex("(webm)$").IsMatch(filter.path) && filter.extraOption4 == "vp9")
                {
                    this.inputsSection.Append("-c:v libvpx-vp9 ");
                }
                isAnimatedSticker = true;
            }


            // Checked after the loop options were appended but before the -i, so an invalid
            // duration aborts the whole build.
            if (durationInSeconds <= 0)
            {
                throw new InvalidDataException(String.Format("Input \"{0}\" has no valid duration {1}-{2}", filter.path, filter.start, filter.end));
            }

            string ssOption = string.Empty;
            string timeOption = string.Empty;
            // extraOption3 is a millisecond offset into the sticker file, used as -ss when
            // positive.
            if (filter.extraOption3 != null)
            {
                float startingPointInSeconds = int.Parse(filter.extraOption3) / 1000.0f;
                ssOption = startingPointInSeconds > 0.0f ? string.Format("-ss {0} ", startingPointInSeconds) : string.Empty;
            }

            timeOption = string.Format("-t {0} ", durationInSeconds);
            this.inputsSection.Append(ssOption + timeOption + "-i \"" + filter.path + "\" ");

            // Sticker stream processing
            FFMpegFilterChain prepareStickerForOverlay = new FFMpegFilterChain();

            HandleOverlayItemFlip(filter, prepareStickerForOverlay);

            Tuple<int, int> renderResolution = ResolutionStringToWidthAndHeight(this.resolution);
            Tuple<int, int> canvasResolution = ResolutionStringToWidthAndHeight(this.canvasResolution);

            // Far corner of the sticker in canvas pixels (position plus size). Both corners go
            // through the letterbox conversion, so the size matches the render.
            var topRelative = (int)(filter.x + filter.scale.x);
            var leftRelative = (int)(filter.y + filter.scale.y);

            var relativeTopLeft = CanvasCoordinatesToVideoPosition(filter.x, filter.y, canvasResolution,
               renderResolution);

            var relativeBottomRight = CanvasCoordinatesToVideoPosition(topRelative, leftRelative, canvasResolution,
                renderResolution);

            // With canvas 1920x1080, render 1280x720, x=100 and width 400, the width is
            // (500-100)/1920*1280 = 266.67 pixels.
            double width = (relativeBottomRight.Item1 - relativeTopLeft.Item1) * renderResolution.Item1;
            double height = (relativeBottomRight.Item2 - relativeTopLeft.Item2) * renderResolution.Item2;


            FFMpegFilter scaleFilter = FFMpegFilter.Name("scale").AddNamedArgument("w",
                    string.Format("{0}", width)).AddNamedArgument("h",
                    string.Format("{0}", height));
            // This extraOption5 value fills the box by scaling up and cropping to the exact size;
            // otherwise the sticker is stretched to the box.
            if (filter.extraOption5 == "croppy_crap")
            {
                prepareStickerForOverlay.Chain(scaleFilter.AddNamedArgument("force_original_aspect_ratio", "increase"))
                    .Chain(FFMpegFilter.Name("crop").AddArgument((int)width).AddArgument((int)height));
            }
            else
            {
                prepareStickerForOverlay.Chain(scaleFilter);
            }

            // A border of extraOption1 pixels in colour extraOption2 is added on every side,
            // enlarging the image by twice that amount. Both options must be present and the width
            // must parse.
            if (filter.extraOption1 != null && !filter.extraOption1.Equals(String.Empty) && filter.extraOption2 != null && !filter.extraOption2.Equals(String.Empty))
            {
                int padding = 2;
                if (int.TryParse(filter.extraOption1, out padding)) {
                    prepareStickerForOverlay.Chain(FFMpegFilter.Name("pad").
                        AddArgument(string.Format("'iw+{0}'", padding*2)).AddArgument(string.Format("'ih+{0}'", padding*2)).AddArgument(padding).AddArgument(padding).
                        AddArgument("#"+filter.extraOption2));
                }
            }

            if (filter.rotation != 0) {
                if (filter.filterType != "gif-sticker") {
                    prepareStickerForOverlay.Chain(FFMpegFilter.Name("format").AddNamedArgument("pix_fmts", "yuva420p"));
                }
                string rotateParameter = string.Format("{0}*PI/180", filter.rotation);
                
                prepareStickerForOverlay.Chain(FFMpegFilter.Name("rotate").AddArgument(rotateParameter)
                                                 .AddNamedArgument("c", "none")
                                                 .AddNamedArgument("ow", "'rotw(" + rotateParameter + ")'")
                                                 .AddNamedArgument("oh", "'roth(" + rotateParameter + ")'")
                                         );
            } else if(filter.rotationAnimations != null && filter.rotationAnimations.Length > 0 && filter.filterType != "gif-sticker" && isAnimatedSticker) {
                // Animated non-GIF stickers with rotation animations also get an alpha format for
                // the rotation step.
                prepareStickerForOverlay.Chain(FFMpegFilter.Name("format").AddNamedArgument("pix_fmts", "yuva420p"));
            }
            
            // Animated stickers with scale animations are set to a constant rate, so the
            // frame-numbered scale commands match.
            if (isAnimatedSticker && filter.scaleAnimations != null && filter.scaleAnimations.Length > 0) {
                prepareStickerForOverlay.Chain(FFMpegFilter.Name("fps").AddArgument(fps));
            }

            prepareStickerForOverlay.Chain(FFMpegFilter.Name("setsar").AddArgument("1:1"));

            // Looped or animated inputs get their timestamps reset before the delay and the
            // overlay.
            if (isAnimatedSticker)
            {
                prepareStickerForOverlay.Chain(FixPresentationTimestamp());
            }

            // Opacity multiplies the alpha channel; non-GIF stickers are first converted to rgba
            // so they have one.
            if (filter.opacity != 1.0f) {
                if (filter.filterType != "gif-sticker")
                {
                    prepareStickerForOverlay.Chain(FFMpegFilter.Name("format").AddNamedArgument("pix_fmts", "rgba"));
                }
                prepareStickerForOverlay.Chain(FFMpegFilter.Name("colorchannelmixer").
                    AddNamedArgument("aa", filter.opacity));
            }

            this.preConcatFilterGraph.Add(prepareStickerForOverlay.Input(this.currentInputIndex, "v").Output(stickerName));

            // add delay
            if (startInSeconds > 0.0f)
            {
                // Blank frames covering startInSeconds are prepended so the sticker's own time
                // starts at its window start. This lines up the rotation, alpha and scale
                // animations that use the sticker's time.
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("nullsrc").AddNamedArgument("d", startInSeconds)
                    .AddNamedArgument("s", this.resolution).AddNamedArgument("r", fps)
                    .Chain(FFMpegFilter.Name("format").AddNamedArgument("pix_fmts", "yuva420p")).Output(blankName));
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("scale2ref").Input(blankName).Input(stickerName).
                    Output(blankName).Output(stickerName));
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("setsar").Input(blankName).
                    AddArgument("1:1").Output(blankName));
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("concat").Input(blankName).Input(stickerName).AddArgument(2).AddArgument(1).AddArgument(0).Output(stickerName));
            }

            // Rotation animations come after the delay, so their expressions see time on the
            // output timeline.
            this.HandleRotation(filter, stickerName);

            if (filter.alphaAnimations != null && filter.alphaAnimations.Length > 0)
            {
                FFMpegFilterChain alphaAnimationsChain = new FFMpegFilterChain();

                filter.alphaAnimations.ToList().ForEach(delegate(RepeatableAnimation animation)
                {
                    // geq keeps each pixel and multiplies its alpha by the animation value on T,
                    // active only within the animation's window.
                    alphaAnimationsChain.Chain(FFMpegFilter.Name("geq").AddArgument("'p(X,Y)'")
                        .AddNamedArgument("a", HandleRelativeVectors(1.0f, animation, "T", "*alpha(X,Y)"))
                        .AddNamedArgument("enable", "'"+animation.GetTimingExpressionForEnableClause(1.0f, "t")+"'"));
                });
                this.preConcatFilterGraph.Add(alphaAnimationsChain.Input(stickerName).Output(stickerName));
            }

            // Scale animations are applied through per-frame commands.
            this.HandleScaleAnimation(filter, stickerName, fps);

            // Overlay
            this.stickerOverlayFilterGraph.Add(
                FFMpegFilter.Name("overlay").Input("vid").Input(stickerName)
                    .AddNamedArgument("x",
                        HandleVectors(filter.x, filter.xAnimations, this.xRatio, "-(w/2)", canvasResolution, renderResolution))
                    .AddNamedArgument("y",
                        HandleVectors(filter.y, filter.yAnimations, this.yRatio, "-(h/2)", canvasResolution, renderResolution, true))
                    .AddNamedArgument("enable",
                        String.Format("'gtelt(t, {0}, {1})'", startInSeconds, endInSeconds))
                    .Output("vid"));

            // Sticker audio is mixed into [aud] using the same input index.
            if (filter.audioVolume > 0.0f && !noAudio)
            {
                this.AddSfxFilter(filter, this.currentInputIndex);
            }

            this.currentInputIndex++;
        }

        /// <summary>
        /// Applies a scale animation by writing per-frame width commands to a temp file that
        /// sendcmd reads. Timestamps are first set to the frame number in seconds (N/TB), so
        /// command times equal frame indices, then restored to N/(fps*TB).
        /// </summary>
        private void HandleScaleAnimation(FilterInfo filter, string stickerName, int fps = 30) {
            if (filter.scaleAnimations != null && filter.scaleAnimations.Length > 0) {
                // Frames from the output start to the sticker end; an end of 4000 ms at 30 fps
                // gives 120.
                int stickerDurationInFrames = (int) ((filter.end / 1000.0f) * fps);
                // A filter named scale@id can be addressed by sendcmd; the index keeps the name
                // distinct.
                string filterUniqueName = string.Format("scale@scale_{0}", this.currentInputIndex);

                string sendCommand = AnimationSendCommandFromScaleDictionary(stickerDurationInFrames, GetScalePerFrame(filter, stickerDurationInFrames), filterUniqueName);

                // The file name combines generatorId and the input index, so different instances
                // and stickers do not overwrite each other's command files.
                string ssCommandTextFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), String.Format("ss.{0}.{1}.txt", this.generatorId, this.currentInputIndex));
                System.IO.File.WriteAllText(ssCommandTextFilePath, sendCommand);
                
                // Backslashes become slashes and colons are escaped, so the path survives
                // filter-argument parsing.
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("setpts").Input(stickerName).AddArgument("N/(1*TB)")
                                                  .Chain(FFMpegFilter.Name("sendcmd").AddNamedArgument("f",
                                                      ssCommandTextFilePath.Replace("\\", "/").Replace(":", "\\\\:")))
                                                  .Chain(FFMpegFilter.Name(filterUniqueName).AddNamedArgument("w", "in_w").AddNamedArgument("h", -1))
                                                  .Chain(FFMpegFilter.Name("setpts").AddArgument(string.Format("N/({0}*TB)", fps)))
                                                  .Output(stickerName));
            }
        }

        /// <summary>
        /// Computes a scale factor for every frame index from 0 to stickerDurationInFrames. Each
        /// starts at 1 and is multiplied by each segment of every scale animation, so overlapping
        /// segments compound. Frames are counted at fps, which the one call here leaves at 30.
        /// </summary>
        private static Dictionary<int, double> GetScalePerFrame(FilterInfo filter, int stickerDurationInFrames, int fps = 30) {
            var scalePerFrame = new Dictionary<int, double>();
            for (int i = 0; i <= stickerDurationInFrames; ++i) {
                scalePerFrame[i] = 1.0;
            }

                        
            filter.scaleAnimations.ToList().ForEach(delegate(RepeatableAnimation animation) {
                // Only non-repeating animations are accepted; a repeating one throws.
                if (animation.duration != 0)
                {
                    throw new InvalidDataException(String.Format("Overlay \"{0}\" has invalid animation duration", filter.path));
                }

                animation.vectors.ToList().ForEach(delegate(VectorInfo vectorInfo) {
                    // A segment of 500-1500 ms at 30 fps covers frames 15 to 45.
                    int frameStart = (int) Math.Floor((vectorInfo.start * fps) / 1000.0f);
                    int frameEnd = (int) Math.Floor((vectorInfo.end * fps) / 1000.0f) ;
                    int duration = vectorInfo.end-vectorInfo.start;

                    for (int i = 0; i <= frameEnd - frameStart; ++i) {
                        double progress;
                        switch (vectorInfo.function) {
                            case "out-back":
                                // "out-back" follows the easing curve and may overshoot; other
                                // names are linear.
                                progress = easeOutBack.GetYForT((double) i / (frameEnd - frameStart), duration);
                                break;
                            default:
                                progress = i/(double) (frameEnd-frameStart);
                                break;

                        }

                        // From 0.5 to 1.0 over frames 0-30, frame 15 gets 0.75.
                        double nextVal = LERP(vectorInfo.startingValue,
                             vectorInfo.finalValue.HasValue
                                 ? (double) vectorInfo.finalValue
                                 : 1.0, progress);
                        int frameIndex = i + frameStart;
                        // Frames beyond the sticker duration are added as new entries.
                        if (scalePerFrame.ContainsKey(frameIndex)) {
                            scalePerFrame[frameIndex] *= nextVal;
                        } else {
                            scalePerFrame.Add(i + frameStart, nextVal);
                        }


                    }
                });
            });

            return scalePerFrame;
        }

        /// <summary>
        /// Run-length encodes the per-frame scale into sendcmd lines. Scales 1,1,1.2,1.2,1.2 over 5
        /// frames give "0-1 name w in_w;" and "2-4 name w in_w*1.2;".
        /// </summary>
        private static string AnimationSendCommandFromScaleDictionary(int stickerDurationInFrames, Dictionary<int, double> scalePerFrame, string filterUniqueName) {
            StringBuilder ssCommandTxt = new StringBuilder();
            double previousFrameScale = scalePerFrame[0];
            int previousFrameScaleStarted = 0;
            for (int i = 1; i < stickerDurationInFrames; ++i) {
                if (previousFrameScale != scalePerFrame[i]) {
                    ssCommandTxt.AppendLine(GetFFScaleAnimationCommand(filterUniqueName, previousFrameScale, previousFrameScaleStarted, i-1));
                    previousFrameScale = scalePerFrame[i];
                    previousFrameScaleStarted = i;
                }
            }

            ssCommandTxt.AppendLine(GetFFScaleAnimationCommand(filterUniqueName, previousFrameScale, previousFrameScaleStarted, stickerDurationInFrames-1));

            return ssCommandTxt.ToString();
        }

        /// <summary>
        /// Single frames use one number, and a scale of 1 uses plain in_w.
        /// </summary>
        private static string GetFFScaleAnimationCommand(string scaleUniqueName, double scale, int fromFrame, int toFrame) {
            string frameRangeString = fromFrame == toFrame ? fromFrame.ToString() : String.Format("{0}-{1}", fromFrame, toFrame);
            string scaleCommand = scale == 1.0f ? "in_w" : String.Format("in_w*{0}", scale);
            return frameRangeString + " " + scaleUniqueName + " w " + scaleCommand + ";";
        }

        /// <summary>
        /// Negative scale means flip: hflip/vflip are chained and the scale is made positive in
        /// place, so later size calculations use the magnitude.
        /// </summary>
        private static void HandleOverlayItemFlip(FilterInfo filter, FFMpegFilterChain prepareStickerForOverlay) {
            if (filter.scale.x < 0.0f)
            {
                prepareStickerForOverlay.Chain(FFMpegFilter.Name("hflip"));
                filter.scale.x = Math.Abs(filter.scale.x);
            }

            if (filter.scale.y < 0.0f)
            {
                prepareStickerForOverlay.Chain(FFMpegFilter.Name("vflip"));
                filter.scale.y = Math.Abs(filter.scale.y);
            }
        }

        /// <summary>
        /// Adds rotation animations to the labelled stream. A first rotate by 0 pads the frame to
        /// its diagonal so the content fits at any angle. Each animation then rotates by its
        /// expression, converted from degrees to radians.
        /// </summary>
        private void HandleRotation(FilterInfo filterInfo, string inputName, FFMpegFilterGraph filterGraph = null)
        {
            if (filterGraph == null) {
                filterGraph = this.preConcatFilterGraph;
            }
            if (filterInfo.rotationAnimations != null && filterInfo.rotationAnimations.Length > 0)
            {
                FFMpegFilterChain rotationAnimationsChain = new FFMpegFilterChain()
                    .Chain(FFMpegFilter.Name("rotate").AddArgument(0)
                               .AddNamedArgument("c", "none")
                               .AddNamedArgument("ow", "'hypot(iw,ih)'")
                               .AddNamedArgument("oh", "ow")
                    );
                filterInfo.rotationAnimations.ToList().ForEach(delegate(RepeatableAnimation animation)
                {
                    
                    // The expression in degrees on t, with *PI/180 appended.
                    string rotation = HandleRelativeVectors(1.0f, animation, "t", "*PI/180");
                    rotationAnimationsChain.Chain(FFMpegFilter.Name("rotate").AddArgument(rotation)
                                                      .AddNamedArgument("c", "none")
                                                      .AddNamedArgument("ow", "'hypot(iw,ih)'")
                                                      .AddNamedArgument("oh", "ow"));
                });
                // setsar 1:1 keeps square pixels for the overlay that follows.
                filterGraph.Add(rotationAnimationsChain.Input(inputName).Chain(FFMpegFilter.Name("setsar").
                    AddArgument("1:1")).
                    Output(inputName));
            }
        }

        /// <summary>
        /// Builds an overlay position expression. It is the default value converted to render
        /// pixels, or, with animations, all time setters followed by the sum of each animation's
        /// expression. finalModifier, such as -(w/2), is appended so the value marks the item's
        /// centre.
        /// </summary>
        private static string HandleVectors(float defaultValue, RepeatableAnimation[] animations, float ratio, string finalModifier = "",
            Tuple<int, int> canvasResolution = null, Tuple<int, int> renderResolution = null, bool isVerticalVector = false)
        {
            float scaledDefaultValue = defaultValue * ratio;
            // With both resolutions given, the default goes through the letterbox conversion;
            // otherwise it is multiplied by ratio. A canvas x of 960 at 1920 to 1280 gives 640.
            if (canvasResolution != null && renderResolution != null)
            {
                if (isVerticalVector)
                {
                    scaledDefaultValue = CanvasCoordinatesToVideoPosition(0, (int)defaultValue, canvasResolution,
                        renderResolution).Item2 * renderResolution.Item2;
                }
                else
                {
                    scaledDefaultValue = CanvasCoordinatesToVideoPosition((int)defaultValue, 0, canvasResolution,
                        renderResolution).Item1 * renderResolution.Item1;
                }
            }
            // Without animations the result is, for example, "'640-(w/2)'".
            string defaultExpression = String.Format("'{0}{1}'", scaledDefaultValue, finalModifier);
            if (animations != null && animations.Length > 0)
            {

                List<string> parts = new List<string>();
                List<string> settersString = new List<string>();
                
                animations.Last().isLastInAnimation = true;
                List<RepeatableAnimation> animationsList = animations.ToList();
                animationsList.ForEach(delegate(RepeatableAnimation animation)
                {
                    if (animation != null && animation.vectors != null && animation.vectors.Length > 0)
                    {
                        animation.originalCanvasSize = canvasResolution;
                        animation.outputRenderSize = renderResolution;
                        animation.ratio = ratio;
                        animation.timeConstant = "t";
                        animation.isVerticalAnimation = isVerticalVector;
                        // The variable index equals the count of setters already added, and the
                        // second pass uses the count of parts already added. Both passes skip the
                        // same animations, so each animation's segments read the variable its
                        // setter writes. Non-repeating animations add an empty setter but still
                        // take an index.
                        settersString.Add(animation.GetRelativeTimeVariableSetter(settersString.Count));
                    }
                });
                animationsList.ForEach(delegate(RepeatableAnimation animation)
                {
                    if (animation != null && animation.vectors != null && animation.vectors.Length > 0)
                    {
                        // Sizes are set in the first pass only when both resolutions were given;
                        // in that case coordinates are converted instead of multiplied.
                        if (animation.originalCanvasSize != null && animation.outputRenderSize != null)
                        {
                            animation.RecalculateCoordinatesIfNeeded(isVerticalVector);
                        }
                        
                        parts.Add(animation.ToAnimationString(true, parts.Count));
                    }
                });
                // All setters come first, then the sum of the animations, then the modifier,
                // inside one quoted expression.
                defaultExpression = "'" + string.Join(" ", settersString)+ string.Join("+", parts) + finalModifier + "'";
            }
            
            return defaultExpression;
        }

        /// <summary>
        /// Single-animation expression with a multiplier and suffix; the default value is returned
        /// quoted when there is no animation. The animation's ToString includes its time setter.
        /// </summary>
        private static string HandleRelativeVectors(float defaultValue, RepeatableAnimation animation, string timeConstant = "t", string finalModifier = "")
        {
            string defaultExpression = "'" + defaultValue.ToString() + "'";
            if (animation != null && animation.vectors != null && animation.vectors.Length > 0)
            {
                animation.ratio = 1.0f;
                animation.timeConstant = timeConstant;
                // A default of 1 adds no multiplier, so an alpha animation becomes
                // "'<animation>*alpha(X,Y)'".
                defaultExpression = string.Format("'{0}{1}{2}'", animation, (defaultValue == 1.0f ? "" : ("*" + defaultValue)), finalModifier);
            }
            return defaultExpression;
        }
        /// <summary>
        /// A copy of the output: audio, video or both. A rescaleWidth above 0 rescales the video
        /// copy.
        /// </summary>
        internal struct ExtraOutput
        {
            internal bool isAudio;
            internal bool isVideo;
            internal int rescaleWidth;
        }

        /// <summary>
        /// Waveform mode: the command contains only audio chains and the waveform picture, with
        /// caller-supplied arguments before and after.
        /// </summary>
        internal struct ResponsiveWaveformParams
        {
            internal bool responsiveWaveformMode;
            internal int width;
            internal int height;
            internal string color;
            internal string cmdExtraArgsPrefix;
            internal string cmdExtraArgsSuffix;
        }

        /// <summary>
        /// Draws a line of text and overlays a looped watermark clip at the bottom of the frame.
        /// Sizes are scaled from a fixed 1920x1080 canvas to the given resolution. The watermark
        /// file becomes input currentInputIndex, so the caller must pass the index its -i will get.
        /// </summary>
        internal static FFMpegFilterGraph GenerateWatermark(string resolution, FilterInfo filterInfo, StringBuilder inputsSection, int currentInputIndex, string videoInputName = "vid", string videoOutputName = "vid")
        {
            FFMpegFilterGraph otherFiltersGraph = new FFMpegFilterGraph();
            FFMpegFilterChain watermarkChain = new FFMpegFilterChain();
            
            Tuple<int, int> renderResolution = ResolutionStringToWidthAndHeight(resolution);
            Tuple<int, int> canvasResolution = ResolutionStringToWidthAndHeight("1920x1080");

            float xRatio = (float)renderResolution.Item1 / canvasResolution.Item1;
            float yRatio = (float)renderResolution.Item2 / canvasResolution.Item2;
            
            Double watermarkWidth = Math.Ceiling(filterInfo.scale.x * xRatio);
            Double watermarkHeight = Math.Ceiling(filterInfo.scale.y * yRatio);

            string[] lines = filterInfo.text.Split('\n');
            // The second line of the text is drawn, so the text needs at least two lines.
            string templateText = lines[1];

            // Font path relative to the working directory, with slashes normalised and colons
            // escaped for the filter graph.
            string templateFontPath = System.IO.Path.Combine("./", filterInfo.path).Replace("\\", "/").Replace(":", "\\\\:");
            // The shadow is offset left and down by extraOption5. x centres the text within the
            // watermark width, and y puts the text's bottom edge y+1 pixels above the frame
            // bottom.
            watermarkChain.Chain(FFMpegFilter.Name("drawtext").Input(videoInputName)
                .AddNamedArgument("fontfile", templateFontPath)
                .AddNamedArgument("fontsize", Math.Floor(int.Parse(filterInfo.extraOption6) * xRatio).ToString())
                .AddNamedArgument("text", "'" + templateText + "'")
                .AddNamedArgument("fontcolor", "#" + filterInfo.extraOption1)
                .AddNamedArgument("borderw", filterInfo.extraOption2)
                .AddNamedArgument("bordercolor", "#" + filterInfo.extraOption3)
                .AddNamedArgument("shadowcolor", "#" + filterInfo.extraOption4)
                .AddNamedArgument("shadowx", int.Parse(filterInfo.extraOption5) * -1)
                .AddNamedArgument("shadowy", filterInfo.extraOption5)
                .AddNamedArgument("x", string.Format("'{0} + ({1} - tw)/2'", filterInfo.x, Math.Ceiling(watermarkWidth)))
                .AddNamedArgument("y", string.Format("'H -th -{0} - 1'", filterInfo.y)));
            
            otherFiltersGraph.Add(watermarkChain.Output(videoOutputName));

            
            string watermarkPath = System.IO.Path.Combine("./", "watermark.mkv");
            inputsSection.Append("-stream_loop -1 -i \""+watermarkPath+"\" ");

            // The watermark video is centred in the same width and sits its own height plus the y
            // margin above the bottom. shortest=1 ends the overlay with the main stream, since the
            // watermark loops without end.
            otherFiltersGraph.Add(FFMpegFilter.Name("overlay").Input(videoOutputName).Input(currentInputIndex, "v").AddNamedArgument("x", String.Format("'{0} + ({1}-w)/2'", filterInfo.x, Math.Ceiling(watermarkWidth)))
                .AddNamedArgument("y", String.Format("'H-{0}-{1}'", Math.Ceiling(watermarkHeight), filterInfo.y))
                .AddNamedArgument("shortest", 1).Output(videoOutputName));

            return otherFiltersGraph;
        }

        /// <summary>
        /// Builds a standalone command that renders only the watermark on a 1-second rgba canvas of
        /// width 2*x + scale.x and height 140. The canvas is input 0 and the watermark file input
        /// 1.
        /// </summary>
        internal static string GetWatermarkOnlyCommand(string filterInfoString)
        {
            FilterInfo filterInfo = ReadToObject<FilterInfo>(filterInfoString);
            Double watermarkHeight = Math.Ceiling(filterInfo.scale.x);
            int padding = filterInfo.x;
            StringBuilder inputsSection = new StringBuilder();
            inputsSection.Append(String.Format("-f lavfi -i nullsrc=s={0}x{1}:d=1,format=rgba ", padding * 2+watermarkHeight, 140));

            string result = GenerateWatermark("1920x1080",
                filterInfo,
                inputsSection,
                1,
                "0:v").ToString();

            return String.Format("{0} -filter_complex \"{1}\" -map [vid] ", inputsSection, result);
        }

        /// <summary>
        /// Reserves the next input index for the watermark file and adds the watermark chains to
        /// the overlay graph.
        /// </summary>
        private void AddWatermarkFilter(FilterInfo filterInfo)
        {
            FFMpegFilterGraph otherFiltersGraph = GenerateWatermark(this.resolution, filterInfo, this.inputsSection, this.currentInputIndex++);
            this.stickerOverlayFilterGraph.Add(otherFiltersGraph.ToString());
        }

        /// <summary>
        /// Nine-position text alignment; AddTextOverlayFilter uses only its horizontal column.
        /// </summary>
        internal enum TextStickerAlignment
        {
            TopLeft = 1,
            TopCenter = 2,
            TopRight = 3,
            Left = 4,
            Center = 5,
            Right = 6,
            BottomLeft = 7,
            BottomCenter = 8,
            BottomRight = 9,
        }

        /// <summary>
        /// Renders text into its own box stream, then rotates, fades, delays and overlays it on
        /// [vid] between start and end, with its centre at the canvas position. extraOption1 is the
        /// text colour, 2 the background, 3 the border colour, 4 and 5 the box size, 6 the font
        /// size and 7 the border width.
        /// </summary>
        private void AddTextOverlayFilter(FilterInfo filterInfo, int fps = 30)
        {
            FFMpegFilterChain textOverlayChain = new FFMpegFilterChain();

            float startInSeconds = filterInfo.start / 1000.0f;
            float endInSeconds = filterInfo.end / 1000.0f;
            float fontScale = 1.1f;
            FFMpegFilter colorFilter = null;
            float horizontalRatio = this.xRatio;
            float verticalRatio = this.yRatio;

            // A non-unit scale enlarges the box and font on each axis, on top of the canvas
            // ratios.
            if (filterInfo.scale.GetUniformScale() != 1.0f) {
                
                horizontalRatio = filterInfo.scale.x * this.xRatio;
                verticalRatio = filterInfo.scale.y * this.yRatio;
                
            } 

            // Box size in render pixels, floored; 600x200 at ratio 0.667 gives 400x133.
            double width = Math.Floor(int.Parse(filterInfo.extraOption4) * horizontalRatio);
            double height = Math.Floor(int.Parse(filterInfo.extraOption5) * verticalRatio);

            if (filterInfo.extraOption2 != null && !filterInfo.extraOption2.Equals("transparent"))
            {
                colorFilter = FFMpegFilter.Name("color").AddNamedArgument("c", "#" + filterInfo.extraOption2);
            }
            else
            {
                // Missing or transparent backgrounds use nullsrc instead of a colour source.
                colorFilter = FFMpegFilter.Name("nullsrc");
            }

            // The box lasts the filter's duration at fps.
            colorFilter.AddNamedArgument("size", string.Format("{0}x{1}", width, height)).
                AddNamedArgument("r", fps).AddNamedArgument("d", endInSeconds - startInSeconds);

            textOverlayChain.Chain(colorFilter);
            textOverlayChain.Chain(FFMpegFilter.Name("format").AddNamedArgument("pix_fmts", "rgba"));

            // Line spacing uses the font size times 1.1, while each drawtext gets the unscaled
            // size, which leaves 10% extra between lines.
            double fontSize = Math.Floor(int.Parse(filterInfo.extraOption6) * horizontalRatio * fontScale);
            int lineIndex = 0;

            string[] lines = filterInfo.text.Split('\n');

            string fontPath = System.IO.Path.Combine("./", filterInfo.path).Replace("\\", "/").Replace(":", "\\\\:");

            // A missing alignment defaults to Center, and the value is stored back into the
            // FilterInfo.
            if (!filterInfo.textAlignment.HasValue)
            {
                filterInfo.textAlignment = (int) TextStickerAlignment.Center;
            }

            var alignment = (TextStickerAlignment) filterInfo.textAlignment.Value;

            foreach (string line in lines)
            {
                FFMpegFilter drawTextFilter = FFMpegFilter.Name("drawtext")
                    .AddNamedArgument("fontfile", fontPath)
                    .AddNamedArgument("fontsize", int.Parse(filterInfo.extraOption6) * horizontalRatio)
                    .AddNamedArgument("y",
                        "'h/2 - (" + (lines.Length > 1 ? string.Format("{0}*{1} +" , fontSize, lines.Length-1) : string.Empty) + "th)/2 " +
                        (lineIndex > 0 ? string.Format("+ {0}*({1})" , lineIndex, fontSize) : string.Empty) + "'")
                    .AddNamedArgument("fontcolor", "#" + filterInfo.extraOption1);

                // Only the horizontal column is applied; top and bottom variants share the centred
                // vertical position above.
                switch (alignment) {
                    case TextStickerAlignment.TopCenter:
                    case TextStickerAlignment.Center:
                    case TextStickerAlignment.BottomCenter:
                        drawTextFilter.AddNamedArgument("x", "'w/2 - tw/2'");

                        break;
                    case TextStickerAlignment.TopLeft:
                    case TextStickerAlignment.Left:
                    case TextStickerAlignment.BottomLeft:
                        drawTextFilter.AddNamedArgument("x", 0);

                        break;
                    case TextStickerAlignment.TopRight:
                    case TextStickerAlignment.Right:
                    case TextStickerAlignment.BottomRight:
                        drawTextFilter.AddNamedArgument("x", "'w - tw'");

                        break;
                }
                lineIndex++;
                // A border is drawn only when its colour is set, not transparent and different
                // from the text colour; its width is optional.
                if (filterInfo.extraOption3 != null && !filterInfo.extraOption3.Equals("transparent") &&
                    !filterInfo.extraOption3.Equals(filterInfo.extraOption1))
                {
                    drawTextFilter.AddNamedArgument("bordercolor",
                        "#" + filterInfo.extraOption3);
                    if(filterInfo.extraOption7 != null) {
                        drawTextFilter.AddNamedArgument("borderw", filterInfo.extraOption7);
                    }
                }

                
                
                // Lines with quotes, backslashes or colons are written to a temp file and read
                // through textfile, which avoids escaping them inside the filter graph. The file
                // name uses the text's hash, so equal lines share a file.
                if (line.Contains("'") || line.Contains("\"") || line.Contains("\\") || line.Contains(":"))
                {
                    string text = line.Replace("\\", "\\\\");
                    string textTmpFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), String.Format("textbox.{0}.txt", text.GetHashCode()));
                    System.IO.File.WriteAllText(textTmpFile, text);
                    drawTextFilter.AddNamedArgument("textfile", textTmpFile.Replace("\\","/").Replace(":", "\\\\:"));
                
                } else {
                    drawTextFilter.AddNamedArgument("text", "'"+line
                        .Replace("\\","")
                        .Replace("'", "\\\\'\\\\\\'\\\\'")
                        .Replace("\"", "\\\\'\\\\\\\"\\\\'")+"'");
                }
                
                textOverlayChain.Chain(
                    drawTextFilter
                    );
            }

            // Static rotation enlarges the box to the rotated size, with the corners filled with
            // no colour.
            if (filterInfo.rotation != 0)
            {
                string rotateParameter = string.Format("{0}*PI/180", filterInfo.rotation);

                textOverlayChain.Chain(FFMpegFilter.Name("rotate").AddArgument(rotateParameter)
                                                 .AddNamedArgument("c", "none")
                                                 .AddNamedArgument("ow", "'rotw(" + rotateParameter + ")'")
                                                 .AddNamedArgument("oh", "'roth(" + rotateParameter + ")'"));
            }

            // Opacity scales the alpha channel of the rgba box.
            if (filterInfo.opacity != 1.0f)
            {
                textOverlayChain.Chain(FFMpegFilter.Name("colorchannelmixer").
                    AddNamedArgument("aa", filterInfo.opacity));
            }

            this.stickerOverlayFilterGraph.Add(
                textOverlayChain.Output("textbox"));

            // A delay is added only when rotation or alpha animations need the box's time to match
            // the output timeline; otherwise the overlay's enable window alone controls when the
            // text shows.
            if(startInSeconds > 0.0f) {
                if((filterInfo.rotationAnimations != null && filterInfo.rotationAnimations.Length > 0) || (filterInfo.alphaAnimations != null && filterInfo.alphaAnimations.Length > 0))
                {
                    string blankName = string.Format("blank_{0}", this.currentInputIndex);
                    this.stickerOverlayFilterGraph.Add(FFMpegFilter.Name("nullsrc").AddNamedArgument("d", startInSeconds)
                    .AddNamedArgument("r", fps).AddNamedArgument("s", this.resolution).
                        Chain(FFMpegFilter.Name("format").AddNamedArgument("pix_fmts", "yuva420p")).Output(blankName));
                    this.stickerOverlayFilterGraph.Add(FFMpegFilter.Name("scale2ref").Input(blankName).Input("textbox").
                        Output(blankName).Output("textbox"));
                    this.stickerOverlayFilterGraph.Add(FFMpegFilter.Name("setsar").Input(blankName).
                        AddArgument("1:1").Output(blankName));
                    this.stickerOverlayFilterGraph.Add(FFMpegFilter.Name("concat").Input(blankName).Input("textbox").AddArgument(2).AddArgument(1).AddArgument(0).Output("textbox"));
                }
            }

            // Rotation and alpha animations go into the overlay graph here, because the text box
            // itself was built there.
            HandleRotation(filterInfo, "textbox", stickerOverlayFilterGraph);

            if (filterInfo.alphaAnimations != null && filterInfo.alphaAnimations.Length > 0)
            {
                FFMpegFilterChain alphaAnimationsChain = new FFMpegFilterChain();

                filterInfo.alphaAnimations.ToList().ForEach(delegate(RepeatableAnimation animation)
                {
                    alphaAnimationsChain.Chain(FFMpegFilter.Name("geq").AddArgument("'p(X,Y)'")
                        .AddNamedArgument("a", HandleRelativeVectors(1.0f, animation, "T", "*alpha(X,Y)"))
                        .AddNamedArgument("enable", "'" + animation.GetTimingExpressionForEnableClause(1.0f, "t") + "'"));
                });

                this.stickerOverlayFilterGraph.Add(alphaAnimationsChain.Input("textbox").Output("textbox"));
            }
            // The overlay uses ratio-based positions without the letterbox conversion, centred by
            // subtracting half the box size.
            this.stickerOverlayFilterGraph.Add(
                FFMpegFilter.Name("overlay").Input("vid").Input("textbox")
                    .AddNamedArgument("x",
                        HandleVectors(filterInfo.x, filterInfo.xAnimations, this.xRatio, "-(w/2)"))
                    .AddNamedArgument("y",
                        HandleVectors(filterInfo.y, filterInfo.yAnimations, this.yRatio, "-(h/2)"))
                    .AddNamedArgument("enable",
                        String.Format("'gtelt(t, {0}, {1})'", startInSeconds, endInSeconds))
                    .Output("vid"));
        }

        private static string GetTimeString(int timeInMilliseconds)
        {
            double total_seconds = Math.Floor(timeInMilliseconds / 1000.0f);
            double minutes = Math.Floor((total_seconds / 60));
            double seconds = (total_seconds % 60);
            int milliseconds = (timeInMilliseconds % 1000);
            return string.Format("00:{0}:{1},{2}", minutes, seconds, milliseconds);
        }

        private static int GCD(int a, int b)
        {
            while (a != 0 && b != 0)
            {
                if (a > b)
                    a %= b;
                else b %= a;
            }

            return (a == 0) ? b : a;
        }

        private static int LCM(int a, int b)
        {
            return a / GCD(a, b) * b;
        }

        /// <summary>
        /// "1280x720" becomes (1280, 720); anything without two integers separated by 'x' throws.
        /// </summary>
        private static Tuple<int, int> ResolutionStringToWidthAndHeight(string resolution)
        {
            string[] resolutionTuple = resolution.Split('x');
            int renderResolutionX = int.Parse(resolutionTuple[0]);
            int renderResolutionY = int.Parse(resolutionTuple[1]);

            return new Tuple<int, int>(renderResolutionX, renderResolutionY);
        }

        /// <summary>
        /// Mixes an audio source into [aud] during the filter window. A new input is added unless
        /// existingStreamNumber names one already opened by a sticker or blended video. The window
        /// of [aud] is cut out, doubled in volume and mixed with the source by a two-input amix,
        /// which scales each input down, then spliced back.
        /// </summary>
        private void AddSfxFilter(FilterInfo filterInfo, int existingStreamNumber = -1)
        {
            float startInSeconds = filterInfo.start / 1000.0f;
            float endInSeconds = filterInfo.end / 1000.0f;

            int sfxStreamNumber = existingStreamNumber;
            bool skip = false;

            if (existingStreamNumber == -1)
            {
                string ssOption = string.Empty;
                string timeOption = string.Empty;
                string loopOption = string.Empty;
                if (filterInfo.extraOption1 != null)
                {
                    // extraOption1 is a millisecond offset into the sound file.
                    float startingPointInSeconds = int.Parse(filterInfo.extraOption1) / 1000.0f;
                    ssOption = startingPointInSeconds > 0.0f ? string.Format("-ss {0} ", startingPointInSeconds) : string.Empty;
                }

                float durationInSeconds = endInSeconds - startInSeconds;

                if (durationInSeconds <= 0)
                {
                    throw new InvalidDataException(String.Format("SFX \"{0}\" has no valid duration {1}-{2}", filterInfo.path, filterInfo.start, filterInfo.end));
                }

                if (Path.GetExtension(filterInfo.path).Equals(".mp3"))
                {
                    loopOption = String.Empty;
                }
                timeOption = string.Format("-t {0} ", durationInSeconds);
                this.inputsSection.Append(loopOption + ssOption + timeOption + "-i \"" + filterInfo.path + "\" ");
                // Takes the new input's index and advances the counter, matching the -i just
                // appended.
                sfxStreamNumber = this.currentInputIndex++;
            }

            // Once a step writes sfx_N, later steps read that label instead of the raw N:a stream.
            if (filterInfo.audioVolume != 1.0f)
            {
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("volume")
                    .Input(skip, "sfx_" + sfxStreamNumber, sfxStreamNumber, "a")
                    .AddArgument(filterInfo.audioVolume)
                    .Output(string.Format("sfx_{0}", sfxStreamNumber)));
                skip = true;
            }

            // Audio from stickers and blended videos is trimmed to end at the window end.
            if (filterInfo.filterType != "sfx")
            {
                this.preConcatFilterGraph.Add(FFMpegFilter.Name("atrim")
                    .Input(skip, "sfx_" + sfxStreamNumber, sfxStreamNumber, "a")
                    .AddNamedArgument("end", endInSeconds)
                    .Output("sfx_" + sfxStreamNumber));
                skip = true;
            }

            Tuple<FFMpegFilterChain, Action> restore = SplitStreamForTrimmedEffect(this.otherFiltersGraph, "aud_overlay",
                startInSeconds, endInSeconds, "aud", "aud", isVideo: false);
            FFMpegFilterChain modifiedFilterStream = restore.Item1;
            Action restorePostAction = restore.Item2;

            this.otherFiltersGraph.Add(modifiedFilterStream.Chain(FFMpegFilter.Name("volume").AddArgument(2)).
                Output("aud_overlay"));
            // duration=first keeps the mix as long as the cut-out window.
            this.otherFiltersGraph.Add(FFMpegFilter.Name("amix").Input("aud_overlay")
                .Input(skip, "sfx_" + sfxStreamNumber, sfxStreamNumber, "a")
                .AddNamedArgument("inputs", 2)
                .AddNamedArgument("duration", "first")
                .Output("aud_overlay"));

            // The mixed window, labelled aud_overlay, is rejoined between the pre and post parts.
            restorePostAction.Invoke();
        }

        /// <summary>
        /// Replaces [aud] between start and end with silence of filterInfo.duration milliseconds,
        /// by splitting, trimming and concatenating three parts.
        /// </summary>
        private void AddMuteFilter(FilterInfo filterInfo)
        {
            float startInSeconds = filterInfo.start / 1000.0f;
            float endInSeconds = filterInfo.end / 1000.0f;
            float duration = filterInfo.duration / 1000.0f;

            string preName = "pre_mute";
            string postName = "post_mute";
            this.otherFiltersGraph.Add(FFMpegFilter.Name("asplit").Input("aud").AddArgument(2).Output(preName).Output(postName));
            this.otherFiltersGraph.Add(FFMpegFilter.Name("atrim").Input(preName).AddNamedArgument("end", startInSeconds).Chain(FixPresentationTimestamp(true)).Output(preName));
            this.otherFiltersGraph.Add(FFMpegFilter.Name("aevalsrc").AddArgument("0|0").AddNamedArgument("d", duration).Output("slience"));
            this.otherFiltersGraph.Add(FFMpegFilter.Name("atrim").Input(postName).AddNamedArgument("start", endInSeconds).Chain(FixPresentationTimestamp(true)).Output(postName));
            this.otherFiltersGraph.Add(FFMpegFilter.Name("concat").Input(preName).Input("slience").Input(postName).AddArgument(3).AddArgument(0).AddArgument(1).Output("aud"));
        }

        /// <summary>
        /// Cubic Bézier easing with fixed end points (0,0) and (1,1). It is evaluated by finding
        /// the curve parameter whose x equals the input and returning y at that parameter.
        /// </summary>
        internal class Bezier
        {
            private readonly double cx;
            private readonly double bx;
            private readonly double ax;
            private readonly double cy;
            private readonly double by;
            private readonly double ay;

            /// <summary>
            /// The tolerance shrinks for longer animations; 1000 ms gives 1/200000 = 0.000005.
            /// </summary>
            private double SolveEpsilon(double durationInMS) {
                return 1.0 / (200.0 * durationInMS);
            }

            /// <summary>
            /// The polynomial coefficients are precomputed, so sampling is a Horner evaluation of
            /// ay t^3 + by t^2 + cy t.
            /// </summary>
            private double SampleCurveY(double t) {
                return ((ay * t + by) * t + cy) * t;
            }

            private double SampleCurveX(double t) {
                // `ax t^3 + bx t^2 + cx t` expanded using Horner's rule.
                return ((ax * t + bx) * t + cx) * t;
            }

            /// <summary>
            /// dx/dt, used by Newton's method.
            /// </summary>
            private double SampleCurveDerivativeX(double t) {
                return (3.0 * ax * t + 2.0 * bx) * t + cx;
            }

            /// <summary>
            /// Inverts x(t): up to 8 Newton steps from t=x, stopping early on a near-zero slope,
            /// then bisection on 0..1. In the bisection stage, inputs outside 0..1 are clamped to
            /// the nearest end.
            /// </summary>
            private double SolveCurveX(double x, double epsilon) {
                double t0;
                double t1;
                double t2;
                double x2;
                double d2;
                int i;

                // First try a few iterations of Newton's method -- normally very fast.
                for (t2 = x, i = 0; i < 8; i++) {
                    x2 = this.SampleCurveX(t2) - x;
                    if (Math.Abs(x2) < epsilon) return t2;
                    d2 = this.SampleCurveDerivativeX(t2);
                    if (Math.Abs(d2) < 1e-6) break;
                    t2 = t2 - x2 / d2;
                }

                // Fall back to the bisection method for reliability.
                t0 = 0.0;
                // Bisection halves the interval each round until x(t) is within epsilon.
                t1 = 1.0;
                t2 = x;

                if (t2 < t0) return t0;
                if (t2 > t1) return t1;

                while (t0 < t1) {
                    x2 = this.SampleCurveX(t2);
                    if (Math.Abs(x2 - x) < epsilon) return t2;
                    if (x > x2) {
                        t0 = t2;
                    } else {
                        t1 = t2;
                    }
                    t2 = (t1 - t0) * .5 + t0;
                }

                // Failure.
                return t2;
            }

            private double Solve(double x, double epsilon) {
                return this.SampleCurveY(this.SolveCurveX(x, epsilon));
            }

            /// <summary>
            /// Converts control points to coefficients. For (0.35, 1.35, 0.35, 1) this gives
            /// cx=1.05, bx=-1.05, ax=1, cy=4.05, by=-5.1 and ay=2.05, so x(1)=y(1)=1.
            /// </summary>
            internal Bezier(double p1x, double p1y, double p2x, double p2y)
            {
                this.cx = 3.0 * p1x;
                this.bx = 3.0 * (p2x - p1x) - this.cx;
                this.ax = 1.0 - this.cx - this.bx;

                this.cy = 3.0 * p1y;
                this.by = 3.0 * (p2y - p1y) - this.cy;
                this.ay = 1.0 - this.cy - this.by;
            }

            /// <summary>
            /// Despite the parameter name, t is the progress along x; the returned y is the eased
            /// value.
            /// </summary>
            internal double GetYForT(double t, double durationInMS) {
                return this.Solve(t, this.SolveEpsilon(durationInMS));
            }


        }
    }
}
