// profile: ps_2_0
// Inverts the colours of the input. Amount 0 leaves it unchanged, 1 inverts it fully; values
// between blend the two. The input is premultiplied, so the inverse of a channel is alpha - c.

sampler2D input : register(s0);
float amount : register(c0);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 c = tex2D(input, uv);
    c.rgb = lerp(c.rgb, c.a - c.rgb, saturate(amount));
    return c;
}
