/*
 * Splits a mono sample stream into bass, mid and treble bands using second-order IIR (biquad)
 * filters. The constructor computes the coefficients once from the sample rate. Bass is a 250 Hz
 * low-pass, treble a 2500 Hz high-pass, and mid a 250 Hz high-pass fed into a 2500 Hz low-pass.
 * Process must be called once per sample in stream order, because each filter keeps its last two
 * inputs and outputs between calls. One instance therefore serves one stream.
 */
using System;

namespace WelvoVan.Services;

public sealed class ThreeBandAudioFilter
{
    /// <summary>
    /// Sample rate in Hz; zero or negative values are replaced by 24000 in the constructor.
    /// </summary>
    private readonly double _sampleRate;

    // Low-pass filter (Low band extraction)
    private double _lpB0, _lpB1, _lpB2, _lpA1, _lpA2;
    
    // High-pass filter (High band extraction)
    private double _hpB0, _hpB1, _hpB2, _hpA1, _hpA2;

    // Mid band extraction: high-pass at the bass crossover, then low-pass at the treble crossover
    private double _midHpB0, _midHpB1, _midHpB2, _midHpA1, _midHpA2;
    private double _midLpB0, _midLpB1, _midLpB2, _midLpA1, _midLpA2;

    // Low-pass filters integration state
    private double _lpIn1, _lpIn2, _lpOut1, _lpOut2;
    
    // High-pass filters integration state
    private double _hpIn1, _hpIn2, _hpOut1, _hpOut2;
    
    // Mid band filters integration state
    private double _midHpIn1, _midHpIn2, _midHpOut1, _midHpOut2;
    /// <summary>
    /// For each filter, In1/In2 hold the previous two inputs and Out1/Out2 the previous two
    /// outputs; all start at zero, so the first samples behave as if silence preceded them.
    /// </summary>
    private double _midLpIn1, _midLpIn2, _midLpOut1, _midLpOut2;

    public ThreeBandAudioFilter(double sampleRate)
    {
        _sampleRate = sampleRate > 0 ? sampleRate : 24000.0;
        ComputeCoefficients();
    }
    
    private void ComputeCoefficients()
    {
        // Bass band: 0 to 250 Hz
        double fBass = 250.0;
        // With Q = 1/√2 the 2·Q divisor below is √2, giving a flat passband with no resonant peak
        // at the corner.
        double qBass = 0.7071067811865475; // Butterworth-style q
        
        // The clamp keeps the corner below Nyquist; for example, at a 400 Hz sample rate the bass
        // corner becomes 180 Hz. At 24000 Hz it stays 250, so w = 2π·250/24000 ≈ 0.0654 rad.
        double fBassClamped = Math.Clamp(fBass, 20.0, _sampleRate * 0.45);
        double wBass = 2.0 * Math.PI * fBassClamped / _sampleRate;
        double cosBass = Math.Cos(wBass);
        double sinBass = Math.Sin(wBass) / (2.0 * qBass);
        // Every coefficient is divided by a0 so the difference equation in Process needs no
        // leading output divisor.
        double a0Bass = 1.0 + sinBass;
        
        // The numerator sums to 2(1−cos)/a0, which equals the denominator sum 1 + a1 + a2, so DC
        // passes at unity gain.
        _lpB0 = (1.0 - cosBass) / 2.0 / a0Bass;
        _lpB1 = (1.0 - cosBass) / a0Bass;
        _lpB2 = (1.0 - cosBass) / 2.0 / a0Bass;
        _lpA1 = (-2.0 * cosBass) / a0Bass;
        _lpA2 = (1.0 - sinBass) / a0Bass;
        
        // Treble band: 2500 Hz to Nyquist
        double fTreble = 2500.0;
        double qTreble = 0.7071067811865475;
        
        double fTrebleClamped = Math.Clamp(fTreble, 100.0, _sampleRate * 0.45);
        double wTreble = 2.0 * Math.PI * fTrebleClamped / _sampleRate;
        double cosTreble = Math.Cos(wTreble);
        double sinTreble = Math.Sin(wTreble) / (2.0 * qTreble);
        double a0Treble = 1.0 + sinTreble;
        
        // Here b0 + b1 + b2 = 0, so DC is fully blocked while frequencies near Nyquist pass.
        _hpB0 = (1.0 + cosTreble) / 2.0 / a0Treble;
        _hpB1 = -(1.0 + cosTreble) / a0Treble;
        _hpB2 = (1.0 + cosTreble) / 2.0 / a0Treble;
        _hpA1 = (-2.0 * cosTreble) / a0Treble;
        _hpA2 = (1.0 - sinTreble) / a0Treble;
        
        // Mid band: high-pass at the bass crossover
        _midHpB0 = (1.0 + cosBass) / 2.0 / a0Bass;
        _midHpB1 = -(1.0 + cosBass) / a0Bass;
        _midHpB2 = (1.0 + cosBass) / 2.0 / a0Bass;
        _midHpA1 = (-2.0 * cosBass) / a0Bass;
        _midHpA2 = (1.0 - sinBass) / a0Bass;
        
        // Mid band: low-pass at the treble crossover
        _midLpB0 = (1.0 - cosTreble) / 2.0 / a0Treble;
        _midLpB1 = (1.0 - cosTreble) / a0Treble;
        _midLpB2 = (1.0 - cosTreble) / 2.0 / a0Treble;
        _midLpA1 = (-2.0 * cosTreble) / a0Treble;
        _midLpA2 = (1.0 - sinTreble) / a0Treble;
    }
    
