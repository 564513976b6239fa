// profile: ps_2_0
// Keys out the colours near KeyColor. The distance is taken between the chroma (U, V) of the
// pixel and of the key, scaled to 0..1. Below Similarity the pixel becomes transparent; above it
// the opacity ramps up over Blend (a Blend of 0 gives a hard edge).

sampler2D input : register(s0);
float4 keyColor : register(c0);
float similarity : register(c1);
float blend : register(c2);

float2 Chroma(float3 rgb)
{
    return float2(dot(rgb, float3(-0.168736, -0.331264, 0.5)),
                  dot(rgb, float3(0.5, -0.418688, -0.081312)));
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 c = tex2D(input, uv);
    float3 rgb = c.rgb / max(c.a, 0.0001);
    float diff = length(Chroma(rgb) - Chroma(keyColor.rgb)) * 0.7071068;
    float ramp = saturate((diff - similarity) / max(blend, 0.0001));
    float alpha = blend > 0.0001 ? ramp : step(similarity, diff);
    return c * alpha;
}
