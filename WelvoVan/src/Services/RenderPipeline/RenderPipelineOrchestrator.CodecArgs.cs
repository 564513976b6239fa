/*
 * Builds the ffmpeg argument fragments for a render job. BuildNativeCodecArgs chooses the video
 * arguments by matching the detected encoder name first. Encoders it does not match fall back to
 * arguments chosen by the job's output format. It then appends colour metadata for large canvases
 * and picks the audio arguments from the container or, through MapAudioFormat, from the job's
 * audio codec. GetFormatNameFromCodec passes a free-form codec name through
 * GetNativeCodecFromCodecName and folds the resulting encoder name into a family name, while
 * GetFormatName maps an output format to a family name. The methods keep no state of their own;
 * they read only their arguments and RenderPipelineConstants, apart from warnings sent to
 * AppLogger.
 */
using System;
using System.Linq;
using System.Media;

namespace WelvoVan.Services.RenderPipeline
{
    public static partial class RenderPipelineOrchestrator
    {
        /// <summary>
        /// Build native ffmpeg codec arguments using the selected encoder.
        /// Uses -c:v / -c:a flags for the video and audio streams.
        /// </summary>
        /// <param name="job">The render job (for quality, format, audio codec).</param>
        /// <param name="encoder">The selected encoder info.</param>
        /// <param name="hasAudio">Whether the source has audio.</param>
        /// <returns>Native ffmpeg codec arguments.</returns>
        internal static string BuildNativeCodecArgs(RenderJob job, DetectedEncoder encoder, bool hasAudio)
        {
            // Quality is split into two numbers: every hardware branch below uses h265Q, and only
            // the software branches use crf.
            var (crf, h265Q) = RenderQualityTiers.For(job.Quality);
            // Any non-empty Bitrate, even whitespace, switches the supporting branches to bitrate
            // mode. The text is inserted verbatim between the prefix and suffix constants and is
            // not checked.
            bool useCustomBitrate = !string.IsNullOrEmpty(job.Bitrate);

            string videoCodec;
            // Hardware encoders are matched by name before the output format is looked at, so
            // their arguments depend on the encoder alone. The colour step further down still
            // reads job.Format.
            switch (encoder.Name)
            {
                case RenderPipelineConstants.CodecH264Nvenc:
                    videoCodec = useCustomBitrate
                        ? $"{RenderPipelineConstants.CodecH264NvencBitrate}{job.Bitrate}{RenderPipelineConstants.CodecBitrateSuffix}"
                        : $"{RenderPipelineConstants.CodecH264NvencQuality}{h265Q}{RenderPipelineConstants.CodecQualitySuffix}";
                    break;
                case RenderPipelineConstants.CodecHevcNvenc:
                    videoCodec = useCustomBitrate
                        ? $"{RenderPipelineConstants.CodecHevcNvencBitrate}{job.Bitrate}{RenderPipelineConstants.CodecBitrateSuffix}"
                        : $"{RenderPipelineConstants.CodecHevcNvencQuality}{h265Q}{RenderPipelineConstants.CodecQualitySuffix}";
                    break;
                case RenderPipelineConstants.CodecAv1Nvenc:
                    // AV1 NVENC has no bitrate branch, so job.Bitrate is ignored and quality mode
                    // is always used. The same holds for HEVC QSV and HEVC AMF below.
                    videoCodec = $"{RenderPipelineConstants.CodecAv1NvencQuality}{h265Q}{RenderPipelineConstants.CodecQualitySuffix}";
                    break;
                case RenderPipelineConstants.CodecH264Qsv:
                    videoCodec = useCustomBitrate
                        ? $"{RenderPipelineConstants.CodecH264QsvBitrate}{job.Bitrate}{RenderPipelineConstants.CodecBitrateSuffix}"
                        : $"{RenderPipelineConstants.CodecH264QsvQuality}{h265Q}{RenderPipelineConstants.CodecQsvQualityInfix}{h265Q}{RenderPipelineConstants.CodecBitrateSuffix}";
                    break;
                case RenderPipelineConstants.CodecHevcQsv:
                    videoCodec = $"{RenderPipelineConstants.CodecHevcQsvQuality}{h265Q}{RenderPipelineConstants.CodecQsvQualityInfix}{h265Q}{RenderPipelineConstants.CodecBitrateSuffix}";
                    break;
                case RenderPipelineConstants.CodecH264Amf:
                    videoCodec = useCustomBitrate
                        ? $"{RenderPipelineConstants.CodecH264AmfBitrate}{job.Bitrate}{RenderPipelineConstants.CodecBitrateSuffix}"
                        : $"{RenderPipelineConstants.CodecH264AmfQuality}{h265Q}{RenderPipelineConstants.CodecBitrateSuffix}";
                    break;
                case RenderPipelineConstants.CodecHevcAmf:
                    videoCodec = $"{RenderPipelineConstants.CodecHevcAmfQuality}{h265Q}{RenderPipelineConstants.CodecBitrateSuffix}";
                    break;
                // Any encoder name not listed above, including the software ones, lands here, and
                // the arguments are chosen by job.Format instead.
                default:
                    // Software encoders get format-specific flags
                    switch (job.Format)
                    {
                        // The MPEG-2, ProRes and DNxHD outputs use fixed arguments, so both the
                        // quality tier and a custom bitrate have no effect on them.
                        case RenderOutputFormat.VobMpeg2:
                            videoCodec = RenderPipelineConstants.CodecMpeg2VideoArgs;
                            break;
                        case RenderOutputFormat.MovProRes422:
                            videoCodec = $"-c:v prores_ks -profile:v {RenderPipelineConstants.CodecProResProfile422}";
                            break;
                        case RenderOutputFormat.MovDnxhd:
                            videoCodec = $"-c:v dnxhd -profile:v {RenderPipelineConstants.CodecDnxHdDestIntra}";
                            break;
                        case RenderOutputFormat.WebmVp9:
                            // In bitrate mode the VP9 flags are spelled out here; in quality mode
                            // the prefix constant carries them and crf is appended.
                            videoCodec = useCustomBitrate
                                ? $"-c:v libvpx-vp9 -cpu-used {RenderPipelineConstants.CodecVp9CpuUsed} -row-mt {RenderPipelineConstants.CodecVp9RowMt} -b:v {job.Bitrate}{RenderPipelineConstants.CodecBitrateSuffix}"
                                : $"{RenderPipelineConstants.CodecVp9Quality}{crf}{RenderPipelineConstants.CodecQualitySuffix}";
                            break;
                        case RenderOutputFormat.WebmVp8:
                            // VP8 has no pure quality mode: -b:v 0 falls back to 256 kbit/s and its
                            // CQ level runs 4..63, so the level is held under a high ceiling.
                            videoCodec = useCustomBitrate
                                ? $"-c:v libvpx -b:v {job.Bitrate}{RenderPipelineConstants.CodecBitrateSuffix}"
                                : $"-c:v libvpx -crf {Math.Max(4, crf)} -b:v 50M{RenderPipelineConstants.CodecBitrateSuffix}";
                            break;
                        case RenderOutputFormat.Mp4Av1:
                        case RenderOutputFormat.WebmAv1:
                            // Both AV1 containers share the same arguments, and job.Bitrate is
                            // ignored; crf always drives them.
                            videoCodec = $"-c:v libaom-av1 -crf {crf} -cpu-used {RenderPipelineConstants.CodecAvifCpuUsed}";
                            break;
                        // The when guards let these cases match only when the encoder is libx265.
                        // Mp4H265 or MovH264 with any other encoder name falls through to default.
                        case RenderOutputFormat.Mp4H265 when encoder.Name == RenderPipelineConstants.CodecLibx265:
                        case RenderOutputFormat.MovH264 when encoder.Name == RenderPipelineConstants.CodecLibx265:
                            // Software libx265 encoder for H.265/H.264 outputs
                            videoCodec = useCustomBitrate
                                ? $"{RenderPipelineConstants.CodecLibx265Bitrate}{job.Bitrate}{RenderPipelineConstants.CodecBitrateSuffix}"
                                : $"{RenderPipelineConstants.CodecLibx265Quality}{crf}{RenderPipelineConstants.CodecBitrateSuffix}";
                            break;
                        default:
                            // Reached by Mp4H264, by any format not listed above, and by the two
                            // guarded formats when the encoder is not libx265.
                            videoCodec = useCustomBitrate
                                ? $"{RenderPipelineConstants.CodecFallbackBitrate}{job.Bitrate}{RenderPipelineConstants.CodecFallbackSuffix}"
                                : $"{RenderPipelineConstants.CodecFallbackQuality}{crf}{RenderPipelineConstants.CodecFallbackSuffix}";
                            break;
                    }
                    break;
            }

            // Colour-space metadata for HD and larger canvases
            if (job.CanvasHeight >= 720
                || job.CanvasWidth >= 1280)
            {
                // VobMpeg2, WebmVp8 and WebmAv1 never receive the colour suffix, whatever the
                // canvas size.
                if (job.Format == RenderOutputFormat.Mp4H264
                    || job.Format == RenderOutputFormat.Mp4H265
                    || job.Format == RenderOutputFormat.Mp4Av1
                    || job.Format == RenderOutputFormat.MovH264
                    || job.Format == RenderOutputFormat.WebmVp9
                    || job.Format == RenderOutputFormat.MovProRes422
                    || job.Format == RenderOutputFormat.MovDnxhd)
                {
                    videoCodec += RenderPipelineConstants.CodecHdrColorspace;
                }
            }

            // Audio codec argument
            string audioCodec;
            // With no source audio, job.AudioCodec is ignored entirely.
            if (!hasAudio)
            {
                // Strip audio stream when source has no audio
                audioCodec = RenderPipelineConstants.CodecNoAudio;
            }
            else
            {
                // WebM, the MOV intermediate formats and VOB each force a fixed audio codec.
                // job.AudioCodec is consulted only in the default branch.
                switch (job.Format)
                {
                    case RenderOutputFormat.WebmVp9:
                    case RenderOutputFormat.WebmAv1:
                    case RenderOutputFormat.WebmVp8:
                        audioCodec = RenderPipelineConstants.CodecAudioOpus;
                        break;
                    case RenderOutputFormat.MovProRes422:
                    case RenderOutputFormat.MovDnxhd:
                        audioCodec = RenderPipelineConstants.CodecAudioPcm;
                        break;
                    case RenderOutputFormat.VobMpeg2:
                        audioCodec = RenderPipelineConstants.CodecAudioAc3;
                        break;
                    default:
                        // A blank AudioCodec gives the AAC constant. Otherwise the mapped codec
                        // always gets the fixed bitrate constant, even when that codec is
                        // lossless, such as flac.
                        audioCodec = string.IsNullOrWhiteSpace(job.AudioCodec)
                            ? RenderPipelineConstants.CodecAudioAac
                            : $"-c:a {MapAudioFormat(job.AudioCodec)} -b:a {RenderPipelineConstants.CodecAudioBitrateFull}";
                        break;
                }
            }

            // The separator constant is placed between the video part and the audio part.
            return videoCodec + RenderPipelineConstants.CodecArgSeparator + audioCodec;
        }

