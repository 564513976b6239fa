// profile: ps_3_0
// Basic colour correction, in the order and on the scales of the export's correction filter:
//  1. Exposure in stops (-3..3): multiplies by 2^Exposure.
//  2. Brightness, Contrast, Saturation, Gamma (-100..100, 0 = neutral): brightness adds
//     Brightness/100; contrast scales around 0.5 by 1 + c/50 (c >= 0) or 1 + c/100 (c < 0);
//     saturation scales the chroma by 1 + s/100; gamma g maps to 1 + g/50 or 1/(1 - g/50) and the
//     value is raised to 1/gamma.
//  3. Temperature and Tint (-100..100): warm/cool and magenta/green shifts, weighted by tonal
//     range (more in the highlights).
//  4. Shadows, Midtones, Highlights (-100..100): a tone curve whose outputs at the quarter, half
//     and three-quarter marks move by value/400.
//  5. Hue (degrees): rotation of the hue.

sampler2D input : register(s0);
float exposure : register(c0);
float brightness : register(c1);
float contrast : register(c2);
float saturation : register(c3);
float gamma : register(c4);
float highlights : register(c5);
float midtones : register(c6);
float shadows : register(c7);
float temperature : register(c8);
float tint : register(c9);
float hue : register(c10);

static const float3 Luma = float3(0.2126, 0.7152, 0.0722);

// Piecewise linear curve through (0,0) (0.25,s) (0.5,m) (0.75,h) (1,1).
float3 ToneCurve(float3 x, float s, float m, float h)
{
    float3 y = x * 4 * s;
    y = x > 0.25 ? s + (x - 0.25) * 4 * (m - s) : y;
    y = x > 0.5 ? m + (x - 0.5) * 4 * (h - m) : y;
    y = x > 0.75 ? h + (x - 0.75) * 4 * (1 - h) : y;
    return y;
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 c = tex2D(input, uv);
    float3 rgb = c.rgb / max(c.a, 0.0001);

    // 1. Exposure
    rgb *= exp2(clamp(exposure, -3, 3));

    // 2. Brightness, contrast, saturation, gamma
    float con = clamp(contrast, -100, 100);
    float contrastFactor = max(0, con >= 0 ? 1 + con / 50 : 1 + con / 100);
    rgb = (rgb - 0.5) * contrastFactor + 0.5 + clamp(brightness, -100, 100) / 100;
    rgb = lerp(dot(rgb, Luma), rgb, max(0, 1 + clamp(saturation, -100, 100) / 100));
    float gma = clamp(gamma, -100, 100);
    float gammaFactor = max(0.1, gma >= 0 ? 1 + gma / 50 : 1 / max(0.01, 1 - gma / 50));
    rgb = pow(saturate(rgb), 1 / gammaFactor);

    // 3. Temperature and tint
    float t = clamp(temperature, -100, 100) / 200;
    float n = clamp(tint, -100, 100) / 200;
    float l = dot(rgb, Luma);
    float ws = clamp((0.333 - l) * 4 + 0.7, 0, 0.7);
    float wm = clamp((l - 0.333) * 4 + 0.7, 0, 0.7) * clamp((0.667 - l) * 4 + 0.7, 0, 0.7);
    float wh = clamp((l - 0.667) * 4 + 0.7, 0, 0.7);
    float3 shift = ws * float3(t * 0.2 + n * 0.1, -n * 0.3, -t * 0.2 + n * 0.1)
                 + wm * float3(t * 0.4 + n * 0.2, -n * 0.5, -t * 0.4 + n * 0.2)
                 + wh * float3(t * 0.6 + n * 0.3, -n * 0.6, -t * 0.6 + n * 0.3);
    rgb = saturate(rgb + shift);

    // 4. Shadows, midtones, highlights
    float s = saturate((25 + shadows * 0.25) / 100);
    float m = saturate((50 + midtones * 0.25) / 100);
    float h = saturate((75 + highlights * 0.25) / 100);
    rgb = ToneCurve(rgb, s, m, h);

    // 5. Hue rotation around the grey axis
    float sn, cs;
    sincos(radians(clamp(hue, -180, 180)), sn, cs);
    float3 k = 0.57735027;
    rgb = rgb * cs + cross(k, rgb) * sn + k * dot(k, rgb) * (1 - cs);

    c.rgb = saturate(rgb) * c.a;
    return c;
}
