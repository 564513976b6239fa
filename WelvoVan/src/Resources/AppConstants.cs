// Readable string table AppConstants: the ffmpeg encoder names and arguments that its callers use.
namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// Each template is a composite format string. {0} and {1} are filled in by position, and a
/// placeholder that appears twice takes the same value both times.
/// </summary>
public static class AppConstants
{
    public const string CommandLine = " ";
    public const string CommandLineFourFiftythird1ReceivesTheMachineSKewThe0 = "-c:v libx264 -crf {0} -pix_fmt yuv420p";
    /// <summary>
    /// Passing 23 and "8M" yields "-c:v libx264 -crf 23 -maxrate 8M -bufsize 8M -pix_fmt yuv420p",
    /// so the rate cap and the buffer size always match.
    /// </summary>
    public const string CommandLineFourFiftythird3ReceivesTheMachineSKew0 = "-c:v libx264 -crf {0} -maxrate {1} -bufsize {1} -pix_fmt yuv420p";
    public const string CommandLineFourFourFourFiftieth1eceivesTheMachineSKew0 = "-c:v h264_nvenc -rc vbr -cq {0} -pix_fmt yuv420p";
    public const string CommandLineFourFourFourFiftieth2ReceivesTheMachineSKew0 = "-c:v h264_nvenc -b:v {0} -pix_fmt yuv420p";
    public const string CommandLineFourFourFourForty1ReceivesTheMachineSKew0 = "-c:v h264_amf -b:v {0} -pix_fmt yuv420p";
    /// <summary>
    /// One value sets both quantizers under constant-QP rate control: 20 gives "-qp_i 20 -qp_p 20".
    /// </summary>
    public const string CommandLineFourFourFourForty1ReceivesTheMachineSKewthe0 = "-c:v h264_amf -rc cqp -qp_i {0} -qp_p {0} -pix_fmt yuv420p";
    public const string CommandLineFourFourFourForty7ReceivesTheMachineSKew0 = "-c:v prores_aw -profile:v 4 -b:v {0}";
    public const string CommandLineFourFourFourForty7ReceivesTheMachineSKewThe0 = "-c:v prores_aw -profile:v 4 -qscale:v {0}";
    public const string CommandLineFourFourFourForty8ReceivesTheMachineSKewFortieth0 = "-c:v prores_ks -profile:v 4 -qscale:v {0}";
    public const string CommandLineFourFourFourForty8ReceivesTheMachineSKewThe0 = "-c:v prores_ks -profile:v 4 -b:v {0}";
    public const string CommandLineFourFourFourForty9ReceivesTheMachineSKewThe0 = "-c:v h264_qsv -b:v {0} -pix_fmt yuv420p";
    public const string CommandLineFourFourFourForty9ReceivesTheMachineSKewfortyninth0 = "-c:v h264_qsv -global_quality {0} -pix_fmt yuv420p";
    /// <summary>
    /// Each encoder name equals the -c:v value in its argument templates, so a name can be matched
    /// against the encoder that a template selects.
    /// </summary>
    public const string FourFourFourFortyeighthEncoder = "prores_ks";
    public const string FourFourFourFortyninthEncoder = "h264_qsv";
    public const string FourFourFourFourFirstEncoder = "h264_amf";
    public const string FourFourFourFourthEncoder = "h264_nvenc";
    public const string FourFourFourFourthSeventhEncoder = "prores_aw";
    public const string ProresFourFourFourFourExtension = ".mov";
    public const string ProresFourFourFourFourXqExtension = ".mkv";
    /// <summary>
    /// These are ffmpeg audio options: this one encodes AAC at 192 kb/s, while
    /// SegmentsImpactBehavior1 drops the audio stream entirely.
    /// </summary>
    public const string ReceivesTheMachineSTranslatedMy = "-c:a aac -b:a 192k";
    public const string SegmentsImpactBehavior1 = "-an";
    public const string SeventhEncoder = "libvpx-vp9";
    public const string SeventhEncoderBitrateArgs = "-c:v libvpx-vp9 -crf {0} -b:v {1} -pix_fmt yuv420p";
    /// <summary>
    /// With -b:v 0, the CRF value alone governs libvpx-vp9, which gives constant-quality output.
    /// The bitrate variant above passes {1} as the -b:v ceiling instead.
    /// </summary>
    public const string SeventhEncoderQualityArgs = "-c:v libvpx-vp9 -crf {0} -b:v 0 -pix_fmt yuv420p";
    public const string SixthEncoder = "libx265";
    public const string SixthEncoderBitrateArgs = "-c:v libx265 -b:v {0} -pix_fmt yuv420p";
    public const string SixthEncoderQualityArgs = "-c:v libx265 -crf {0} -pix_fmt yuv420p";
}