        /// <summary>
        /// Builds the native ffmpeg stream-mapping arguments.
        /// </summary>
        /// <param name="filterComplex">Video output label to map.</param>
        /// <param name="outAudio">Optional audio output label.</param>
        /// <returns>Native ffmpeg mapping arguments.</returns>
        private static string BuildNativeRenderCommand(string filterComplex, string outAudio)
        {
            // The video and audio parts use the same map prefix and suffix constants, and each
            // label is inserted exactly as given.
            var videoPart = $"{RenderPipelineConstants.CodecVideoMap}{filterComplex}{RenderPipelineConstants.CodecVideoMapSuffix}";
            // Only null omits the audio map; an empty string still produces a map fragment with an
            // empty label.
            var audioPart = outAudio != null
                ? $"{RenderPipelineConstants.CodecVideoMap}{outAudio}{RenderPipelineConstants.CodecVideoMapSuffix}"
                : string.Empty;
            // Trim strips whitespace from both ends, so nothing trailing is left after the
            // separator when the audio part is empty.
            return (videoPart + RenderPipelineConstants.CodecArgSeparator + audioPart).Trim();
        }

        /// <summary>
        /// Mp4Av1 and WebmAv1 share the AV1 name. MovH264 and any unlisted format, such as WebmVp8,
        /// get the H.264 name.
        /// </summary>
        private static string GetFormatName(RenderOutputFormat format)
        {
            return format switch
            {
                RenderOutputFormat.Mp4H264 => RenderPipelineConstants.CodecNameH264,
                RenderOutputFormat.Mp4H265 => RenderPipelineConstants.CodecNameHevc,
                RenderOutputFormat.VobMpeg2 => RenderPipelineConstants.CodecNameMpeg2,
                RenderOutputFormat.MovProRes422 => RenderPipelineConstants.CodecNameProRes,
                RenderOutputFormat.MovDnxhd => RenderPipelineConstants.CodecNameDnxhd,
                RenderOutputFormat.WebmVp9 => RenderPipelineConstants.CodecNameVp9,
                RenderOutputFormat.Mp4Av1 or RenderOutputFormat.WebmAv1 => RenderPipelineConstants.CodecNameAv1,
                RenderOutputFormat.MovH264 => RenderPipelineConstants.CodecNameH264,
                _ => RenderPipelineConstants.CodecNameH264
            };
        }