    public void Process(float sample, out float bass, out float mid, out float treble)
    {
        // The work is done in double to limit rounding error building up in the recursive state.
        double inSample = sample;
        
        // Low-pass
        double bassOut = _lpB0 * inSample + _lpB1 * _lpIn1 + _lpB2 * _lpIn2 - _lpA1 * _lpOut1 - _lpA2 * _lpOut2;
        // History shifts oldest first; if In1 were overwritten before being copied to In2, the
        // two-sample delay would collapse.
        _lpIn2 = _lpIn1;
        _lpIn1 = inSample;
        _lpOut2 = _lpOut1;
        _lpOut1 = bassOut;
        
        // High-pass
        double trebleOut = _hpB0 * inSample + _hpB1 * _hpIn1 + _hpB2 * _hpIn2 - _hpA1 * _hpOut1 - _hpA2 * _hpOut2;
        _hpIn2 = _hpIn1;
        _hpIn1 = inSample;
        _hpOut2 = _hpOut1;
        _hpOut1 = trebleOut;
        
        // Mid band high-pass
        double midHighPassed = _midHpB0 * inSample + _midHpB1 * _midHpIn1 + _midHpB2 * _midHpIn2 - _midHpA1 * _midHpOut1 - _midHpA2 * _midHpOut2;
        _midHpIn2 = _midHpIn1;
        _midHpIn1 = inSample;
        _midHpOut2 = _midHpOut1;
        _midHpOut1 = midHighPassed;
        
        // Mid band low-pass
        double midOut = _midLpB0 * midHighPassed + _midLpB1 * _midLpIn1 + _midLpB2 * _midLpIn2 - _midLpA1 * _midLpOut1 - _midLpA2 * _midLpOut2;
        _midLpIn2 = _midLpIn1;
        _midLpIn1 = midHighPassed;
        _midLpOut2 = _midLpOut1;
        _midLpOut1 = midOut;
        
        // Denormal protection
        if (Math.Abs(_lpOut1) < 1e-15) _lpOut1 = 0.0;
        if (Math.Abs(_lpOut2) < 1e-15) _lpOut2 = 0.0;
        if (Math.Abs(_hpOut1) < 1e-15) _hpOut1 = 0.0;
        if (Math.Abs(_hpOut2) < 1e-15) _hpOut2 = 0.0;
        if (Math.Abs(_midHpOut1) < 1e-15) _midHpOut1 = 0.0;
        if (Math.Abs(_midHpOut2) < 1e-15) _midHpOut2 = 0.0;
        if (Math.Abs(_midLpOut1) < 1e-15) _midLpOut1 = 0.0;
        if (Math.Abs(_midLpOut2) < 1e-15) _midLpOut2 = 0.0;
        
        // The cast to float happens before the NaN check, and a NaN output is returned as 0.
        bass = float.IsNaN((float)bassOut) ? 0f : (float)bassOut;
        treble = float.IsNaN((float)trebleOut) ? 0f : (float)trebleOut;
        mid = float.IsNaN((float)midOut) ? 0f : (float)midOut;
    }
}
