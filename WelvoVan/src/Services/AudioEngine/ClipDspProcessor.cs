/*
 * Applies built-in graphic EQ, distortion, echo, reverb and tremolo effects in place to an
 * interleaved stereo float buffer. Process walks the effect descriptors in order and picks a
 * routine by matching the effect name. Each routine reads its parameters through GetParam, clamps
 * them and rewrites the buffer frame by frame. The delay lines, their write positions and the
 * NAudio biquad filters live in fields, so echo and reverb tails and filter history continue from
 * one Process call to the next until Reset clears them. The sample rate fixed here sets every
 * delay length and filter coefficient.
 */
using System;
using System.Collections.Generic;
using NAudio.Dsp;

namespace WelvoVan.Services.AudioEngine
{ 
    public sealed class ClipDspProcessor
    {
        private readonly int _sampleRate;
        private readonly float[] _echoBufferL;
        private readonly float[] _echoBufferR;
        private int _echoPos;
        /// <summary>
        /// Both delay lines are sized in frames per channel; at 48 kHz, 96000 frames hold 2 s,
        /// which bounds the longest echo and reverb delay.
        /// </summary>
        private const int EchoCapacity = 96000;
        private const int ReverbCapacity = 96000;

        public ClipDspProcessor(int sampleRate = 48000)
        {
            // A rate of zero or less falls back to 48000, so delay lengths and filter coefficients
            // get a usable rate.
            _sampleRate = sampleRate > 0 ? sampleRate : 48000;
            _echoBufferL = new float[EchoCapacity];
            _echoBufferR = new float[EchoCapacity];

            _reverbDelays = new float[ReverbCapacity];
            _reverbDelaysR = new float[ReverbCapacity];
        }

        /// <summary>
        /// The filters are set to null rather than cleared, so each routine builds fresh ones with
        /// no history on its next call.
        /// </summary>
        public void Reset()
        {
            Array.Clear(_echoBufferL, 0, _echoBufferL.Length);
            Array.Clear(_echoBufferR, 0, _echoBufferR.Length);
            _echoPos = 0;

            Array.Clear(_reverbDelays, 0, _reverbDelays.Length);
            Array.Clear(_reverbDelaysR, 0, _reverbDelaysR.Length);
            _reverbPos = 0;

            _eq3LowL = _eq3LowR = null;
            _eq3MidL = _eq3MidR = null;
            _eq3HighL = _eq3HighR = null;
            _distL1 = _distR1 = null;
            _distL2 = _distR2 = null;
            _revLpL = _revLpR = null;
        }

        /// <summary>
        /// count is a number of floats, not frames, and is expected to be even, since every routine
        /// reads pairs at i and i+1. Effects run in list order, each on the output of the one
        /// before. Names match by case-insensitive substring and the first test that matches wins,
        /// so a name with both "Graphic EQ" and "Echo" runs only the EQ. A name that matches none
        /// leaves the buffer untouched.
        /// </summary>
        public void Process(float[] buffer, int count, IReadOnlyList<AudioEffectDescriptor> effects)
        {
            if (effects == null || effects.Count == 0 || count <= 0) return;

            for (int i = 0; i < effects.Count; i++)
            {
                var effect = effects[i];
                if (!effect.IsEnabled) continue;
                var nm = effect.Name ?? string.Empty;

                if (nm.Contains("Graphic EQ", StringComparison.OrdinalIgnoreCase))
                {
                    ProcessGraphicEq(buffer, count, effect);
                }
                else if (nm.Contains("Distortion", StringComparison.OrdinalIgnoreCase))
                {
                    ProcessDistortion(buffer, count, effect);
                }
                else if (nm.Contains("Echo", StringComparison.OrdinalIgnoreCase))
                {
                    ProcessEcho(buffer, count, effect);
                }
                else if (nm.Contains("Reverb", StringComparison.OrdinalIgnoreCase))
                {
                    ProcessReverb(buffer, count, effect);
                }
                else if (nm.Contains("Tremolo", StringComparison.OrdinalIgnoreCase))
                {
                    ProcessTremolo(buffer, count, effect);
                }
            }
        }


        /// <summary>
        /// Left and right filters per band, plus the gain and frequency each was built with. A band
        /// is rebuilt only when a setting moves past a small threshold; otherwise its filter
        /// history carries across calls.
        /// </summary>
        private BiQuadFilter? _eq3LowL, _eq3LowR, _eq3MidL, _eq3MidR, _eq3HighL, _eq3HighR;
        private double _eq3Low, _eq3Mid, _eq3High, _eq3LowFreq, _eq3HighFreq, _eq3MidFreq;


