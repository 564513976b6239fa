// profile: ps_2_0
// Lift / gamma / gain / offset colour wheels. Each value is a signed offset for one channel
// (0 = neutral, about -1..1). Lift moves the shadows, gamma the midtones and gain the highlights;
// offset moves all three at 80% strength, as the export's colour balance does. The tonal range of
// a pixel is taken from its luma.

sampler2D input : register(s0);
float liftRed : register(c0);
float liftGreen : register(c1);
float liftBlue : register(c2);
float gammaRed : register(c3);
float gammaGreen : register(c4);
float gammaBlue : register(c5);
float gainRed : register(c6);
float gainGreen : register(c7);
float gainBlue : register(c8);
float offsetRed : register(c9);
float offsetGreen : register(c10);
float offsetBlue : register(c11);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 c = tex2D(input, uv);
    float3 rgb = c.rgb / max(c.a, 0.0001);
    float l = dot(rgb, float3(0.2126, 0.7152, 0.0722));

    float shadows = clamp((0.333 - l) * 4 + 0.7, 0, 0.7);
    float midtones = clamp((l - 0.333) * 4 + 0.7, 0, 0.7) * clamp((0.667 - l) * 4 + 0.7, 0, 0.7);
    float highlights = clamp((l - 0.667) * 4 + 0.7, 0, 0.7);

    float3 offset = float3(offsetRed, offsetGreen, offsetBlue) * 0.8;
    rgb += shadows * (float3(liftRed, liftGreen, liftBlue) + offset)
         + midtones * (float3(gammaRed, gammaGreen, gammaBlue) + offset)
         + highlights * (float3(gainRed, gainGreen, gainBlue) + offset);

    c.rgb = saturate(rgb) * c.a;
    return c;
}