        /// <summary>Map a codec or encoder name to the codec family name used for the output format.</summary>
        /// <param name="codec">Codec or encoder name.</param>
        /// <returns>Codec family name, or null if the encoder is not recognised.</returns>
        private static string? GetFormatNameFromCodec(string codec)
        {
            // Null, empty or whitespace input gives null before any lookup is done.
            if (string.IsNullOrWhiteSpace(codec))
                return null;

            // The input is resolved in two stages: first to an encoder name, then to a family
            // name. A null from the first stage, caused by a dot or space, ends the lookup here.
            string? encoderName = GetNativeCodecFromCodecName(codec);
            if (encoderName == null)
                return null;

            // The hardware encoder names do not appear in GetNativeCodecFromCodecName's table.
            // They reach this switch only through its pass-through, so they match only when the
            // trimmed, lower-cased input equals the constant. Anything unmatched returns null.
            return encoderName switch
            {
                RenderPipelineConstants.CodecLibx264
                    or RenderPipelineConstants.CodecH264Nvenc
                    or RenderPipelineConstants.CodecH264Qsv
                    or RenderPipelineConstants.CodecH264Amf
                    or RenderPipelineConstants.CodecH264VideoToolbox => RenderPipelineConstants.CodecNameH264,
                RenderPipelineConstants.CodecLibx265
                    or RenderPipelineConstants.CodecHevcNvenc
                    or RenderPipelineConstants.CodecHevcQsv
                    or RenderPipelineConstants.CodecHevcAmf => RenderPipelineConstants.CodecNameHevc,
                RenderPipelineConstants.CodecLibvpxVp9
                    or RenderPipelineConstants.CodecVp9Hardware => RenderPipelineConstants.CodecNameVp9,
                RenderPipelineConstants.CodecLibaomAv1
                    or RenderPipelineConstants.CodecAv1Nvenc
                    or RenderPipelineConstants.CodecAv1Amf
                    or RenderPipelineConstants.CodecAv1Qsv => RenderPipelineConstants.CodecNameAv1,
                RenderPipelineConstants.CodecProRes => RenderPipelineConstants.CodecNameProRes,
                RenderPipelineConstants.CodecNameDnxhd => RenderPipelineConstants.CodecNameDnxhd,
                RenderPipelineConstants.CodecMpeg2Video => RenderPipelineConstants.CodecNameMpeg2,
                RenderPipelineConstants.CodecH264Alias => RenderPipelineConstants.CodecNameH264,
                _ => null
            };
        }