        private void ProcessGraphicEq(float[] buf, int count, AudioEffectDescriptor effect)
        {
            int channels = 2;

            double low = Math.Clamp(effect.GetParam(EffectParamKeys.Gg3Low, 0.0), -12, 12);
            double mid = Math.Clamp(effect.GetParam(EffectParamKeys.Gg3Mid, 0.0), -12, 12);
            double high = Math.Clamp(effect.GetParam(EffectParamKeys.Gg3High, 0.0), -12, 12);
            // When all three gains are about 0 dB the buffer is left as is and no filter is built
            // or advanced.
            if (Math.Abs(low) < 0.01 && Math.Abs(mid) < 0.01 && Math.Abs(high) < 0.01) return;

            double lowFreq = Math.Clamp(effect.GetParam(EffectParamKeys.Gg3LowFreq, 200.0), 20.0, 20000.0);
            double highFreq = Math.Clamp(effect.GetParam(EffectParamKeys.Gg3HighFreq, 4000.0), 20.0, 20000.0);
            // Keeps highFreq above lowFreq: with low 5000 and high 4000, the high band moves to
            // 5100 Hz.
            if (highFreq <= lowFreq) highFreq = Math.Min(20000.0, lowFreq + 100.0);
            // The mid band sits at the geometric mean, so the defaults of 200 and 4000 Hz put it
            // near 894 Hz.
            double midFreq = Math.Sqrt(lowFreq * highFreq);

            if (_eq3LowL == null || Math.Abs(low - _eq3Low) > 0.01 || Math.Abs(lowFreq - _eq3LowFreq) > 1)
            {
                _eq3LowL = BiQuadFilter.PeakingEQ(_sampleRate, (float)lowFreq, 1f, (float)low);
                _eq3LowR = BiQuadFilter.PeakingEQ(_sampleRate, (float)lowFreq, 1f, (float)low);
                _eq3Low = low;
                _eq3LowFreq = lowFreq;
            }
            // The mid band is checked against its gain and its centre frequency, so a change in
            // lowFreq or highFreq that moves midFreq also rebuilds the mid filter.
            if (_eq3MidL == null || Math.Abs(mid - _eq3Mid) > 0.01 || Math.Abs(midFreq - _eq3MidFreq) > 1)
            {
                _eq3MidL = BiQuadFilter.PeakingEQ(_sampleRate, (float)midFreq, 1f, (float)mid);
                _eq3MidR = BiQuadFilter.PeakingEQ(_sampleRate, (float)midFreq, 1f, (float)mid);
                _eq3Mid = mid;
                _eq3MidFreq = midFreq;
            }
            if (_eq3HighL == null || Math.Abs(high - _eq3High) > 0.01 || Math.Abs(highFreq - _eq3HighFreq) > 1)
            {
                _eq3HighL = BiQuadFilter.PeakingEQ(_sampleRate, (float)highFreq, 1f, (float)high);
                _eq3HighR = BiQuadFilter.PeakingEQ(_sampleRate, (float)highFreq, 1f, (float)high);
                _eq3High = high;
                _eq3HighFreq = highFreq;
            }

            for (int i = 0; i < count; i += channels)
            {
                float L = buf[i], R = buf[i + 1];
                // A band whose gain is about zero is skipped, so its filter history stays as it
                // was.
                if (Math.Abs(low) >= 0.01) { L = _eq3LowL!.Transform(L); R = _eq3LowR!.Transform(R); }
                if (Math.Abs(mid) >= 0.01) { L = _eq3MidL!.Transform(L); R = _eq3MidR!.Transform(R); }
                if (Math.Abs(high) >= 0.01) { L = _eq3HighL!.Transform(L); R = _eq3HighR!.Transform(R); }

                buf[i] = L; buf[i + 1] = R;
            }
        }

        private BiQuadFilter? _distL1, _distR1, _distL2, _distR2;
        private double _distDrive, _distBass;

