using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each [ObservableProperty] field makes CommunityToolkit.Mvvm generate a public property with
    /// the leading underscore dropped and the next letter capitalised, so this field is bound as
    /// IsCropSectionExpanded. The generated setter raises PropertyChanged only when the new value
    /// differs from the old one, so assigning the same value again sends no notice to the view.
    /// Views bind to the generated names, so renaming any of these fields also renames the property
    /// that bindings and other code refer to. The class has to stay partial for that generated code
    /// to join it.
    /// </summary>
    [ObservableProperty]
    private bool _isCropSectionExpanded;

    /// <summary>
    /// This starts at 1.0 and not at the double default of 0. Opacity is the one value in this
    /// block with a non-zero default. Nothing here clamps it to a range, so any limit has to come
    /// from the control that edits it or from the code that reads it.
    /// </summary>
    [ObservableProperty]
    private double _opacity = 1.0;

    /// <summary>
    /// The two flip flags are separate fields, so a clip can be flipped horizontally, vertically or
    /// both ways at once. Setting one never changes the other.
    /// </summary>
    [ObservableProperty]
    private bool _isFlippedHorizontally;

    /// <summary>
    /// This is independent of the horizontal flip above. Resetting a clip's orientation means
    /// clearing both flags.
    /// </summary>
    [ObservableProperty]
    private bool _isFlippedVertically;

    #region Clip Type Visibility Properties

    /// <summary>
    /// True when a Video Clip is selected in the timeline.
    /// Shows: Transform, Crop, Fill, Stroke, Filters, View buttons.
    /// </summary>
    [ObservableProperty]
    private bool _isVideoClipSelected;

    /// <summary>
    /// True when either a Video Clip or Motion Clip is selected.
    /// Combined flag for shared controls (Transform, Crop, Fill, Stroke, Filters, View buttons).
    /// </summary>
    [ObservableProperty]
    private bool _isVideoOrMotionClipSelected;

    /// <summary>
    /// True when an Audio Clip is selected in the timeline.
    /// Shows: Speed only.
    /// </summary>
    [ObservableProperty]
    private bool _isAudioClipSelected;

    /// <summary>
    /// True when a Text Clip is selected in the timeline.
    /// Shows: Transform, Opacity, Font, 3D (stacked).
    /// </summary>
    [ObservableProperty]
    private bool _isTextClipSelected;

    /// <summary>
    /// True when a text subclip within a clip is selected.
    /// Shows: Transform (for individual subclip movement within a text group).
    /// </summary>
    [ObservableProperty]
    private bool _hasTextSelection;

    /// <summary>
    /// Preview string for the selected text (e.g., "[Text] Hello world").
    /// </summary>
    [ObservableProperty]
    private string _selectedTextPreview = string.Empty;

    /// <summary>
    /// True when editing an individual text selection (FIND block).
    /// When false, editing the entire text clip.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingTextSelection;

    /// <summary>
    /// Scale of the selected text for Transform controls.
    /// </summary>
    [ObservableProperty]
    private double _selectedTextScale = 1.0;

    /// <summary>
    /// X offset of the selected text for Transform controls.
    /// </summary>
    [ObservableProperty]
    private double _selectedTextOffsetX = 0.0;

    /// <summary>
    /// Y offset of the selected text for Transform controls.
    /// </summary>
    [ObservableProperty]
    private double _selectedTextOffsetY = 0.0;

    /// <summary>
    /// Rotation of the selected text for Transform controls.
    /// </summary>
    [ObservableProperty]
    private double _selectedTextRotation = 0.0;

    /// <summary>
    /// True when a Shape Clip is selected in the timeline.
    /// Shows: Transform, Opacity, Fill, Stroke.
    /// </summary>
    [ObservableProperty]
    private bool _isShapeClipSelected;

    /// <summary>
    /// True when a Graphic Clip is selected in the timeline.
    /// Shows: Transform, Opacity, Fill, Stroke.
    /// </summary>
    [ObservableProperty]
    private bool _isGraphicSelected;

    /// <summary>
    /// True when no Graphic/Clip is selected.
    /// Shows: Clip Color.
    /// </summary>
    [ObservableProperty]
    private bool _isNoGraphicSelected;

    /// <summary>
    /// True when any clip is selected on any track.
    /// </summary>
    [ObservableProperty]
    private bool _hasSelectedClip;

    #endregion

    #region Tab Visibility Properties

    /// <summary>
    /// Controls visibility of the Transform section.
    /// Visible: Video, Motion, Text, Shape clips.
    /// </summary>
    [ObservableProperty]
    private bool _isTransformTabVisible;

    /// <summary>
    /// Controls visibility of the Video Effects section.
    /// Visible: Video clips only.
    /// </summary>
    [ObservableProperty]
    private bool _isEffectsTabVisible;
    
    /// <summary>
    /// Controls visibility of the Motion Effects section.
    /// Visible: Motion clips only.
    /// </summary>
    [ObservableProperty]
    private bool _isMotionEffectsTabVisible;

    /// <summary>
    /// Controls visibility of the Audio effects section.
    /// Visible: Audio clips only.
    /// </summary>
    [ObservableProperty]
    private bool _isAudioTabVisible;

    /// <summary>
    /// Controls visibility of the Color Clip section.
    /// Visible: Color clips.
    /// </summary>
    [ObservableProperty]
    private bool _isColorTabVisible;

    /// <summary>
    /// Controls visibility of the Graphics section.
    /// Visible: Graphics clips.
    /// </summary>
    [ObservableProperty]
    private bool _isGraphicsTabVisible;

    /// <summary>
    /// Controls visibility of the Text properties section.
    /// Visible: Text clips.
    /// </summary>
    [ObservableProperty]
    private bool _isTextTabVisible;

    /// <summary>
    /// Controls visibility of the Shape properties section.
    /// Visible: Shape clips.
    /// </summary>
    [ObservableProperty]
    private bool _isShapeTabVisible;

    /// <summary>
    /// Controls visibility of the Transitions section.
    /// Visible: Video, Motion clips.
    /// </summary>
    [ObservableProperty]
    private bool _isTransitionsTabVisible;

    /// <summary>
    /// Controls visibility of the Preset tab.
    /// </summary>
    [ObservableProperty]
    private bool _isMotionPresetsTabVisible;

    /// <summary>
    /// Controls visibility of the 3D tab.
    /// Visible: Video, Motion, Text or Shape clips.
    /// </summary>
    [ObservableProperty]
    private bool _isSpace3DTabVisible;

    /// <summary>
    /// Controls global 3D enabled state.
    /// </summary>
    [ObservableProperty]
    private bool _isSpace3D;

    /// <summary>
    /// Controls Camera setting: Position X.
    /// </summary>    
    [ObservableProperty]
    private double _cameraPosX = 0.0;

    /// <summary>
    /// Controls Camera setting: Position X Range Limit X.
    /// </summary>    
    [ObservableProperty]
    private double _cameraPosXRangeLimit = 10000.0;

    /// <summary>
    /// Controls Camera setting: Position Y.
    /// </summary>   
    [ObservableProperty]
    private double _cameraPosY = 0.0;

    /// <summary>
    /// Controls Camera setting: Position Y Range Limit X.
    /// </summary>  
    [ObservableProperty]
    private double _cameraPosYRangeLimit = 10000.0;

    /// <summary>
    /// Controls Camera setting: Position Z.
    /// </summary>
    [ObservableProperty]
    private double _cameraPosZ = 100.0;

    #endregion
}
