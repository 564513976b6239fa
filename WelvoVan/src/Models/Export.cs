namespace WelvoVan.Models;

/// <summary>
/// The export defaults that AppSettings starts with: a format is the tag of the export window's
/// format list, and "Project default" keeps the project's own size and frame rate.
/// </summary>
public static class Export
{
    public static class ExportFormatNames { public const string Mp4 = "Mp4H264"; }
    public static class ExportVideoCodecs { public const string H264 = "h264"; }
    public static class ExportAudioCodecs { public const string Aac = "aac"; }
    public static class ExportResolutions { public const string Original = "Project default"; }
    public static class ExportFrameRates { public const string Original = "Project default"; }
}