        private void ProcessDistortion(float[] buf, int count, AudioEffectDescriptor effect)
        {
            double drive = Math.Clamp(effect.GetParam(EffectParamKeys.DistDrive, 50.0), 0, 100);
            double bass = Math.Clamp(effect.GetParam(EffectParamKeys.DistBass, 50.0), 0, 100);
            const int channels = 2;

            if (drive <= 0.01 && bass <= 0.01) return;
            
            // drive sets a peaking boost at 200 Hz of drive × 0.2 dB, so the default 50 gives 10
            // dB. bass sets one at 3500 Hz, Q 1.2, of bass × 0.24 dB, which is 12 dB at 50.
            // Changes under 0.5 keep the existing filters.
            if (_distL1 == null || Math.Abs(drive - _distDrive) > 0.5)
            {
                float shelfGain = (float)(drive * 0.2);
                _distL1 = BiQuadFilter.PeakingEQ(_sampleRate, 200f, 1f, shelfGain);
                _distR1 = BiQuadFilter.PeakingEQ(_sampleRate, 200f, 1f, shelfGain);
                _distDrive = drive;
            }
            if (_distL2 == null || Math.Abs(bass - _distBass) > 0.5)
            {
                float bassGain = (float)(bass * 0.24);
                _distL2 = BiQuadFilter.PeakingEQ(_sampleRate, 3500f, 1.2f, bassGain);
                _distR2 = BiQuadFilter.PeakingEQ(_sampleRate, 3500f, 1.2f, bassGain);
                _distBass = bass;
            }

            for (int i = 0; i < count; i += channels)
            {
                float L = buf[i], R = buf[i + 1];
                if (drive > 0.01) { L = _distL1!.Transform(L); R = _distR1!.Transform(R); }
                if (bass > 0.01) { L = _distL2!.Transform(L); R = _distR2!.Transform(R); }

                // Soft saturation curve
                buf[i] = MathF.Tanh(L);
                buf[i + 1] = MathF.Tanh(R);
            }
        }

        // ── Algorithmic Reverb Engine (Stereo) ──────────────────────────
        private readonly float[] _reverbDelays;
        /// <summary>
        /// One delay line per channel, both indexed by the shared write position _reverbPos.
        /// </summary>
        private readonly float[] _reverbDelaysR;
        private int _reverbPos;
        private BiQuadFilter? _revLpL, _revLpR;
        private double _rvbDampingLast;

        private void ProcessReverb(float[] buf, int count, AudioEffectDescriptor effect)
        {
            // Each setting is a percentage mapped to 0..1. RoomMix sets the room size, RoomDry
            // scales the reflections added to the output, and RoomMaster scales the direct input.
            double wet = Math.Clamp(effect.GetParam(EffectParamKeys.RvbRoomMix, 30.0), 0.0, 100.0) / 100.0;
            double damp = Math.Clamp(effect.GetParam(EffectParamKeys.RvbRoomDamping, 50.0), 0.0, 100.0) / 100.0;
            float dry = (float)(Math.Clamp(effect.GetParam(EffectParamKeys.RvbRoomDry, 30.0), 0.0, 100.0) / 100.0);
            float master = (float)(Math.Clamp(effect.GetParam(EffectParamKeys.RvbRoomMaster, 80.0), 0.0, 100.0) / 100.0);

            // With the reflection level near zero the routine returns before touching the delay
            // lines, which then keep their old contents.
            if (dry <= 0.001f) return;

            // Scale delay times based on room size
            double roomSizeMs = 40.0 + wet * 120.0;
            // With a mix of 30 %, the room is 40 + 0.3 × 120 = 76 ms and the tail is 76 × 2.74 ≈
            // 208 ms; at 48 kHz, d1 and d2 below become 3648 and 9995 frames.
            double tailMs = roomSizeMs * (2.2 + wet * 1.8);

            int d1 = Math.Clamp((int)(roomSizeMs * _sampleRate / 1000.0), 1, ReverbCapacity - 1);
            int d2 = Math.Clamp((int)(tailMs * _sampleRate / 1000.0), 1, ReverbCapacity - 1);

            // Decay (Feedback) based on damping
            float decay = (float)Math.Clamp(0.75 - (damp * 0.5), 0.1, 0.75);
            // With damping at 50 %, decay is 0.75 − 0.25 = 0.5, gain2 is 0.275 and the low-pass
            // cutoff is 18000 − 8000 = 10000 Hz.
            float gain2 = (float)Math.Clamp(decay * 0.55, 0.05, 0.5);

            // Low-pass cutoff based on damping (Optimizes: only recreate when Damp changes by >0.02)
            double cutoff = Math.Clamp(18000.0 - damp * 16000.0, 200.0, 20000.0);
            if (_revLpL == null || Math.Abs(damp - _rvbDampingLast) > 0.02)
            {
                _revLpL = BiQuadFilter.LowPassFilter(_sampleRate, (float)cutoff, 0.707f);
                _revLpR = BiQuadFilter.LowPassFilter(_sampleRate, (float)cutoff, 0.707f);
                _rvbDampingLast = damp;
            }

            for (int i = 0; i < count; i += 2)
            {
                float inL = buf[i];
                float inR = buf[i + 1];

                // Adding ReverbCapacity before the modulo keeps the read index non-negative, since
                // d1 and d2 are at most ReverbCapacity − 1.
                int idx1 = (_reverbPos - d1 + ReverbCapacity) % ReverbCapacity;
                int idx2 = (_reverbPos - d2 + ReverbCapacity) % ReverbCapacity;

                // Compute filtered reflections
                float revL = _reverbDelays[idx1] * decay + _reverbDelays[idx2] * gain2;
                float revR = _reverbDelaysR[idx1] * decay + _reverbDelaysR[idx2] * gain2;

                // Apply damping low-pass to feedback path
                revL = _revLpL!.Transform(revL);
                revR = _revLpR!.Transform(revR);

                // Write current signal + feedback back into delay lines
                _reverbDelays[_reverbPos] = inL + revL * 0.4f;
                _reverbDelaysR[_reverbPos] = inR + revR * 0.4f;

                // The position advances once per frame, so both channels read and write at the
                // same index.
                _reverbPos = (_reverbPos + 1) % ReverbCapacity;

                // master scales the direct signal and dry the filtered reflections; at 100 % each
                // adds in at full level.
                buf[i] = inL * master + revL * dry;
                buf[i + 1] = inR * master + revR * dry;
            }
        }

