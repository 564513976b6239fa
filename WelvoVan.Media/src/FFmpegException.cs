using static WelvoVan.Media.Localization.Strings;
namespace WelvoVan.Media;

/// <summary>
/// Ошибка библиотеки FFmpeg с человекочитаемым сообщением и кодом AVERROR.
/// </summary>
public sealed class FFmpegException : Exception
{
    /// <summary>Код ошибки AVERROR (отрицательное значение) или 0.</summary>
    public int ErrorCode { get; }

    public FFmpegException(string message, int errorCode) : base(message) => ErrorCode = errorCode;
}
