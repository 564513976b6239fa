/*
 * Describes a downloadable matting model and reports the progress of a download, with each display
 * string built by dividing a byte count and appending a unit suffix. The formatting properties
 * pick the largest binary unit whose threshold the value meets. They use the q.ahb format and
 * suffix strings, so the exact text depends on those calls.
 */
namespace WelvoVan.Services.BackgroundRemoval;

/// <summary>
/// Static metadata for one downloadable background-removal ONNX model.
/// </summary>
public sealed class ModelMetadata
{
  public required string Id { get; init; }
  public required string Name { get; init; }
  public required string FileName { get; init; }
  public required string Description { get; init; }
  public required long SizeBytes { get; init; }
  public required string PrimaryUrl { get; init; }
  public required string FallbackUrl { get; init; }
  public required MattingEngine Engine { get; init; }
  /// <summary>
  /// The thresholds are 1073741824 (2^30) and 1048576 (2^20), and anything smaller is divided by
  /// 1024. For example, 1572864 bytes lands in the middle tier as 1.5, and a size under 1024 bytes
  /// becomes a fraction of a kilobyte rather than a byte count.
  /// </summary>
  public string FormattedSize
  {
    get
    {
      if (this.SizeBytes >= 1073741824L)
      {
        return (this.SizeBytes / 1073741824.0).ToString(q.ahb.uzr()) + q.ahb.yxo();
      }
      if (this.SizeBytes >= 1048576L)
      {
        return (this.SizeBytes / 1048576.0).ToString(q.ahb.uzr()) + q.ahb.uxd();
      }
      return (this.SizeBytes / 1024.0).ToString(q.ahb.uzr()) + q.ahb.yxp();
    }
  }
}

/// <summary>
/// Reportable progress snapshot for a single model download.
/// </summary>
public sealed class DownloadProgressInfo
{
  public long BytesDownloaded { get; init; }
  public long TotalBytes { get; init; }
  public double ProgressPercent { get; init; }
  public double SpeedBytesPerSec { get; init; }
  /// <summary>
  /// Both figures are always in 2^20 units. A TotalBytes of zero or less is treated as unknown, so
  /// only the downloaded amount is shown, without the separator and total.
  /// </summary>
  public string DownloadedFormatted
  {
    get
    {
      double num = this.BytesDownloaded / 1048576.0;
      if (this.TotalBytes > 0)
      {
        double num2 = this.TotalBytes / 1048576.0;
        return num.ToString(q.ahb.uzr()) + q.ahb.vuw() + num2.ToString(q.ahb.uzr()) + q.ahb.uxd();
      }
      return num.ToString(q.ahb.uzr()) + q.ahb.uxd();
    }
  }
  /// <summary>
  /// Speeds under 1024 bytes per second keep their raw value but use a different format string
  /// (ujd) from the two scaled tiers.
  /// </summary>
  public string SpeedFormatted
  {
    get
    {
      if (this.SpeedBytesPerSec >= 1048576.0)
      {
        return (this.SpeedBytesPerSec / 1048576.0).ToString(q.ahb.uzr()) + q.ahb.abjv();
      }
      if (this.SpeedBytesPerSec >= 1024.0)
      {
        return (this.SpeedBytesPerSec / 1024.0).ToString(q.ahb.uzr()) + q.ahb.abjw();
      }
      // For example, 512.0 stays 512.0 and only gets the third suffix.
      return this.SpeedBytesPerSec.ToString(q.ahb.ujd()) + q.ahb.abjx();
    }
  }
}