        private void ProcessEcho(float[] buf, int count, AudioEffectDescriptor effect)
        {
            // EchoTime is in ms, and the default 250 ms at 48 kHz is 12000 frames. The
            // left-channel feedback and mix keys drive both channels. Feedback is capped at 0.95,
            // so each repeat is quieter than the one before.
            var delayMs = Math.Clamp(effect.GetParam(EffectParamKeys.EchoTime, 250.0), 1.0, 2000.0);
            float feedback = (float)(Math.Clamp(effect.GetParam(EffectParamKeys.EchoFeedbackL, 40.0), 0.0, 95.0) / 100.0);
            float mix = (float)(Math.Clamp(effect.GetParam(EffectParamKeys.EchoMixL, 30.0), 0.0, 100.0) / 100.0);
            // A mix near zero returns early and leaves the echo buffer unchanged.
            if (mix <= 0.001f) return;

            int delaySamples = Math.Clamp((int)(delayMs * _sampleRate / 1000.0), 1, EchoCapacity - 1);
            // The input passes at unity, and only the delayed signal is scaled, by the mix capped
            // at 0.95.
            float wetMix = Math.Min(0.95f, mix);
            float dryMix = 1.0f;

            for (int i = 0; i < count; i += 2)
            {
                float inL = buf[i], inR = buf[i + 1];

                int rdPos = _echoPos - delaySamples;
                // One addition is enough to wrap, since delaySamples is at most EchoCapacity − 1.
                if (rdPos < 0) rdPos += EchoCapacity;
                float delL = _echoBufferL[rdPos];
                float delR = _echoBufferR[rdPos];

                // The input plus the scaled delayed sample is written back, so the repeats decay
                // geometrically: at feedback 0.4, the second echo is 0.4 times the first.
                _echoBufferL[_echoPos] = inL + delL * feedback;
                _echoBufferR[_echoPos] = inR + delR * feedback;
                _echoPos = (_echoPos + 1) % EchoCapacity;

                buf[i] = inL * dryMix + delL * wetMix;
                buf[i + 1] = inR * dryMix + delR * wetMix;
            }
        }

        private void ProcessTremolo(float[] buf, int count, AudioEffectDescriptor effect)
        {
            // The routine keeps no time-varying state: each sample is scaled by depth, 0..2 from a
            // 0..200 % setting, and then limited to ±linearSharpness.
            float depth = (float)(Math.Clamp(effect.GetParam(EffectParamKeys.LfoDepth, 100.0), 0.0, 200.0) / 100.0);
            double sharpnessRaw = Math.Clamp(effect.GetParam(EffectParamKeys.TremSharpness, 80.0), 0.0, 100.0) / 100.0;

            // Map "Sharpness" (0.0-1.0) to Amplitude Gain in dB (-24 dB to -1 dB)
            double sharpnessDb = -24.0 + (sharpnessRaw * 23.0);
            // Sharpness 80 % gives −24 + 18.4 = −5.6 dB, a clip level of about 0.52; 0 % gives
            // about 0.063.
            float linearSharpness = (float)Math.Clamp(Math.Pow(10.0, sharpnessDb / 20.0), 0.0625, 1.0);

            for (int i = 0; i < count; i += 2)
            {
                // Apply tremolo depth gain
                float outL = buf[i] * depth;
                float outR = buf[i + 1] * depth;

                // Apply amplitude clamping (Tremolo Sharpness)
                buf[i] = Math.Clamp(outL, -linearSharpness, linearSharpness);
                buf[i + 1] = Math.Clamp(outR, -linearSharpness, linearSharpness);
            }
        }
    }
}
