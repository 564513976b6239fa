// profile: ps_2_0
// Replaces each block of the input with the colour at the block's centre. PixelWidth and
// PixelHeight are the block size as a fraction of the width and height of the input.

sampler2D input : register(s0);
float pixelWidth : register(c0);
float pixelHeight : register(c1);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float2 block = max(float2(pixelWidth, pixelHeight), 0.0001);
    float2 centre = min((floor(uv / block) + 0.5) * block, 1);
    return tex2D(input, centre);
}
