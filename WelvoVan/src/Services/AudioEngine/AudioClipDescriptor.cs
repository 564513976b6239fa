/*
 * Describes one timeline audio clip as an immutable value. It records where the clip sits on the
 * timeline, which span of its source file it plays, and its volume, pan, speed, direction, mute,
 * fade and audio effects. FromClip builds one from a TimelineClip and keeps only the enabled
 * effects that match a fixed category. GetSourceOffset turns a timeline time into a position in
 * the source file, scaled by speed and flipped when reversed. Equality and hashing cover every
 * field, so two descriptors are equal only when all thirteen values match under their default
 * comparers.
 */
using WelvoVan.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelvoVan.Services.AudioEngine
{
	public readonly struct AudioClipDescriptor : IEquatable<AudioClipDescriptor>
	{
		private readonly Guid clipId;

		private readonly int trackIndex;

		private readonly string filePath;

		private readonly TimeSpan startTime;

		private readonly TimeSpan duration;

		private readonly TimeSpan sourceStartTime;

		private readonly float volume;

		private readonly float pan;

		private readonly double speed;

		private readonly bool isReversed;

		private readonly bool isMuted;

		private readonly AudioFadeState fadeState;

		/// <summary>
		/// This is null when the constructor is called without effects or when FromClip sees a clip
		/// with no effect collection, so readers must handle null as well as an empty list.
		/// </summary>
		private readonly IReadOnlyList<AudioEffectDescriptor> audioEffects;

		public Guid ClipId
		{
			get
			{
				return clipId;
			}
			init
			{
				clipId = value;
			}
		}

		public int TrackIndex
		{
			get
			{
				return trackIndex;
			}
			init
			{
				trackIndex = value;
			}
		}

		public string FilePath
		{
			get
			{
				return filePath;
			}
			init
			{
				filePath = value;
			}
		}

		public TimeSpan StartTime
		{
			get
			{
				return startTime;
			}
			init
			{
				startTime = value;
			}
		}

		public TimeSpan Duration
		{
			get
			{
				return duration;
			}
			init
			{
				duration = value;
			}
		}

		public TimeSpan SourceStartTime
		{
			get
			{
				return sourceStartTime;
			}
			init
			{
				sourceStartTime = value;
			}
		}

		public float Volume
		{
			get
			{
				return volume;
			}
			init
			{
				volume = value;
			}
		}

		public float Pan
		{
			get
			{
				return pan;
			}
			init
			{
				pan = value;
			}
		}

		public double Speed
		{
			get
			{
				return speed;
			}
			init
			{
				speed = value;
			}
		}

		public bool IsReversed
		{
			get
			{
				return isReversed;
			}
			init
			{
				isReversed = value;
			}
		}

		public bool IsMuted
		{
			get
			{
				return isMuted;
			}
			init
			{
				isMuted = value;
			}
		}

		public AudioFadeState FadeState
		{
			get
			{
				return fadeState;
			}
			init
			{
				fadeState = value;
			}
		}

		public IReadOnlyList<AudioEffectDescriptor> AudioEffects
		{
			get
			{
				return audioEffects;
			}
			init
			{
				audioEffects = value;
			}
		}

		/// <summary>
		/// This is the exclusive end of the clip on the timeline: ContainsTime treats a time equal
		/// to EndTime as outside the clip.
		/// </summary>
		public TimeSpan EndTime => StartTime + Duration;

		/// <summary>
		/// AudioEffects defaults to null, not an empty list. The parameter order matches
		/// Deconstruct, so positional deconstruction yields the values in the order they are passed
		/// here.
		/// </summary>
		public AudioClipDescriptor(Guid ClipId, int TrackIndex, string FilePath, TimeSpan StartTime, TimeSpan Duration, TimeSpan SourceStartTime, float Volume, float Pan, double Speed, bool IsReversed, bool IsMuted, AudioFadeState FadeState, IReadOnlyList<AudioEffectDescriptor> AudioEffects = null)
		{
			clipId = ClipId;
			trackIndex = TrackIndex;
			filePath = FilePath;
			startTime = StartTime;
			duration = Duration;
			sourceStartTime = SourceStartTime;
			volume = Volume;
			pan = Pan;
			speed = Speed;
			isReversed = IsReversed;
			isMuted = IsMuted;
			fadeState = FadeState;
			audioEffects = AudioEffects;
		}

		/// <summary>
		/// Uses the half-open range from StartTime up to EndTime. With StartTime 10 s and Duration
		/// 4 s, 10 s is inside and 14 s is not, and a zero Duration contains no time at all.
		/// </summary>
		public bool ContainsTime(TimeSpan time)
		{
			if (time >= StartTime)
			{
				return time < EndTime;
			}
			return false;
		}

		/// <summary>
		/// Maps a timeline time to a source position: elapsed timeline seconds times speed, added
		/// to SourceStartTime, or counted back from the end of the played span when reversed. Times
		/// outside the clip clamp to the span's ends. Example: with StartTime 10 s, Duration 4 s,
		/// Speed 2 and SourceStartTime 1 s, the span is 8 s. At 11 s, forward returns 1 + 2 = 3 s
		/// and reversed returns 1 + (8 − 2) = 7 s. At or before 10 s it returns 1 s forward or 9 s
		/// reversed, and at or after 14 s the reverse.
		/// </summary>
		public TimeSpan GetSourceOffset(TimeSpan timelineTime)
		{
			// Floors speed at 0.01 so a zero or negative Speed still yields a positive source
			// span; Speed 0 on a 4 s clip then covers 0.04 s of source.
			double num = Math.Max(Speed, 0.01);
			double totalSeconds = Duration.TotalSeconds;
			double num2 = totalSeconds * num;
			if (timelineTime <= StartTime)
			{
				return IsReversed ? (SourceStartTime + TimeSpan.FromSeconds(num2)) : SourceStartTime;
			}
			if (timelineTime >= EndTime)
			{
				return IsReversed ? SourceStartTime : (SourceStartTime + TimeSpan.FromSeconds(num2));
			}
			double num3 = (timelineTime - StartTime).TotalSeconds * num;
			if (IsReversed)
			{
				// Clamped at zero so the reversed position never lands before SourceStartTime.
				double value = Math.Max(0.0, num2 - num3);
				return SourceStartTime + TimeSpan.FromSeconds(value);
			}
			return SourceStartTime + TimeSpan.FromSeconds(num3);
		}

		/// <summary>
		/// Keeps only effects that are enabled and whose Category or SubCategory equals the same
		/// fixed string, ignoring case. Each kept effect's parameters are keyed by name ignoring
		/// case, so two parameters whose names differ only in case make ToDictionary throw
		/// ArgumentException. A null Effects collection gives null AudioEffects rather than an
		/// empty list.
		/// </summary>
		public static AudioClipDescriptor FromClip(TimelineClip clip)
		{
			System.Collections.Generic.List<AudioEffectDescriptor> audioEffects = ((!(clip.Effects == null)) ? Enumerable.ToList<AudioEffectDescriptor>(Enumerable.Select<ClipEffect, AudioEffectDescriptor>(Enumerable.Where<ClipEffect>(clip.Effects, (ClipEffect effect) => effect.IsEnabled && (string.Equals(effect.Category, q.ahb.uhf(), StringComparison.OrdinalIgnoreCase) || string.Equals(effect.SubCategory, q.ahb.uhf(), StringComparison.OrdinalIgnoreCase))), (ClipEffect effect) => new AudioEffectDescriptor
			{
				Name = (effect.Name ?? string.Empty),
				IsEnabled = effect.IsEnabled,
				Parameters = Enumerable.ToDictionary<EffectParameter, string, double>(effect.Parameters, (EffectParameter parameter) => parameter.Name, (EffectParameter parameter) => parameter.Value, System.StringComparer.OrdinalIgnoreCase)
			})) : null);
			// A clip without a MediaItem gets an empty FilePath. Volume and Pan are cast to float,
			// and IsMuted comes from the clip's IsAudioMuted.
			return new AudioClipDescriptor(clip.Id, clip.TrackIndex, clip.MediaItem?.FilePath ?? string.Empty, clip.StartTime, clip.Duration, clip.SourceStartTime, (float)clip.Volume, (float)clip.Pan, clip.Speed, clip.IsReversed, clip.IsAudioMuted, clip.ToAudioFadeState(), audioEffects);
		}

		/// <summary>
		/// Builds record-style text: a fixed prefix, the member list from PrintMembers, a space,
		/// then a closing brace.
		/// </summary>
		public override string ToString()
		{
			StringBuilder StringBuilder = new StringBuilder();
			StringBuilder.Append(q.ahb.abnd());
			StringBuilder.Append(q.ahb.zwj());
			if (PrintMembers(StringBuilder))
			{
				StringBuilder.Append(' ');
			}
			StringBuilder.Append('}');
			return StringBuilder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append(q.ahb.abne());
			builder.Append(ClipId.ToString());
			builder.Append(q.ahb.abnf());
			builder.Append(TrackIndex.ToString());
			builder.Append(q.ahb.abng());
			builder.Append(FilePath);
			builder.Append(q.ahb.aalu());
			builder.Append(StartTime.ToString());
			builder.Append(q.ahb.aalv());
			builder.Append(Duration.ToString());
			builder.Append(q.ahb.abnh());
			builder.Append(SourceStartTime.ToString());
			builder.Append(q.ahb.abni());
			builder.Append(Volume.ToString());
			builder.Append(q.ahb.abnj());
			builder.Append(Pan.ToString());
			builder.Append(q.ahb.abnk());
			builder.Append(Speed.ToString());
			builder.Append(q.ahb.abnl());
			builder.Append(IsReversed.ToString());
			builder.Append(q.ahb.abnm());
			builder.Append(IsMuted.ToString());
			builder.Append(q.ahb.abnn());
			builder.Append(FadeState);
			builder.Append(q.ahb.abno());
			// Appended as an object, so the text is whatever the list's ToString returns. For a
			// List that is its type name, not its effects, and null appends nothing.
			builder.Append(AudioEffects);
			builder.Append(q.ahb.abnp());
			builder.Append(EndTime.ToString());
			return true;
		}

		public static bool operator ==(AudioClipDescriptor left, AudioClipDescriptor right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(AudioClipDescriptor left, AudioClipDescriptor right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Combines every field's hash in the same order Equals compares them, multiplying the
		/// running value by -1521134295 before each addition, so equal descriptors hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = System.Collections.Generic.EqualityComparer<Guid>.Default.GetHashCode(clipId);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(trackIndex);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(filePath);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<TimeSpan>.Default.GetHashCode(startTime);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<TimeSpan>.Default.GetHashCode(duration);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<TimeSpan>.Default.GetHashCode(sourceStartTime);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(volume);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(pan);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(speed);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isReversed);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isMuted);
			hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<AudioFadeState>.Default.GetHashCode(fadeState);
			return hash * -1521134295 + System.Collections.Generic.EqualityComparer<IReadOnlyList<AudioEffectDescriptor>>.Default.GetHashCode(audioEffects);
		}

		public override bool Equals(object obj)
		{
			return obj is AudioClipDescriptor && Equals((AudioClipDescriptor)obj);
		}

		/// <summary>
		/// Compares all thirteen fields with their default comparers. The effect list uses its own
		/// Equals, which for a List is reference identity. Two FromClip calls on the same clip with
		/// effects therefore produce separate lists and unequal descriptors, while two null lists
		/// compare equal.
		/// </summary>
		public bool Equals(AudioClipDescriptor other)
		{
			return (((((((((((System.Collections.Generic.EqualityComparer<Guid>.Default.Equals(clipId, other.clipId) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(trackIndex, other.trackIndex)) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(filePath, other.filePath)) && System.Collections.Generic.EqualityComparer<TimeSpan>.Default.Equals(startTime, other.startTime)) && System.Collections.Generic.EqualityComparer<TimeSpan>.Default.Equals(duration, other.duration)) && System.Collections.Generic.EqualityComparer<TimeSpan>.Default.Equals(sourceStartTime, other.sourceStartTime)) && System.Collections.Generic.EqualityComparer<float>.Default.Equals(volume, other.volume)) && System.Collections.Generic.EqualityComparer<float>.Default.Equals(pan, other.pan)) && System.Collections.Generic.EqualityComparer<double>.Default.Equals(speed, other.speed)) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isReversed, other.isReversed)) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isMuted, other.isMuted)) && System.Collections.Generic.EqualityComparer<AudioFadeState>.Default.Equals(fadeState, other.fadeState)) && System.Collections.Generic.EqualityComparer<IReadOnlyList<AudioEffectDescriptor>>.Default.Equals(audioEffects, other.audioEffects);
		}

		/// <summary>
		/// Returns the fields in the same order as the constructor's parameters.
		/// </summary>
		public void Deconstruct(out Guid ClipId, out int TrackIndex, out string FilePath, out TimeSpan StartTime, out TimeSpan Duration, out TimeSpan SourceStartTime, out float Volume, out float Pan, out double Speed, out bool IsReversed, out bool IsMuted, out AudioFadeState FadeState, out IReadOnlyList<AudioEffectDescriptor> AudioEffects)
		{
			ClipId = this.ClipId;
			TrackIndex = this.TrackIndex;
			FilePath = this.FilePath;
			StartTime = this.StartTime;
			Duration = this.Duration;
			SourceStartTime = this.SourceStartTime;
			Volume = this.Volume;
			Pan = this.Pan;
			Speed = this.Speed;
			IsReversed = this.IsReversed;
			IsMuted = this.IsMuted;
			FadeState = this.FadeState;
			AudioEffects = this.AudioEffects;
		}
	}
}
