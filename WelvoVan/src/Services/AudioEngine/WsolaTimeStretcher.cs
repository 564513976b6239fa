using System;
using System.Collections.Generic;

namespace WelvoVan.Services.AudioEngine
{
    /// <summary>
    /// In-process WSOLA (Waveform Similarity Overlap-Add) time stretcher.
    /// Changes playback speed without changing pitch — zero external dependencies.
    /// At speed=1.0 it passes through bit-identically (no filter artefacts).
    /// </summary>
    public sealed class WsolaTimeStretcher
    {
        private const int Channels     = 2;
        private const int WindowFrames = 1024;   // ~21ms at 48kHz
        private const int HopFrames    =  512;   // 50% overlap
        private const int SearchRadius =  256;   // search radius in frames

        // Internal rolling input buffer (grows as needed, trimmed per hop)
        private readonly List<float> _inputBuf  = new(WindowFrames * Channels * 8);
        // Internal output accumulation beyond one floatCount request
        private readonly List<float> _outputBuf = new(WindowFrames * Channels * 8);

        private readonly float[] _prevWindow   = new float[WindowFrames];
        private readonly float[] _pullScratch  = new float[WindowFrames * Channels * 4];
        private bool _firstWindow;
        // Nominal start of the next window, in frames from the start of _inputBuf (the last
        // chosen window); it moves hopOut per output hop, so the input advances at the speed.
        private int _nominal;

        public void Reset()
        {
            _inputBuf.Clear();
            _outputBuf.Clear();
            Array.Clear(_prevWindow, 0, _prevWindow.Length);
            _firstWindow = false;
            _nominal = 0;
        }

        /// <summary>
        /// Fill <paramref name="destBuffer"/> with exactly <paramref name="floatCount"/> floats.
        /// Pulls from <paramref name="readSourceFunc"/> as needed.
        /// </summary>
        public int Process(Func<float[], int, int> readSourceFunc,
                           float[] destBuffer, int floatCount, double speed)
        {
            if (floatCount <= 0) return 0;

            // Fast path: unity speed. Input still buffered from stretching goes out first, from
            // where the last window's output ended (its first hop was already output).
            if (Math.Abs(speed - 1.0) < 0.005 && _outputBuf.Count == 0)
            {
                if (_firstWindow) _inputBuf.RemoveRange(0, Math.Min(_inputBuf.Count, HopFrames * Channels));
                _firstWindow = false;
                int buffered = Math.Min(floatCount, _inputBuf.Count);
                int read = buffered < floatCount ? readSourceFunc(destBuffer, floatCount - buffered) : 0;
                if (buffered == 0) return read;
                Array.Copy(destBuffer, 0, destBuffer, buffered, Math.Max(0, read));
                _inputBuf.CopyTo(0, destBuffer, 0, buffered);
                _inputBuf.RemoveRange(0, buffered);
                return buffered + Math.Max(0, read);
            }

            speed = Math.Clamp(speed, 0.05, 10.0);
            // hopOut is the input advance per output hop, in frames. For example, speed 1.5 gives
            // 768. It never drops below 16, so very slow speeds still make progress.
            int hopOut = Math.Max(16, (int)Math.Round(HopFrames * speed));

            while (_outputBuf.Count < floatCount)
            {
                // Pull enough input to guarantee the next correlation window fits.
                int needed = hopOut + HopFrames + WindowFrames;
                while (_inputBuf.Count < needed * Channels)
                {
                    int got = readSourceFunc(_pullScratch, _pullScratch.Length);
                    if (got <= 0) break;
                    for (int i = 0; i < got; i++) _inputBuf.Add(_pullScratch[i]);
                }

                int available = _inputBuf.Count / Channels;
                // With less than one window left the remainder is emitted raw. Later calls then
                // return only what further source reads provide.
                if (available < Math.Max(0, _nominal) + WindowFrames)
                {
                    // Tail: emit what remains and stop
                    for (int i = 0; i < _inputBuf.Count; i++) _outputBuf.Add(_inputBuf[i]);
                    _inputBuf.Clear();
                    break;
                }

                if (!_firstWindow)
                {
                    // First output window — copy verbatim
                    for (int i = 0; i < WindowFrames; i++) _outputBuf.Add(_inputBuf[i]);
                    for (int i = 0; i < WindowFrames; i++)
                        _prevWindow[i] = _inputBuf[WindowFrames + i];
                    _firstWindow = true;
                    _nominal = hopOut;
                    continue;
                }

                // Correlation search: slide position R ± around the nominal position
                int inputPos = _nominal;
                int srchLo   = Math.Max(0, inputPos - SearchRadius);
                // srchHi can fall below srchLo when the input runs short. The loop is then skipped
                // and bestPos falls back to the nominal position, clamped to 0..srchHi.
                int srchHi   = Math.Min(available - WindowFrames, inputPos + SearchRadius);
                int bestPos  = Math.Max(0, Math.Min(inputPos, srchHi));
                float bestSAD = float.MaxValue;

                for (int pos = srchLo; pos <= srchHi; pos += 2)
                {
                    float sad  = 0f;
                    int   @base = pos * Channels;
                    // Every 4th frame and every 2nd position are sampled to cut search cost. SAD
                    // is summed over both channels.
                    for (int i = 0; i < HopFrames; i += 4)
                    {
                        int idx = i * Channels;
                        sad += Math.Abs(_prevWindow[idx]     - _inputBuf[@base + idx])
                             + Math.Abs(_prevWindow[idx + 1] - _inputBuf[@base + idx + 1]);
                    }
                    if (sad < bestSAD) { bestSAD = sad; bestPos = pos; }
                }

                int winStart = bestPos * Channels;

                // Cross-fade overlap region with linear ramp
                for (int i = 0; i < HopFrames; i++)
                {
                    float alpha = (float)i / HopFrames;
                    float beta  = 1f - alpha;
                    int   j     = i * Channels;
                    int   k     = winStart + j;
                    _outputBuf.Add(beta * _prevWindow[j]     + alpha * _inputBuf[k]);
                    _outputBuf.Add(beta * _prevWindow[j + 1] + alpha * _inputBuf[k + 1]);
                }

                // Advance prev-window cursor past what we overlapped
                int prevStart = winStart + WindowFrames;
                for (int i = 0; i < WindowFrames; i++)
                    _prevWindow[i] = _inputBuf[prevStart + i];

                // Trim consumed input up to the chosen window, which the buffer then starts at
                int trimMs = Math.Min(available, bestPos);
                _inputBuf.RemoveRange(0, trimMs * Channels);
                _nominal += hopOut - trimMs;
            }

            // Pop requested floats into destBuffer
            int emit = Math.Min(floatCount, _outputBuf.Count);
            for (int i = 0; i < emit; i++) destBuffer[i] = _outputBuf[i];
            _outputBuf.RemoveRange(0, emit);
            if (emit < floatCount) Array.Clear(destBuffer, emit, floatCount - emit);
            return emit;
        }
    }
}
