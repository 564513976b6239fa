/*
 * Projects clips into the output canvas and supplies small helpers for the render pipeline.
 * IsAshlarSafeStatic checks that every quad's bounding box covers the canvas. The context overload
 * of AnalyzeStaticDataMosh3D combines a ClipRenderContext's clip, Space3D, camera and scene fields
 * into scalars and passes them to the numeric overload. That overload builds clip, scene and
 * camera rotation matrices once, and its local Project function uses them to place the four
 * corners and report whether all of them can be drawn as an affine quad. The other helpers decide
 * effect coverage, compute colour-wheel channel offsets and format numbers invariantly.
 */
using System;
using System.Collections.Generic;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.Services.RenderPipeline;

public static partial class RenderPipelineOrchestrator
{
    /// <summary>
    /// True when the bounding box of every quad, shifted back by <paramref name="alignXY"/>, matches
    /// the 0..w by 0..h canvas to within half a pixel, and there is at least one quad.
    /// </summary>
    private static bool IsAshlarSafeStatic(
        System.Collections.Generic.IReadOnlyList<double> nix, System.Collections.Generic.IReadOnlyList<double> niy,
        System.Collections.Generic.IReadOnlyList<double> nox, System.Collections.Generic.IReadOnlyList<double> noy,
        System.Collections.Generic.IReadOnlyList<double> nfx, System.Collections.Generic.IReadOnlyList<double> nfy,
        System.Collections.Generic.IReadOnlyList<double> nhx, System.Collections.Generic.IReadOnlyList<double> nhy,
        int w, int h, double alignXY)
    {
        // The count comes from nix alone, so all eight lists need at least n entries or indexing
        // throws.
        int n = nix.Count;
        for (int i = 0; i < n; i++)
        {
            // Each quad's bounding box is the min and max of its four corners. For example, x
            // corners 0.3 and 1920.2 with alignXY 0 pass for w = 1920.
            double x0 = Math.Min(Math.Min(nix[i], nox[i]), Math.Min(nfx[i], nhx[i])) - alignXY;
            double x1 = Math.Max(Math.Max(nix[i], nox[i]), Math.Max(nfx[i], nhx[i])) - alignXY;
            double y0 = Math.Min(Math.Min(niy[i], noy[i]), Math.Min(nfy[i], nhy[i])) - alignXY;
            double y1 = Math.Max(Math.Max(niy[i], noy[i]), Math.Max(nfy[i], nhy[i])) - alignXY;
            if (Math.Abs(x0) > 0.5 || Math.Abs(y0) > 0.5 ||
                Math.Abs(x1 - w) > 0.5 || Math.Abs(y1 - h) > 0.5)
                return false;
        }
        // An empty list never enters the loop, but it still returns false.
        return n > 0;
    }

    /// <summary>
    /// Position offsets are summed, PositionY is negated, Space3DPosZ goes into the vertical
    /// argument and Space3DPosY into depth. Scale factors of 0.0001 or less count as 1.0, so Scale
    /// 2, Space3DScale 0 and ScaleZ 0.5 give 1.
    /// </summary>
    private static (bool isAffine, double cz, (double x, double y) tl, (double x, double y) tr,
                    (double x, double y) bl, (double x, double y) br)
        AnalyzeStaticDataMosh3D(ClipRenderContext ctx, int w, int h)
        => AnalyzeStaticDataMosh3D(
            ctx.PositionX + ctx.Space3DPosX, -ctx.PositionY + ctx.Space3DPosZ, ctx.Space3DPosY,
            ctx.Scale * (ctx.Space3DScale > 0.0001 ? ctx.Space3DScale : 1.0)
                      * (ctx.ScaleZ > 0.0001 ? ctx.ScaleZ : 1.0),
            ctx.RotationX + ctx.Space3DRotationX, ctx.RotationY + ctx.Space3DRotationY,
            ctx.Rotation + ctx.RotationZ + ctx.Space3DRotationZ,
            ctx.CameraPosX, ctx.CameraPosY, ctx.CameraPosZ, ctx.CameraFov,
            ctx.CameraPitch, ctx.CameraYaw, ctx.CameraRoll, ctx.CameraAutoCenter,
            ctx.ScenePitch, ctx.SceneYaw,
            ctx.SceneRoll, ctx.CameraFocalLength,
            ctx.ScenePivotX, ctx.ScenePivotY, ctx.ScenePivotZ, w, h);

