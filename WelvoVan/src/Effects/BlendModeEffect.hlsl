// profile: ps_3_0
// Blends a layer over the layer beneath it. Input is the layer, background the backdrop; both
// are premultiplied. The mode numbers and formulas are StackBlender's (the CPU compositor), so
// preview and render agree: 1 multiply, 2 screen, 3 overlay, 4 hard light, 5 soft light,
// 6 colour dodge, 7 colour burn, 8 darken, 9 lighten, 10 difference, 11 exclusion; any other
// value draws the layer unchanged.

sampler2D input : register(s0);
sampler2D background : register(s1);
float mode : register(c0);

float3 softLight(float3 s, float3 d)
{
    float3 dd = d <= 0.25 ? ((16.0 * d - 12.0) * d + 4.0) * d : sqrt(d);
    return s <= 0.5 ? d - (1.0 - 2.0 * s) * d * (1.0 - d) : d + (2.0 * s - 1.0) * (dd - d);
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 top = tex2D(input, uv);
    float4 below = tex2D(background, uv);
    if (top.a <= 0.0) return top;
    float3 s = top.rgb / top.a;
    float3 d = below.a > 0.0 ? below.rgb / below.a : float3(0, 0, 0);
    int m = (int)round(mode);
    float3 r = s;
    if (m == 1) r = s * d;
    else if (m == 2) r = 1.0 - (1.0 - s) * (1.0 - d);
    else if (m == 3) r = d < 0.5 ? 2.0 * s * d : 1.0 - 2.0 * (1.0 - s) * (1.0 - d);
    else if (m == 4) r = s < 0.5 ? 2.0 * s * d : 1.0 - 2.0 * (1.0 - s) * (1.0 - d);
    else if (m == 5) r = softLight(s, d);
    else if (m == 6) r = d >= 1.0 ? 1.0 : min(1.0, s / max(1.0 - d, 1e-5));
    else if (m == 7) r = d <= 0.0 ? 0.0 : max(0.0, 1.0 - (1.0 - s) / max(d, 1e-5));
    else if (m == 8) r = min(s, d);
    else if (m == 9) r = max(s, d);
    else if (m == 10) r = abs(s - d);
    else if (m == 11) r = s + d - 2.0 * s * d;
    return float4(saturate(r) * top.a, top.a);
}
