// profile: ps_2_0
// Radial lens distortion around the centre. Each output point samples the input at
// centre + offset * (1 + Distortion * r^2) / Scale, with r = 1 at the corners: a positive
// Distortion bows the image outward (barrel), a negative one inward (pincushion). Scale above 1
// zooms in. Points that fall outside the input are transparent.

sampler2D input : register(s0);
float distortion : register(c0);
float scale : register(c1);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float2 p = uv - 0.5;
    float r2 = dot(p, p) * 2;
    float2 src = p * (1 + distortion * r2) / max(scale, 0.01) + 0.5;
    float4 c = tex2D(input, src);
    float2 inside = step(0, src) * step(src, 1);
    return c * inside.x * inside.y;
}