    /// <summary>
    /// The 4 output corners of the per-clip chain, projected through the clip rotation, the scene
    /// rotation around its pivot and the camera. Returns isAffine=false whenever any projected
    /// corner's wCam hits the 10px clamp. Corners are pixel positions in the output canvas;
    /// cz is the depth of the clip centre in front of the camera.
    /// </summary>
    private static (bool isAffine, double cz,
                    (double x, double y) tl, (double x, double y) tr,
                    (double x, double y) bl, (double x, double y) br)
        AnalyzeStaticDataMosh3D(
            double posX, double posYneg, double space3DPosZ, double scaleProduct,
            double rotationX, double rotationY, double rotationZAccum,
            double camX, double camY, double camZ, double camFov,
            double camPitch, double camYaw, double camRoll, bool camAutoCenter,
            double scenePitch, double sceneYaw,
            double sceneRoll, double camFocalLength,
            double pivotX, double pivotY, double pivotZ, int w, int h)
    {
        double cw = w, ch = h;
        // A non-positive or tiny scale falls back to 1.0, so a zero scale does not collapse the
        // corners onto one point.
        double s = scaleProduct > 0.0001 ? scaleProduct : 1.0;

        const double d2r = Math.PI / 180.0;
        double rxR = rotationX * d2r, ryR = rotationY * d2r, rzR = rotationZAccum * d2r;
        // The X and Z angles are negated before the clip matrix is built, and Y is not.
        double nx = -rxR, ny = +ryR, nz = -rzR;
        double cxR = Math.Cos(nx), sxR = Math.Sin(nx);
        double cyR = Math.Cos(ny), syR = Math.Sin(ny);
        double czR = Math.Cos(nz), szR = Math.Sin(nz);
        // Only the first two columns are kept because the projected corners lie in the clip's z =
        // 0 plane.
        double m00 = cyR * czR,                  m01 = -cyR * szR;
        double m10 = cxR * szR +  czR * sxR * syR, m11 = cxR * czR - sxR * syR * szR;
        double m20 = sxR * szR -  cxR * czR * syR, m21 = czR * sxR +  cxR * syR * szR;

        double spYawRad = sceneYaw * d2r;
        // Scene rotation uses yaw with negated pitch and roll. It rotates a point's offset from
        // the scene pivot.
        double spPitchRad = -scenePitch * d2r;
        double spRollRad = -sceneRoll * d2r;
        double spYawCos = Math.Cos(spYawRad), spYawSin = Math.Sin(spYawRad);
        double spPitchCos = Math.Cos(spPitchRad), spPitchSin = Math.Sin(spPitchRad);
        double spRollCos = Math.Cos(spRollRad), spRollSin = Math.Sin(spRollRad);
        double p00 = spYawCos * spRollCos + spYawSin * spPitchSin * spRollSin;
        double p01 = -spYawCos * spRollSin + spYawSin * spPitchSin * spRollCos;
        double p02 = spYawSin * spPitchCos;
        double p10 = spPitchCos * spRollSin;
        double p11 = spPitchCos * spRollCos;
        double p12 = -spPitchSin;
        double p20 = -spYawSin * spRollCos + spYawCos * spPitchSin * spRollSin;
        double p21 = spYawSin * spRollSin + spYawCos * spPitchSin * spRollCos;
        double p22 = spYawCos * spPitchCos;
        // The camera matrix uses the same sign pattern and is applied to the vector from the eye
        // to the point.
        double harmY = camYaw * d2r;
        double harmX = -camPitch * d2r;
        double harmZ = -camRoll * d2r;
        double harmYCos = Math.Cos(harmY), harmYSin = Math.Sin(harmY);
        double harmPCos = Math.Cos(harmX), harmPSin = Math.Sin(harmX);
        double harmRCos = Math.Cos(harmZ), harmRSin = Math.Sin(harmZ);
        double c00 = harmYCos * harmRCos + harmYSin * harmPSin * harmRSin;
        double c01 = harmPCos * harmRSin;
        double c02 = -harmYSin * harmRCos + harmYCos * harmPSin * harmRSin;
        double c10 = -harmYCos * harmRSin + harmYSin * harmPSin * harmRCos;
        double c11 = harmPCos * harmRCos;
        double c12 = harmYSin * harmRSin + harmYCos * harmPSin * harmRCos;
        double c20 = harmYSin * harmPCos;
        double c21 = -harmPSin;
        double c22 = harmYCos * harmPCos;

        // The eye depth comes from camY when it is set, otherwise from camZ, otherwise 800. For
        // example, camY 0 and camZ 1000 give 1000, so the eye sits 200 along z.
        double focalLength = Math.Abs(camY) > 0.001 ? camY :
                             (Math.Abs(camZ) > 0.001 ? camZ : 800.0);
        // camZ becomes a vertical eye offset only when camY has supplied the focal length.
        double comp = Math.Abs(camY) > 0.001 ? camZ : 0.0;
        // A focal length of 50 gives 1.0 and 100 doubles the screen offsets. A non-positive value
        // counts as 50.
        double projConstantScale = (camFocalLength > 0.0 ? camFocalLength : 50.0) / 50.0;

        (double x, double y, bool visible) Project(double lx, double ly)
        {
            // Order matters: scale, clip rotation, translation, scene rotation about the pivot,
            // eye offset, camera rotation, then perspective.
            double sx = s * lx;
            double sy = s * ly;
            double rx = m00 * sx + m01 * sy;
            double ry = m10 * sx + m11 * sy;
            double rz = m20 * sx + m21 * sy;
            // The scene rotation acts on the offset from the pivot, and the pivot is added back
            // afterwards.
            double dx = posX + rx - pivotX;
            double dy = posYneg + ry - pivotY;
            double dz = space3DPosZ + rz - pivotZ;
            double wx = pivotX + (p00 * dx + p01 * dy + p02 * dz);
            double wy = pivotY + (p10 * dx + p11 * dy + p12 * dz);
            double wz = pivotZ + (p20 * dx + p21 * dy + p22 * dz);
            double ex = wx - camX;
            double ey = wy - comp;
            double ez = wz - (focalLength - 800.0);
            double vx = c00 * ex + c01 * ey + c02 * ez;
            double vy = c10 * ex + c11 * ey + c12 * ez;
            double vz = c20 * ex + c21 * ey + c22 * ez;
            // With vz 0, wCam is 800 and persp is 1, while vz 400 gives persp 2. At vz 790, wCam
            // is 10, which fails the test, so persp becomes 0.001 and the corner is marked not
            // visible.
            double wCam = 800.0 - vz;
            double persp = wCam > 10.0 ? Math.Clamp(800.0 / wCam, 0.001, 8.0) : 0.001;
            // Offsets are measured from the canvas centre, and screen y is flipped so positive vy
            // moves up.
            return (cw / 2.0 + vx * persp * projConstantScale,
                    ch / 2.0 - vy * persp * projConstantScale,
                    wCam > 10.0);
        }

        double relX = posX - pivotX;
        double relY = posYneg - pivotY;
        double relZ = space3DPosZ - pivotZ;
        // Only the scene's third row is applied here, with no clip or camera rotation. With no
        // rotation and positions at 0 under the default eye, cz is 800.
        double centerZ = pivotZ + (p20 * relX + p21 * relY + p22 * relZ);
        double cz = focalLength - centerZ;

        double halfW = cw / 2.0, halfH = ch / 2.0;
        // Local y points up, so the top corners use +halfH.
        var topLeft = Project(-halfW, halfH);
        var topRight = Project(halfW, halfH);
        var bottomLeft = Project(-halfW, -halfH);
        var bottomRight = Project(halfW, -halfH);

        // A single corner at or behind the 10px depth limit makes the whole quad non-affine,
        // though all four positions are still returned.
        bool isAffine = topLeft.visible && topRight.visible && bottomLeft.visible && bottomRight.visible;
        return (isAffine, cz,
                (topLeft.x, topLeft.y), (topRight.x, topRight.y),
                (bottomLeft.x, bottomLeft.y), (bottomRight.x, bottomRight.y));
    }

