/*
 * Holds one audio effect's name, enabled flag and numeric parameters. Parameter names match
 * ignoring case whether the dictionary comes from the field initializer or from the init setter.
 */
using System.Collections.Generic;

namespace WelvoVan.Services.AudioEngine
{
	public sealed class AudioEffectDescriptor
	{
		private readonly string name = string.Empty;

		private readonly bool isEnabled = true;

		private readonly Dictionary<string, double> parameters = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);

		public string Name
		{
			get
			{
				return name;
			}
			init
			{
				name = value;
			}
		}

		public bool IsEnabled
		{
			get
			{
				return isEnabled;
			}
			init
			{
				isEnabled = value;
			}
		}

		public Dictionary<string, double> Parameters
		{
			get
			{
				return parameters;
			}
			init
			{
				// A dictionary set here is copied into one that matches names ignoring case.
				parameters = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
				// A null dictionary passed to the setter makes this loop throw.
				foreach (KeyValuePair<string, double> pair in value)
				{
					parameters[pair.Key] = pair.Value;
				}
			}
		}

		/// <summary>
		/// Returns defaultValue when the name is absent, so a missing parameter reads as 0.0 unless
		/// the caller passes another default.
		/// </summary>
		public double GetParam(string name, double defaultValue = 0.0)
		{
			double value;
			return Parameters.TryGetValue(name, out value) ? value : defaultValue;
		}
	}
}
