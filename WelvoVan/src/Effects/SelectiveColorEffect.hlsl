// profile: ps_3_0
// Selective colour: eight hue bands, each centred on CenterHue (degrees) and reaching Range
// degrees to either side. A pixel in a band has its hue moved by HueShift degrees, its
// saturation scaled by 1 + SatShift/100 and its lightness moved by LumShift percent toward white
// or black. Smoothness (0..100) is the share of the range over which a band fades out; ShadeRange
// (0..100) is the share of the lightness range, around the middle, that is affected (100 = all).
// Grey pixels, which have no hue, are left alone. Overlapping bands add up.

sampler2D input : register(s0);
float centerHue0 : register(c0);
float centerHue1 : register(c1);
float centerHue2 : register(c2);
float centerHue3 : register(c3);
float centerHue4 : register(c4);
float centerHue5 : register(c5);
float centerHue6 : register(c6);
float centerHue7 : register(c7);
float hueShift0 : register(c8);
float hueShift1 : register(c9);
float hueShift2 : register(c10);
float hueShift3 : register(c11);
float hueShift4 : register(c12);
float hueShift5 : register(c13);
float hueShift6 : register(c14);
float hueShift7 : register(c15);
float satShift0 : register(c16);
float satShift1 : register(c17);
float satShift2 : register(c18);
float satShift3 : register(c19);
float satShift4 : register(c20);
float satShift5 : register(c21);
float satShift6 : register(c22);
float satShift7 : register(c23);
float lumShift0 : register(c24);
float lumShift1 : register(c25);
float lumShift2 : register(c26);
float lumShift3 : register(c27);
float lumShift4 : register(c28);
float lumShift5 : register(c29);
float lumShift6 : register(c30);
float lumShift7 : register(c31);
float range0 : register(c32);
float range1 : register(c33);
float range2 : register(c34);
float range3 : register(c35);
float range4 : register(c36);
float range5 : register(c37);
float range6 : register(c38);
float range7 : register(c39);
float shadeRange : register(c40);
float smoothness : register(c41);

float3 RgbToHsl(float3 c)
{
    float mx = max(c.r, max(c.g, c.b));
    float mn = min(c.r, min(c.g, c.b));
    float d = mx - mn;
    float l = (mx + mn) * 0.5;
    float s = saturate(d / max(1 - abs(2 * l - 1), 0.0001));
    float3 hc = (mx - c) / max(d, 0.00001);
    float h = c.r >= mx ? hc.b - hc.g : (c.g >= mx ? 2 + hc.r - hc.b : 4 + hc.g - hc.r);
    return float3(frac(h / 6) * 360, s, l);
}

float3 HslToRgb(float3 hsl)
{
    float3 rgb = saturate(abs(frac(hsl.x / 360 + float3(1, 2.0 / 3, 1.0 / 3)) * 6 - 3) - 1);
    return hsl.z + (rgb - 0.5) * (1 - abs(2 * hsl.z - 1)) * hsl.y;
}

void Band(float hue, float centre, float range, float soft, float common,
          float hueShift, float satShift, float lumShift, inout float3 shift)
{
    float r = max(range, 1);
    float distance = abs(frac((hue - centre) / 360 + 0.5) - 0.5) * 360;
    float weight = (1 - smoothstep(min(r * (1 - soft), r - 0.5), r, distance)) * common;
    shift += weight * float3(hueShift, satShift / 100, lumShift / 100);
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 c = tex2D(input, uv);
    float3 rgb = c.rgb / max(c.a, 0.0001);
    float3 hsl = RgbToHsl(rgb);

    float chroma = max(rgb.r, max(rgb.g, rgb.b)) - min(rgb.r, min(rgb.g, rgb.b));
    float shade = saturate((saturate(shadeRange / 100) * 0.5 + 0.05 - abs(hsl.z - 0.5)) * 20);
    float common = saturate(chroma * 10) * shade;
    float soft = saturate(smoothness / 100);

    float3 shift = 0;
    Band(hsl.x, centerHue0, range0, soft, common, hueShift0, satShift0, lumShift0, shift);
    Band(hsl.x, centerHue1, range1, soft, common, hueShift1, satShift1, lumShift1, shift);
    Band(hsl.x, centerHue2, range2, soft, common, hueShift2, satShift2, lumShift2, shift);
    Band(hsl.x, centerHue3, range3, soft, common, hueShift3, satShift3, lumShift3, shift);
    Band(hsl.x, centerHue4, range4, soft, common, hueShift4, satShift4, lumShift4, shift);
    Band(hsl.x, centerHue5, range5, soft, common, hueShift5, satShift5, lumShift5, shift);
    Band(hsl.x, centerHue6, range6, soft, common, hueShift6, satShift6, lumShift6, shift);
    Band(hsl.x, centerHue7, range7, soft, common, hueShift7, satShift7, lumShift7, shift);

    hsl.x += shift.x;
    hsl.y = saturate(hsl.y * (1 + shift.y));
    float dl = clamp(shift.z, -1, 1);
    hsl.z = saturate(hsl.z + dl * (dl > 0 ? 1 - hsl.z : hsl.z));

    c.rgb = saturate(HslToRgb(hsl)) * c.a;
    return c;
}
