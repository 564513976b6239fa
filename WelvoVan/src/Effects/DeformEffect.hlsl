// profile: ps_3_0
// Reshapes the input. Working in centred coordinates (-0.5..0.5), the image is, in this order:
// scaled by ScaleWidth and ScaleHeight; tapered, so that the top and bottom edges are EdgeTop and
// EdgeBottom times as wide and the left and right edges EdgeLeft and EdgeRight times as tall
// (1 = unchanged); sheared by SkewX and SkewY (shear factors); bent, each Curve value bowing its
// edge outward (positive) or inward by a quarter of the frame at 1; and pinched by Pinch
// (positive pulls the centre in, negative bulges it) within PinchRadius (1 = out to the corners).
// Each output point undoes these steps to find its source point, so the curve and taper steps,
// which depend on the point, are undone approximately. The source keeps rounded corners with
// radii RadiusTopLeft ... RadiusBottomLeft, as fractions of the shorter side; AspectRatio (width
// over height) keeps the pinch and the corners round.

sampler2D input : register(s0);
float skewX : register(c0);
float skewY : register(c1);
float pinch : register(c2);
float pinchRadius : register(c3);
float scaleWidth : register(c4);
float scaleHeight : register(c5);
float edgeLeft : register(c6);
float edgeRight : register(c7);
float edgeTop : register(c8);
float edgeBottom : register(c9);
float curveTop : register(c10);
float curveBottom : register(c11);
float curveLeft : register(c12);
float curveRight : register(c13);
float radiusTopLeft : register(c14);
float radiusTopRight : register(c15);
float radiusBottomRight : register(c16);
float radiusBottomLeft : register(c17);
float aspectRatio : register(c18);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float aspect = max(aspectRatio, 0.01);
    float2 p = uv - 0.5;

    // Pinch
    float2 q = p * float2(aspect, 1);
    float reach = max(pinchRadius, 0.01) * 0.5 * sqrt(aspect * aspect + 1);
    float falloff = saturate(1 - length(q) / reach);
    p *= max(0.05, 1 + pinch * falloff * falloff);

    // Curves
    float2 bow = 1 - 4 * p.yx * p.yx;
    p.y += 0.25 * bow.y * (curveTop * saturate(0.5 - p.y) - curveBottom * saturate(0.5 + p.y));
    p.x += 0.25 * bow.x * (curveLeft * saturate(0.5 - p.x) - curveRight * saturate(0.5 + p.x));

    // Skew
    float det = 1 - skewX * skewY;
    det = abs(det) > 0.0001 ? det : 0.0001;
    p = float2(p.x - skewX * p.y, p.y - skewY * p.x) / det;

    // Edge taper
    float widthAtY = lerp(edgeTop, edgeBottom, saturate(p.y + 0.5));
    float heightAtX = lerp(edgeLeft, edgeRight, saturate(p.x + 0.5));
    p /= max(float2(widthAtY, heightAtX), 0.01);

    // Scale
    p /= max(float2(scaleWidth, scaleHeight), 0.01);

    float2 src = p + 0.5;
    float4 c = tex2D(input, src);

    // Rounded corners, measured in units of the shorter side.
    float unit = min(aspect, 1);
    float2 half = float2(aspect, 1) / unit * 0.5;
    float2 a = p * float2(aspect, 1) / unit;
    float radius = p.x < 0 ? (p.y < 0 ? radiusTopLeft : radiusBottomLeft)
                           : (p.y < 0 ? radiusTopRight : radiusBottomRight);
    radius = clamp(radius, 0, 0.5);
    float2 corner = abs(a) - (half - radius);
    float outside = length(max(corner, 0)) + min(max(corner.x, corner.y), 0) - radius;
    // One pixel of anti-aliasing along the outline.
    return c * saturate(0.5 - outside / max(fwidth(outside), 0.00001));
}
