using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Views;

// Handlers of the events the 3D viewport (Space3DService) sends back: a layer picked, a layer
// moved with the gizmo, the camera moved. They write into the same inspector values the wheel
// shortcut writes, so the change reaches the clip through the inspector.
public partial class PreviewView
{
    private TimelineClip? FindClipById(string id) =>
        viewModel?.Timeline?.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id.ToString() == id);

    private void HandleLayerSelectedInViewport(string id)
    {
        if (FindClipById(id) is { } clip) viewModel!.Timeline!.SelectClip(clip);
    }

    /// <summary>
    /// The gizmo reports the layer's scene placement: X across, Y up (the clip's Space3D Z),
    /// Z into depth (the clip's Space3D Y), as MainViewModel lays the layers out.
    /// </summary>
    private void HandleGizmoTransformUpdate(string id, double posX, double posY, double posZ, double scaleX, double scaleY, double rotZ)
    {
        var clip = FindClipById(id);
        var inspector = viewModel?.Inspector;
        if (clip == null || inspector == null || !clip.IsSpace3D) return;
        if (inspector.TargetClip != clip) viewModel!.Timeline!.SelectClip(clip);
        if (inspector.TargetClip != clip) return;

        inspector.Space3DPosX = posX;
        inspector.Space3DPosZ = posY;
        inspector.Space3DPosY = posZ;
        inspector.Space3DScale = scaleX;
        inspector.Space3DRotationZ = rotZ;
    }

    private void HandleCameraViewUpdate(double posX, double posY, double posZ, double pitch, double yaw, double roll)
    {
        var inspector = viewModel?.Inspector;
        if (inspector?.TargetClip is not { IsAdjustmentClip: true }) return;

        inspector.CameraPosX = posX;
        inspector.CameraPosY = posY;
        inspector.CameraPosZ = posZ;
        inspector.CameraPitch = pitch;
        inspector.CameraYaw = yaw;
        inspector.CameraRoll = roll;
    }
}