        /// <summary>
        /// Map a codec name to a native ffmpeg encoder name.
        /// Unknown names are returned normalised; names containing '.' or ' ' give null.
        /// </summary>
        /// <param name="codecName">Codec name.</param>
        /// <returns>Native ffmpeg encoder name, or null if the name is empty or invalid.</returns>
        private static string? GetNativeCodecFromCodecName(string codecName)
        {
            if (string.IsNullOrWhiteSpace(codecName))
                return null;

            // Trimming and lower-casing happen before the lookup, so the table compares against
            // that normalised form and not the caller's original text.
            string key = codecName.Trim().ToLowerInvariant();

            // An unrecognised key falls out unchanged, so any name without a dot or space is
            // returned as an encoder name with no further check.
            string result = key switch
            {
                // Video: H.264
                RenderPipelineConstants.CodecNameH264
                    or RenderPipelineConstants.CodecNameH264Alt
                    or RenderPipelineConstants.CodecNameAvc
                    or RenderPipelineConstants.CodecNameH264Long => RenderPipelineConstants.CodecLibx264,
                // Video: H.265 / HEVC
                RenderPipelineConstants.CodecNameH265
                    or RenderPipelineConstants.CodecNameHevc
                    or RenderPipelineConstants.CodecNameH265Alt
                    or RenderPipelineConstants.CodecNameH265Long => RenderPipelineConstants.CodecLibx265,
                // Video: VP9 (WebM)
                RenderPipelineConstants.CodecNameVp9
                    or RenderPipelineConstants.CodecLibvpxVp9 => RenderPipelineConstants.CodecLibvpxVp9,
                // Video: AV1
                RenderPipelineConstants.CodecNameAv1
                    or RenderPipelineConstants.CodecLibaomAv1 => RenderPipelineConstants.CodecLibaomAv1,
                // Video: ProRes
                RenderPipelineConstants.CodecNameProRes
                    or RenderPipelineConstants.CodecProRes => RenderPipelineConstants.CodecProRes,
                // Video: DNxHD
                RenderPipelineConstants.CodecNameDnxhd => RenderPipelineConstants.CodecNameDnxhd,
                // Video: MPEG-2
                RenderPipelineConstants.CodecNameMpeg2
                    or RenderPipelineConstants.CodecNameMpeg2Alt
                    or RenderPipelineConstants.CodecMpeg2Video => RenderPipelineConstants.CodecMpeg2Video,
                RenderPipelineConstants.CodecH264AliasLong
                    or RenderPipelineConstants.CodecH264Alias => RenderPipelineConstants.CodecH264Alias,
                _ => key
            };

            // The check runs on the result, not on the input. A dotted alias that a table entry
            // maps to a clean encoder name is accepted, while an unknown "foo bar" or "x.y" is
            // logged and returns null.
            if (result.Contains('.') || result.Contains(' '))
            {
                AppLogger.LogWarning(
                    $"GetNativeCodecFromCodecName: unknown codecName='{codecName}' -- returning null",
                    RenderPipelineConstants.LogFlavorEncode,
                    ex: null);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Blank input gives the default constant, and the rest is trimmed and lower-cased before
        /// matching. A few names are redirected to library encoders, and both PCM spellings become
        /// the s16le name.
        /// </summary>
        private static string MapAudioFormat(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return RenderPipelineConstants.CodecMapAudioFormat;

            string normalized = raw.Trim().ToLowerInvariant();
            switch (normalized)
            {
                case RenderPipelineConstants.CodecMapAudioFormat:
                    return RenderPipelineConstants.CodecMapAudioFormat;
                case RenderPipelineConstants.CodecNameAc3:
                    return RenderPipelineConstants.CodecNameAc3;
                case RenderPipelineConstants.CodecNameMp3:
                    return RenderPipelineConstants.CodecAudioLibmp3;
                case RenderPipelineConstants.CodecNamePcm:
                case RenderPipelineConstants.CodecNamePcmS16Le:
                    return RenderPipelineConstants.CodecNamePcmS16Le;
                case RenderPipelineConstants.CodecNameFlac:
                    return RenderPipelineConstants.CodecNameFlac;
                case RenderPipelineConstants.CodecNameOpus:
                    return RenderPipelineConstants.CodecAudioLibopus;
                case RenderPipelineConstants.CodecNameVorbis:
                    return RenderPipelineConstants.CodecAudioLibvorbis;
                // Stream copy is not passed on: a warning is logged and the default codec is
                // returned in its place.
                case RenderPipelineConstants.CodecAudioNameCopy:
                    AppLogger.LogWarning(
                        RenderPipelineConstants.LogAudioCopyNotSupported,
                        RenderPipelineConstants.LogFlavorEncode,
                        ex: null);
                    return RenderPipelineConstants.CodecMapAudioFormat;
                default:
                    // Unknown names are returned in normalised form without any check, and the
                    // caller inserts them after -c:a.
                    return normalized;
            }
        }
    }
}
