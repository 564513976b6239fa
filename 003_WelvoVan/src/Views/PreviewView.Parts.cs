using System.Windows.Controls;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

// The code-behind reaches several parts of PreviewView.xaml, and its view model and presenter,
// under more than one name; these are the other names of the same objects.
public partial class PreviewView
{
    private PreviewViewModel? viewModel;
    private PreviewViewModel? _viewModel => viewModel;
    private PreviewViewModel? _vm => viewModel;
    private PreviewViewModel? mainViewModel => viewModel;
    private NativeFramePresenter NativePresenter => _nativePresenter;
    private NativeFramePresenter _nativeHost => _nativePresenter;
    private ScrollViewer previewScrollViewer => _previewScrollViewer;
    private Viewbox PreviewViewbox => _previewViewbox;
    private Grid previewSurfaceHost => _previewSurface;
    private ContentPresenter PART_GraphicSlot0 => VisualLayer1GraphicHost;
    private ContentPresenter PART_GraphicSlot1 => VisualLayer2GraphicHost;
    private ContentPresenter PART_GraphicSlot2 => VisualLayer3GraphicHost;
    private ContentPresenter PART_GraphicSlot3 => VisualLayer4GraphicHost;
    private ContentPresenter PART_GraphicSlot4 => VisualLayer5GraphicHost;
    private ContentPresenter PART_GraphicSlot5 => VisualLayer6GraphicHost;
    private ContentPresenter PART_GraphicSlot6 => VisualLayer7GraphicHost;
    private ContentPresenter PART_GraphicSlot7 => VisualLayer8GraphicHost;
    private ContentPresenter PART_GraphicSlot8 => VisualLayer9GraphicHost;
    private ContentPresenter PART_GraphicSlot9 => VisualLayer10GraphicHost;
}