    /// <summary>
    /// Up to six decimals in invariant culture with trailing zeros dropped: 0.5 becomes "0.5" and
    /// 1.0 becomes "1".
    /// </summary>
    private static string Inv(double value) => value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether <paramref name="effect"/> applies to <paramref name="target"/>: the target must sit on a
    /// higher track; an effect with child layers only reaches its listed children (or the given group).
    /// </summary>
    internal static bool EffectCoversLayer(TimelineClip effect, TimelineClip target, int targetTrackIndex, Guid? groupId)
    {
        // The target's track index must be strictly higher, so an effect never covers its own
        // track or any track below.
        if (targetTrackIndex <= effect.TrackIndex)
            return false;
        // A Space3D parent link to the effect is checked before any child-list restriction.
        if (target.Space3DParentId.HasValue && target.Space3DParentId.Value == effect.Id)
            return true;
        // A null or empty child list means the effect covers every higher track.
        if (effect.ChildLayerIds != null && effect.ChildLayerIds.Count > 0)
        {
            if (effect.ChildLayerIds.Contains(target.Id))
                return true;
            if (groupId.HasValue && effect.ChildLayerIds.Contains(groupId.Value))
                return true;
            return false;
        }
        return true;
    }

    internal static double DegreesToRadians(double degrees)
    {
        return degrees * Math.PI / 180.0;
    }

