/*
 * Points a media item at a new file as an undoable step. It keeps the old path, file name, proxy
 * settings, pixel format and bit depth so undo can put them all back. Execute cancels the item's
 * proxy work first. Both directions go through ApplyState, which starts a waveform build for items
 * with audio and then refreshes the pool.
 */
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public class RelinkMediaAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly MediaItem _item;
    private readonly string _oldPath;
    private readonly string _oldFileName;
    private readonly string _oldProxyPath;
    private readonly bool _oldProxyActive;
    private readonly bool _oldProxySuppressed;
    private readonly bool _oldProxyDisabled;
    private readonly string _oldPixelFormat;
    private readonly int _oldBitDepth;
    private readonly string _newPath;
    private readonly string _newFileName;
    private readonly string _description;

    public string Description => _description;

    public RelinkMediaAction(
        MediaPoolViewModel pool,
        MediaItem item,
        string oldPath,
        string oldFileName,
        string oldProxyPath,
        bool oldProxyActive,
        bool oldProxySuppressed,
        bool oldProxyDisabled,
        string oldPixelFormat,
        int oldBitDepth,
        string newPath,
        string newFileName)
    {
        _pool = pool;
        _item = item;
        _oldPath = oldPath;
        _oldFileName = oldFileName;
        _oldProxyPath = oldProxyPath;
        _oldProxyActive = oldProxyActive;
        _oldProxySuppressed = oldProxySuppressed;
        _oldProxyDisabled = oldProxyDisabled;
        _oldPixelFormat = oldPixelFormat;
        _oldBitDepth = oldBitDepth;
        _newPath = newPath;
        _newFileName = newFileName;
        _description = $"Medienpfad ersetzen: \"{_newFileName}\"";
    }

    public void Execute()
    {
        // The relink itself and its redo: the old file's proxy job stops, and its proxy and format
        // data are cleared with the path.
        ProxyService.CancelProxy(_item);
        // After this call the item has a null proxy path, all three proxy flags false, an empty
        // pixel format and bit depth 0.
        ApplyState(_newPath, _newFileName, null!, false, false, false, string.Empty, 0);
    }

    public void Undo()
    {
        // Undo neither cancels nor restarts proxy work; it restores only the recorded fields.
        ApplyState(_oldPath, _oldFileName, _oldProxyPath, _oldProxyActive, _oldProxySuppressed, _oldProxyDisabled, _oldPixelFormat, _oldBitDepth);
    }

    private void ApplyState(string path, string fileName, string proxyPath, bool proxyActive, bool proxySuppressed, bool proxyDisabled, string pixelFormat, int bitDepth)
    {
        _item.FilePath = path;
        _item.FileName = fileName;
        _item.ProxyFilePath = proxyPath;
        _item.IsProxyActive = proxyActive;
        _item.ProxySuppressed = proxySuppressed;
        _item.ProxyDisabled = proxyDisabled;
        _item.PixelFormat = pixelFormat;
        _item.BitDepth = bitDepth;
        // Peaks are keyed by path: the path's own peaks replace the others, and clips follow.
        if (_item.Type == MediaType.Audio || _item.HasAudioStream)
            _ = System.Threading.Tasks.Task.Run(() => MediaWaveformService.EnsureWaveformAsync(_item));
        // The refresh does not wait for the waveform task, which runs in the background and whose
        // result is discarded here.
        _pool.RefreshAfterMediaPoolMutation();
    }
}
