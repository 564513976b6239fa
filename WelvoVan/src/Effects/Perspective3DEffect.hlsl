// profile: ps_3_0
// Shows the input as a flat card turned in 3D and seen through a pinhole camera. The card starts
// in the screen plane, AspectRatio wide and 1 high; it is scaled by DepthScale, then turned by
// Roll (about the view axis, clockwise on screen), Pitch (about the horizontal axis, top edge
// toward the viewer) and Yaw (about the vertical axis, right edge toward the viewer), all in
// radians. The camera looks at its centre from FocalDist card heights away. Each output point
// casts a ray from the camera and samples the card where the ray meets it.

sampler2D input : register(s0);
float pitch : register(c0);
float yaw : register(c1);
float roll : register(c2);
float depthScale : register(c3);
float aspectRatio : register(c4);
float focalDist : register(c5);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float aspect = max(aspectRatio, 0.01);
    float f = max(focalDist, 0.01);
    float sp, cp, sy, cy, sr, cr;
    sincos(pitch, sp, cp);
    sincos(yaw, sy, cy);
    sincos(roll, sr, cr);
    float3x3 rz = float3x3(cr, -sr, 0, sr, cr, 0, 0, 0, 1);
    float3x3 rx = float3x3(1, 0, 0, 0, cp, -sp, 0, sp, cp);
    float3x3 ry = float3x3(cy, 0, sy, 0, 1, 0, -sy, 0, cy);
    float3x3 r = mul(ry, mul(rx, rz));

    // The card's normal; the camera sits at (0, 0, -f) and looks along +z.
    float3 n = float3(r[0][2], r[1][2], r[2][2]);
    float3 ray = float3((uv.x - 0.5) * aspect, uv.y - 0.5, f);
    float denom = dot(ray, n);
    float t = f * n.z / (abs(denom) > 0.00001 ? denom : 0.00001);
    float3 hit = float3(0, 0, -f) + t * ray;

    // Back into the card's own plane (the transpose of r undoes the rotation).
    float3 local = mul(hit, r);
    float2 src = local.xy / max(depthScale, 0.01) / float2(aspect, 1) + 0.5;
    float2 inside = step(0, src) * step(src, 1);
    return tex2D(input, src) * inside.x * inside.y * (t > 0);
}
