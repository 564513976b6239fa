// Readable string table ModelConstants: the model ids, names, files and download addresses that its callers use.
namespace WelvoVan.Services.BackgroundRemoval;

public static class ModelConstants
{
    public const string DownloadBiRefNetModelDescription = "High-quality background removal model.";
    public static string DownloadBiRefNetModelFallbackUrl => ModelBaseUrl + "/fallback/birefnet.onnx";
    public const string DownloadBiRefNetModelFileName = "birefnet.onnx";
    public const string DownloadBiRefNetModelId = "birefnet";
    public const string DownloadBiRefNetModelName = "BiRefNet";
    public static string DownloadBiRefNetModelUrl => ModelBaseUrl + "/birefnet.onnx";
    public const string DownloadModelDescription = "Video matting model for background removal (Robust Video Matting).";
    public static string DownloadModelFallbackUrl => ModelBaseUrl + "/fallback/rvm_mobilenetv3_fp32.onnx";
    public const string DownloadModelFileName = "rvm_mobilenetv3_fp32.onnx";
    public const string DownloadModelId = "rvm";
    public const string DownloadModelName = "RVM";
    public static string DownloadModelUrl => ModelBaseUrl + "/rvm_mobilenetv3_fp32.onnx";
    public const string DownloadPartFileExtension = ".part";
    // The real download server is not known; WELVOVAN_MODEL_URL points the downloads at a server, by default this machine.
    public static string ModelBaseUrl => Environment.GetEnvironmentVariable("WELVOVAN_MODEL_URL") ?? "http://127.0.0.1:8765/models";
}