    /// <summary>Red channel offset of a colour-wheel pick (hue in degrees, amount in percent).</summary>
    internal static double WheelRedOffset(double hueDegrees, double amount)
    {
        // Amounts of 0.001 or less give no offset in any channel.
        if (amount <= 0.001)
            return 0.0;
        // An amount of 100 percent caps the offset at ±0.45, so hue 0 with amount 100 gives red
        // 0.45.
        return Math.Cos(DegreesToRadians(hueDegrees)) * (amount / 100.0) * 0.45;
    }

    /// <summary>Green channel offset of a colour-wheel pick (hue in degrees, amount in percent).</summary>
    internal static double WheelGreenOffset(double hueDegrees, double amount)
    {
        if (amount <= 0.001)
            return 0.0;
        // The phase shift is 2π/3, so hue 120 with amount 100 gives green 0.45 and red -0.225.
        return Math.Cos(DegreesToRadians(hueDegrees) - 2.0943951023931953) * (amount / 100.0) * 0.45;
    }

    /// <summary>Blue channel offset of a colour-wheel pick (hue in degrees, amount in percent).</summary>
    internal static double WheelBlueOffset(double hueDegrees, double amount)
    {
        if (amount <= 0.001)
            return 0.0;
        // The phase shift is 4π/3, the third of three equal steps around the wheel.
        return Math.Cos(DegreesToRadians(hueDegrees) - 4.1887902047863905) * (amount / 100.0) * 0.45;
    }

    /// <summary>
    /// Sealed record with value equality that pairs two clip contexts with their indices, the span
    /// in seconds and two transition names.
    /// </summary>
    private sealed record XfadePair(
        int AVis,
        int BVis,
        ClipRenderContext A,
        ClipRenderContext B,
        double SpanSec,
        string XfadeName,
        string TransitionKind);

    private sealed partial record OverlaySegment(
        ClipRenderContext Ctx,
        string Label,
        double StartRel,
        double EndRel,
        string OverlayPos,
        string BlendMode,
        double Opacity,
        string PadFullExpr,
        bool IsBridge);
}
