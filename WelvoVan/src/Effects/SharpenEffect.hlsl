// profile: ps_2_0
// Unsharp mask: adds Amount times the difference between each pixel and a 3x3 blur of its
// neighbourhood. Radius is the distance of the neighbours in pixels, Width and Height the size of
// the input in pixels.

sampler2D input : register(s0);
float amount : register(c0);
float radius : register(c1);
float width : register(c2);
float height : register(c3);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float2 d = radius / max(float2(width, height), 1);
    float4 c = tex2D(input, uv);
    float4 cross = tex2D(input, uv + float2(d.x, 0)) + tex2D(input, uv - float2(d.x, 0))
                 + tex2D(input, uv + float2(0, d.y)) + tex2D(input, uv - float2(0, d.y));
    float4 diagonal = tex2D(input, uv + d) + tex2D(input, uv - d)
                    + tex2D(input, uv + float2(d.x, -d.y)) + tex2D(input, uv + float2(-d.x, d.y));
    float4 blur = (c * 4 + cross * 2 + diagonal) / 16;
    float4 result = c + (c - blur) * amount;
    result.a = c.a;
    result.rgb = clamp(result.rgb, 0, result.a);
    return result;
}
