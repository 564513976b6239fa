/*
 * Runs a matting model with recurrent state through ONNX Runtime, one frame at a time. The
 * constructor opens the session and picks the source, ratio, foreground and alpha tensors by fixed
 * names or, failing that, by shape. Every remaining input and output is treated as recurrent
 * state. Process feeds a frame together with the stored states and replaces them with the model's
 * recurrent outputs, so each call depends on the one before and frames must be passed in sequence.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelvoVan.Services.Matting;

internal sealed class MattingModelSession : IDisposable
{
	private readonly InferenceSession session;

	private readonly string sourceInputName;

	private readonly string ratioInputName;

	private readonly List<string> recurrentInputNames;

	private readonly string foregroundOutputName;

	private readonly string alphaOutputName;

	private readonly List<string> recurrentOutputNames;

	private readonly float[] ratioValue;

	/// <summary>
	/// Indexed in step with recurrentInputNames and recurrentOutputNames: slot i is fed to input i
	/// and overwritten by output i.
	/// </summary>
	private readonly List<float[]> recurrentStates = new List<float[]>();

	private readonly List<int[]> recurrentShapes = new List<int[]>();

	public MattingModelSession(string modelPath, float downsampleRatio)
	{
		session = new InferenceSession(modelPath, new SessionOptions
		{
			GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
			EnableMemoryPattern = true
		});
		List<string> list = session.InputMetadata.Keys.ToList();
		List<string> list2 = session.OutputMetadata.Keys.ToList();
		// The source input is the one with a fixed name, else one whose name is three characters
		// starting with 's'. With neither, the constructor throws InvalidOperationException.
		string text = (from candidate in list
			where string.Equals(candidate, q.ahb.adwf(), StringComparison.OrdinalIgnoreCase)
			select candidate).FirstOrDefault() ?? (from candidate in list
			where IsSourceInputName(candidate)
			select candidate).FirstOrDefault() ?? throw new InvalidOperationException(q.ahb.abnb());
		sourceInputName = text;
		// The ratio fallback is the first input with a one-dimensional shape. That check reads
		// session metadata, so session must be assigned first, and First throws if no input
		// qualifies.
		ratioInputName = list.FirstOrDefault((string candidate) => candidate.Contains(q.ahb.adwg(), StringComparison.OrdinalIgnoreCase)) ?? list.First((string candidate) => IsRatioInput(candidate));
		// Recurrent inputs and outputs are sorted the same way, by the number GetNameIndex takes
		// from each name and then by ordinal name. This shared order is what pairs the i-th
		// recurrent output with the i-th input across calls.
		recurrentInputNames = list.Where((string candidate) => !string.Equals(candidate, sourceInputName, StringComparison.OrdinalIgnoreCase) && !string.Equals(candidate, ratioInputName, StringComparison.OrdinalIgnoreCase)).OrderBy(GetNameIndex).ThenBy((string candidate) => candidate, StringComparer.Ordinal)
			.ToList();
		// Without the fixed names, foreground is the first output with 3 in dimension 1 and alpha
		// the first with 1.
		foregroundOutputName = list2.FirstOrDefault((string candidate) => string.Equals(candidate, q.ahb.adwh(), StringComparison.OrdinalIgnoreCase)) ?? list2.First((string candidate) => IsForegroundOutput(candidate));
		alphaOutputName = list2.FirstOrDefault((string candidate) => string.Equals(candidate, q.ahb.adwi(), StringComparison.OrdinalIgnoreCase)) ?? list2.First((string candidate) => IsAlphaOutput(candidate));
		recurrentOutputNames = list2.Where((string candidate) => !string.Equals(candidate, foregroundOutputName, StringComparison.OrdinalIgnoreCase) && !string.Equals(candidate, alphaOutputName, StringComparison.OrdinalIgnoreCase)).OrderBy(GetNameIndex).ThenBy((string candidate) => candidate, StringComparer.Ordinal)
			.ToList();
		// Each recurrent input starts as a one-element zero tensor of shape [1,1,1,1]; the first
		// Process call replaces it with the state the model returns.
		foreach (string _ in recurrentInputNames)
		{
			recurrentStates.Add(new float[1]);
			recurrentShapes.Add(new int[4] { 1, 1, 1, 1 });
		}
		ratioValue = new float[1] { downsampleRatio };
	}

	/// <summary>
	/// Returns 0 when the pattern finds no match, so unmatched names sort ahead of names whose
	/// match parses to a positive number. Matched text is parsed with int.Parse.
	/// </summary>
	private static int GetNameIndex(string name)
	{
		Match match = Regex.Match(name, q.ahb.abnc());
		if (!match.Success)
		{
			return 0;
		}
		return int.Parse(match.Value);
	}

	private static bool IsSourceInputName(string name)
	{
		if (name.Length == 3)
		{
			return name[0] == 's';
		}
		return false;
	}

	/// <summary>
	/// Treats dimension 1 as the channel axis; shapes with fewer than two dimensions never match.
	/// </summary>
	private static bool HasChannelCount(NodeMetadata metadata, int channels)
	{
		if (metadata.Dimensions.Length < 2)
		{
			return false;
		}
		return metadata.Dimensions[1] == channels;
	}

	/// <summary>
	/// Holds copies of one frame's outputs; Dispose releases nothing.
	/// </summary>
	public sealed class MattingFrame : IDisposable
	{
		public float[] Foreground = Array.Empty<float>();

		public float[] Alpha = Array.Empty<float>();

		public void Dispose()
		{
		}
	}

	public MattingFrame Process(float[] pixels, int width, int height)
	{
		// pixels must hold 3 × height × width floats in channel-planar order to fit this shape, so
		// a 2×2 frame needs 12 values.
		DenseTensor<float> input = new DenseTensor<float>(pixels, new int[4] { 1, 3, height, width });
		List<NamedOnnxValue> list = new List<NamedOnnxValue>
		{
			NamedOnnxValue.CreateFromTensor(sourceInputName, input),
			NamedOnnxValue.CreateFromTensor(ratioInputName, new DenseTensor<float>(ratioValue, new int[1] { 1 }))
		};
		for (int num = 0; num < recurrentInputNames.Count; num++)
		{
			list.Add(NamedOnnxValue.CreateFromTensor(recurrentInputNames[num], new DenseTensor<float>(recurrentStates[num], recurrentShapes[num])));
		}
		using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> disposableNamedOnnxValue = session.Run(list);
		// The run results are disposed when this method returns, which is why every output is
		// copied out with ToArray before then.
		MattingFrame frame = new MattingFrame();
		try
		{
			Tensor<float> tensor = disposableNamedOnnxValue.First((DisposableNamedOnnxValue value) => string.Equals(value.Name, foregroundOutputName, StringComparison.OrdinalIgnoreCase)).AsTensor<float>();
			frame.Foreground = tensor.ToArray();
			Tensor<float> tensor2 = disposableNamedOnnxValue.First((DisposableNamedOnnxValue value) => string.Equals(value.Name, alphaOutputName, StringComparison.OrdinalIgnoreCase)).AsTensor<float>();
			frame.Alpha = tensor2.ToArray();
			for (int i = 0; i < recurrentOutputNames.Count; i++)
			{
				Tensor<float> tensor3 = disposableNamedOnnxValue.First((DisposableNamedOnnxValue value) => string.Equals(value.Name, recurrentOutputNames[i], StringComparison.OrdinalIgnoreCase)).AsTensor<float>();
				recurrentStates[i] = tensor3.ToArray();
				// Keeping each output's shape lets the next call send the state with the
				// dimensions the model produced rather than the initial [1,1,1,1].
				recurrentShapes[i] = tensor3.Dimensions.ToArray();
			}
		}
		catch
		{
			// On any failure the partly filled frame is disposed and the exception rethrown.
			// Recurrent states updated before the failure stay updated.
			frame.Dispose();
			throw;
		}
		return frame;
	}

	public void Dispose()
	{
		// Releases the ONNX Runtime session opened in the constructor.
		session.Dispose();
	}

	private bool IsRatioInput(string name)
	{
		return session.InputMetadata[name].Dimensions.Length == 1;
	}

	private bool IsRecurrentInput(string name)
	{
		if (!string.Equals(name, sourceInputName, StringComparison.OrdinalIgnoreCase))
		{
			return !string.Equals(name, ratioInputName, StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}

	private bool IsForegroundOutput(string name)
	{
		return HasChannelCount(session.OutputMetadata[name], 3);
	}

	private bool IsAlphaOutput(string name)
	{
		return HasChannelCount(session.OutputMetadata[name], 1);
	}

	private bool IsRecurrentOutput(string name)
	{
		if (!string.Equals(name, foregroundOutputName, StringComparison.OrdinalIgnoreCase))
		{
			return !string.Equals(name, alphaOutputName, StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}

	private bool IsForegroundValue(DisposableNamedOnnxValue value)
	{
		return string.Equals(value.Name, foregroundOutputName, StringComparison.OrdinalIgnoreCase);
	}

	private bool IsAlphaValue(DisposableNamedOnnxValue value)
	{
		return string.Equals(value.Name, alphaOutputName, StringComparison.OrdinalIgnoreCase);
	}
}
