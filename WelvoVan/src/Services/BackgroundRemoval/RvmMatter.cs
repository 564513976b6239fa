/*
 * Runs a matting model on RGB24 frames through ONNX Runtime and returns a byte matte at the
 * frame's own size. The constructor fixes the session, the normalization, the input tensor name
 * and a square inference size, and every Matte call only reads them. Each call bilinearly
 * resamples the frame to that square, normalizes it into a planar 1×3×N×N tensor, and runs the
 * session. It then decides from the value range whether the output holds logits or probabilities,
 * and resamples the result back to the frame size before rounding to 0..255. Matte throws once
 * Dispose has run.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace WelvoVan.Services.BackgroundRemoval;

/// <summary>
/// Robust Video Matting inference. Applies input normalization, runs the ONNX model, and
/// derives a per-pixel foreground probability matte. Logit-output and probability-output model
/// variants are handled transparently.
/// </summary>
internal sealed class RvmMatter : System.IDisposable
{
  /// <summary>
  /// Owned by this instance and released only in Dispose.
  /// </summary>
  private readonly Microsoft.ML.OnnxRuntime.InferenceSession _session;
  private readonly string _inputName; // name of the image input tensor we feed
  private readonly int _inferenceSize; // inference resolution (square) the graph expects
  private readonly float[] _mean; // per-channel input normalization mean
  private readonly float[] _std; // per-channel input normalization stddev
  private const int DefaultInferenceSize = 1024; // fallback inference resolution
  private static readonly float[] ImageNetMean = new float[] { 0.485f, 0.456f, 0.406f };
  private static readonly float[] ImageNetStd = new float[] { 0.229f, 0.224f, 0.225f };
  private static readonly float[] HalfMean = new float[] { 0.5f, 0.5f, 0.5f };
  private static readonly float[] UnitStd = new float[] { 1f, 1f, 1f };
  private bool _disposed;

  public RvmMatter(string modelPath)
  {
    this._session = new Microsoft.ML.OnnxRuntime.InferenceSession(modelPath, new Microsoft.ML.OnnxRuntime.SessionOptions
    {
      GraphOptimizationLevel = Microsoft.ML.OnnxRuntime.GraphOptimizationLevel.ORT_ENABLE_ALL,
      EnableMemoryPattern = true
    });

    string fileName = System.IO.Path.GetFileName(modelPath);
    // The normalization is chosen from the file name alone, with a case-insensitive match on the
    // q.ahb.abjt() string. A match centres channels with mean 0.5 and std 1, so 0..1 pixels become
    // -0.5..0.5. Otherwise ImageNet statistics are used.
    bool isFastest = fileName.Contains(q.ahb.abjt(), System.StringComparison.OrdinalIgnoreCase);
    if (isFastest)
    {
      this._mean = HalfMean;
      this._std = UnitStd;
    }
    else
    {
      this._mean = ImageNetMean;
      this._std = ImageNetStd;
    }

    System.Collections.Generic.List<string> inputNames = System.Linq.Enumerable.ToList(this._session.InputMetadata.Keys);
    if (inputNames.Count == 0)
    {
      throw new System.InvalidOperationException(q.ahb.abju());
    }

    // The search order is the first name containing advx, then wwi, then advy, and finally the
    // first declared input.
    string inputName = System.Linq.Enumerable.FirstOrDefault(inputNames, n => n.Contains(q.ahb.advx(), System.StringComparison.OrdinalIgnoreCase));
    if (inputName == null)
    {
      inputName = System.Linq.Enumerable.FirstOrDefault(inputNames, n => n.Contains(q.ahb.wwi(), System.StringComparison.OrdinalIgnoreCase))
          ?? System.Linq.Enumerable.FirstOrDefault(inputNames, n => n.Contains(q.ahb.advy(), System.StringComparison.OrdinalIgnoreCase))
          ?? inputNames[0];
    }
    this._inputName = inputName;

    int[] dims = this._session.InputMetadata[_inputName].Dimensions;
    // Only a fixed 4-D shape with positive H and W is trusted, and H alone sets the square size.
    // Dynamic dimensions fall back to 1024.
    this._inferenceSize = (dims.Length == 4 && dims[2] > 0 && dims[3] > 0) ? dims[2] : DefaultInferenceSize;
  }

  /// <summary>
  /// Run matting on an RGB24 frame. Returns the matte plus a copy of the source pixels
  /// the matte was computed against.
  /// </summary>
  public WelvoVan.Services.BackgroundRemoval.MatteResult Matte(byte[] rgb, int width, int height)
  {
    System.ObjectDisposedException.ThrowIf(this._disposed, this);

    // RunMatte returns exactly width*height bytes, which is what lets the Alpha copy below fill
    // the array.
    byte[] bin = RunMatte(rgb, width, height);
    WelvoVan.Services.BackgroundRemoval.MatteResult result = new WelvoVan.Services.BackgroundRemoval.MatteResult
    {
      Width = width,
      Height = height,
    };
    result.Rgb = new byte[width * height * 3];
    // Copies rgb.Length bytes, so rgb must be exactly width*height*3 long or the copy throws.
    System.Array.Copy(rgb, result.Rgb, rgb.Length);
    result.Alpha = new byte[width * height];
    System.Array.Copy(bin, result.Alpha, width * height);
    return result;
  }

  private byte[] RunMatte(byte[] rgb, int width, int height)
  {
    int target = this._inferenceSize;
    int plane = target * target;

    float[] tensorData = new float[3 * plane];
    // Half-pixel centre mapping. With width 1920 and target 1024, scaleX is 1.875, so tx=0 gives
    // srcX=0.4375, which yields x0=0, x1=1 and fx=0.4375.
    float scaleX = (float)width / target;
    float scaleY = (float)height / target;

    for (int ty = 0; ty < target; ty++)
    {
      float srcY = (ty + 0.5f) * scaleY - 0.5f;
      // Clamping replicates edge pixels: on the last row y0 and y1 are both height-1.
      int y0 = System.Math.Clamp((int)System.MathF.Floor(srcY), 0, height - 1);
      int y1 = System.Math.Clamp(y0 + 1, 0, height - 1);
      // When srcY is negative, y0 is clamped to 0 and srcY-y0 would be negative, so the weight is
      // clamped to 0.
      float fy = System.Math.Clamp(srcY - y0, 0f, 1f);
      int row0 = y0 * width * 3;
      int row1 = y1 * width * 3;
      int dstRow = ty * target;

      for (int tx = 0; tx < target; tx++)
      {
        float srcX = (tx + 0.5f) * scaleX - 0.5f;
        int x0 = System.Math.Clamp((int)System.MathF.Floor(srcX), 0, width - 1);
        int x1 = System.Math.Clamp(x0 + 1, 0, width - 1);
        float fx = System.Math.Clamp(srcX - x0, 0f, 1f);

        int p00 = row0 + x0 * 3, p01 = row0 + x1 * 3;
        int p10 = row1 + x0 * 3, p11 = row1 + x1 * 3;

        for (int c = 0; c < 3; c++)
        {
          float top = rgb[p00 + c] * (1f - fx) + rgb[p01 + c] * fx;
          float bot = rgb[p10 + c] * (1f - fx) + rgb[p11 + c] * fx;
          // Bytes are scaled to 0..1 before normalizing. Channel c goes into its own plane at
          // offset c*plane, which matches the NCHW layout declared below.
          float chan = (top * (1f - fy) + bot * fy) * (1f / 255f);
          tensorData[c * plane + dstRow + tx] = (chan - this._mean[c]) / this._std[c];
        }
      }
    }

    Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float> inputTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(tensorData, new int[] { 1, 3, target, target });
    using Microsoft.ML.OnnxRuntime.IDisposableReadOnlyCollection<Microsoft.ML.OnnxRuntime.DisposableNamedOnnxValue> outputs = this._session.Run(new Microsoft.ML.OnnxRuntime.NamedOnnxValue[]
    {
      Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(this._inputName, inputTensor)
    });

    // Only the first output is read. Its last dimension is taken as the side of a square grid, and
    // rows are indexed by outW.
    Microsoft.ML.OnnxRuntime.Tensors.Tensor<float> matteTensor = System.Linq.Enumerable.First(outputs).AsTensor<float>();
    System.ReadOnlySpan<int> outShape = matteTensor.Dimensions;
    int outW = outShape.Length >= 2 ? outShape[outShape.Length - 1] : target;
    float[] raw = System.Linq.Enumerable.ToArray(matteTensor);

    float min = float.MaxValue, max = float.MinValue;
    foreach (float v in raw)
    {
      if (v < min)
        min = v;
      if (v > max)
        max = v;
    }
    // Any value below -0.05 or above 1.05 marks the output as logits and sends it through a
    // sigmoid; for example, raw 2.0 becomes about 0.881. Small overshoots within that tolerance
    // are simply clamped to 0..1.
    bool isLogits = min < -0.05f || max > 1.05f;

    float[] probabilities = new float[raw.Length];
    if (isLogits)
    {
      for (int i = 0; i < raw.Length; i++)
        probabilities[i] = 1f / (1f + System.MathF.Exp(-raw[i]));
    }
    else
    {
      for (int i = 0; i < raw.Length; i++)
        probabilities[i] = System.Math.Clamp(raw[i], 0f, 1f);
    }

    byte[] alpha = new byte[width * height];
    float mapX = (float)outW / width;
    // The vertical mapping also uses outW because the output is indexed as an outW×outW grid.
    float mapY = (float)outW / height;

    for (int y = 0; y < height; y++)
    {
      float fy = (y + 0.5f) * mapY - 0.5f;
      int y0 = System.Math.Clamp((int)System.MathF.Floor(fy), 0, outW - 1);
      int y1 = System.Math.Clamp(y0 + 1, 0, outW - 1);
      float dy = System.Math.Clamp(fy - y0, 0f, 1f);
      int row0 = y0 * outW;
      int row1 = y1 * outW;

      for (int x = 0; x < width; x++)
      {
        float fx = (x + 0.5f) * mapX - 0.5f;
        int x0 = System.Math.Clamp((int)System.MathF.Floor(fx), 0, outW - 1);
        int x1 = System.Math.Clamp(x0 + 1, 0, outW - 1);
        float dx = System.Math.Clamp(fx - x0, 0f, 1f);

        float p00 = probabilities[row0 + x0];
        float p01 = probabilities[row0 + x1];
        float p10 = probabilities[row1 + x0];
        float p11 = probabilities[row1 + x1];

        float v = (p00 * (1f - dx) + p01 * dx) * (1f - dy) + (p10 * (1f - dx) + p11 * dx) * dy;
        // Adding 0.5 rounds to the nearest value: v=0.5 gives 127.5+0.5, which truncates to 128.
        // The clamp guards against float overshoot.
        int ui = (int)(v * 255f + 0.5f);
        alpha[y * width + x] = (byte)(ui < 0 ? 0 : ui > 255 ? 255 : ui);
      }
    }

    return alpha;
  }

  public void Dispose()
  {
    // A second Dispose call returns early so the session is released only once.
    if (this._disposed)
    {
      return;
    }

    this._disposed = true;
    this._session.Dispose();
  }
}
