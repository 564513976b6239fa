// Space3DService hosts the 3D viewport page in WebView2 and talks to it by JSON messages.
// The page below (Space3DPage) is a renderer stand-in: a plain 2D canvas page shipped with
// the main code, not the 3D scene engine. It draws each layer flat at its position, scale,
// rotation and opacity, answers captures with a PNG of its canvas and reports each drawn frame
// and clicked layer. The README names it.
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WelvoVan.Services;

public sealed class Space3DService
{
    /// <summary>
    /// Virtual host that never goes to the network: InitializeAsync filters every request under it,
    /// and CreateResponse answers from memory or from local disk.
    /// </summary>
    private const string HostName = "space3d.welvovan";
    private const string PageUri = "https://" + HostName + "/index.html";
    /// <summary>
    /// URIs under this prefix carry one escaped local file path; ConvertFilePathToVirtualUri builds
    /// them and CreateResponse unescapes them back to the path.
    /// </summary>
    private const string MediaPrefix = "https://" + HostName + "/media/";
    /// <summary>
    /// Camel case turns PascalCase message properties such as RequestId and CanvasW into requestId
    /// and canvasW, the names the page script reads; the anonymous messages already use lower-case
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static Space3DService Instance { get; } = new Space3DService();

    /// <summary>Set by the preview: starts the viewport on demand (export of 3D clips).</summary>
    public static Func<Task>? EnsureInitializedFunc { get; set; }

    private WebView2? _webView;
    /// <summary>
    /// Counts frameRendered messages from the page. It is read and bumped with Interlocked because
    /// OnMessage and an export loop waiting in WaitForNextFrameAsync can run on different threads.
    /// </summary>
    private long _framesRendered;
    /// <summary>
    /// Number of open capture scopes: capture mode is posted on when it goes from 0 to 1 and off
    /// when it returns to 0.
    /// </summary>
    private int _captureScopes;
    /// <summary>
    /// Capture requests waiting for their captureResult, keyed by request id; locked on itself
    /// because CaptureFrameAsync and OnMessage reach it from different threads.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<string>> _pendingCaptures = new();

    public bool IsReady { get; private set; }

    public event Action<string, double, double, double, double, double, double>? LayerGizmoTransformed;
    public event Action<string>? LayerSelectedInViewport;
    public event Action<string, int, bool>? WheelShortcutReceived;
    public event Action<double, double, double, double, double, double>? CameraViewTransformed;
    public event Action<double>? FrameRendered;

    /// <summary>Media files reach the page under the page's own origin, so captures are not tainted.</summary>
    public static string ConvertFilePathToVirtualUri(string filePath) =>
        string.IsNullOrEmpty(filePath) ? string.Empty : MediaPrefix + Uri.EscapeDataString(filePath);

    /// <summary>
    /// Needs the UI thread and the hosting Border. The request and message handlers are attached
    /// before Navigate, so the page request itself is served by CreateResponse. IsReady takes the
    /// navigation's success, so after a failed load Post sends nothing.
    /// </summary>
    public async Task InitializeAsync(Border host)
    {
        if (IsReady) return;
        var webView = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };
        host.Child = webView;
        await webView.EnsureCoreWebView2Async();
        var core = webView.CoreWebView2;
        core.AddWebResourceRequestedFilter("https://" + HostName + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (s, e) => e.Response = CreateResponse(core.Environment, e.Request.Uri);
        core.WebMessageReceived += (s, e) => OnMessage(e.WebMessageAsJson);
        var loaded = new TaskCompletionSource<bool>();
        core.NavigationCompleted += (s, e) => loaded.TrySetResult(e.IsSuccess);
        core.Navigate(PageUri);
        _webView = webView;
        IsReady = await loaded.Task;
    }

    /// <summary>
    /// Marshals EnsureInitializedFunc onto the application dispatcher and waits at most timeoutMs;
    /// the initialization is not cancelled on timeout, and the answer is whatever IsReady is at
    /// that moment. Without a registered initializer it returns false at once.
    /// </summary>
    public async Task<bool> EnsureReadyAsync(int timeoutMs)
    {
        if (IsReady) return true;
        var init = EnsureInitializedFunc;
        if (init is null) return false;
        var run = System.Windows.Application.Current.Dispatcher.InvokeAsync(init).Task.Unwrap();
        await Task.WhenAny(run, Task.Delay(timeoutMs));
        return IsReady;
    }

    public void SetViewMode(string mode) => Post(new Space3DViewModeMessage { Mode = mode });

    public void ResetCameraToFront() => Post(new Space3DResetCameraMessage());

    /// <summary>Sends the scene of one instant; returns the frame count before it, for <see cref="WaitForNextFrameAsync"/>.</summary>
    public long Update3DFrame(TimeSpan time, Camera3DData camera, List<Layer3DData> layers, int canvasWidth, int canvasHeight, bool isAdjustmentClip)
    {
        // The count is read before posting, so any frame reported after this call counts as new:
        // if this returns 41, WaitForNextFrameAsync(41) waits until the counter reaches 42.
        long before = Interlocked.Read(ref _framesRendered);
        Post(new { type = "update", time = time.TotalSeconds, camera, layers, canvasW = canvasWidth, canvasH = canvasHeight, isAdjustmentClip });
        return before;
    }

    public async Task<bool> WaitForNextFrameAsync(long frameBefore, int timeoutMs)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 10 ms. The page reports a frame only when no layer's media is seeking or
        // still loading video, so false after timeoutMs can mean that media never became ready.
        while (Interlocked.Read(ref _framesRendered) <= frameBefore)
        {
            if (sw.ElapsedMilliseconds >= timeoutMs) return false;
            await Task.Delay(10);
        }
        return true;
    }

    /// <summary>PNG data URI of the page canvas at the given size, or an empty string on timeout.</summary>
    public async Task<string> CaptureFrameAsync(int frameIndex, int canvasWidth, int canvasHeight, int timeoutMs)
    {
        var message = new Space3DCaptureMessage { FrameIndex = frameIndex, RequestId = Guid.NewGuid().ToString("N"), CanvasW = canvasWidth, CanvasH = canvasHeight };
        // Asynchronous continuations keep the awaiting caller from running inline on the thread
        // that calls TrySetResult inside OnMessage.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before Post so that a fast reply cannot arrive before its id is known.
        lock (_pendingCaptures) _pendingCaptures[message.RequestId] = tcs;
        Post(message);
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
        // Removed both on success and on timeout; a reply arriving later finds no entry and is
        // dropped in OnMessage.
        lock (_pendingCaptures) _pendingCaptures.Remove(message.RequestId);
        // Result is read only when WhenAny returned the completion task itself, so it does not
        // block.
        return done == tcs.Task ? tcs.Task.Result : string.Empty;
    }

    /// <summary>While a scope is open the page draws for capture only (no selection chrome).</summary>
    public IDisposable BeginCaptureScope()
    {
        // Only the first of nested scopes posts capture mode on; the matching off comes from
        // whichever scope is disposed last.
        if (Interlocked.Increment(ref _captureScopes) == 1) Post(new { type = "captureMode", on = true });
        return new CaptureScope(this);
    }

    public void Shutdown()
    {
        // IsReady is cleared first so Post drops every later message. The WebView is disposed
        // through its own dispatcher because the WPF control belongs to the thread that created
        // it.
        IsReady = false;
        var webView = _webView;
        _webView = null;
        webView?.Dispatcher.Invoke(webView.Dispose);
    }

    private sealed class CaptureScope(Space3DService owner) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Exchange makes a repeated Dispose count once; capture mode is turned off only when
            // the shared count falls back to zero.
            if (Interlocked.Exchange(ref _disposed, 1) == 0 && Interlocked.Decrement(ref owner._captureScopes) == 0)
                owner.Post(new { type = "captureMode", on = false });
        }
    }

    private void Post(object message)
    {
        // The field is copied to a local so a concurrent Shutdown cannot null it between the check
        // and the use. Serializing by runtime type keeps the properties of anonymous objects, and
        // the post is queued on the WebView's dispatcher, so callers on any thread return without
        // waiting.
        var webView = _webView;
        if (webView is null || !IsReady) return;
        string json = JsonSerializer.Serialize(message, message.GetType(), JsonOptions);
        webView.Dispatcher.InvokeAsync(() => webView.CoreWebView2?.PostWebMessageAsJson(json));
    }

    private void OnMessage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var m = doc.RootElement;
        // A missing number reads as 0 and a missing string as empty, so a partial message still
        // raises its event with those defaults; a message without a known type matches no case and
        // is ignored.
        double D(string name) => m.TryGetProperty(name, out var v) ? v.GetDouble() : 0;
        string S(string name) => m.TryGetProperty(name, out var v) ? v.GetString() ?? string.Empty : string.Empty;
        switch (S("type"))
        {
            case "frameRendered":
                Interlocked.Increment(ref _framesRendered);
                FrameRendered?.Invoke(D("time"));
                break;
            case "captureResult":
                TaskCompletionSource<string>? tcs;
                // Only the lookup is locked; completion happens outside the lock. A reply whose id
                // was already removed after a timeout finds null and does nothing.
                lock (_pendingCaptures) _pendingCaptures.TryGetValue(S("requestId"), out tcs);
                tcs?.TrySetResult(S("data"));
                break;
            case "layerSelected":
                LayerSelectedInViewport?.Invoke(S("id"));
                break;
            case "layerTransformed":
                LayerGizmoTransformed?.Invoke(S("id"), D("posX"), D("posY"), D("posZ"), D("scaleX"), D("scaleY"), D("rotZ"));
                break;
            case "cameraTransformed":
                CameraViewTransformed?.Invoke(D("posX"), D("posY"), D("posZ"), D("pitch"), D("yaw"), D("roll"));
                break;
            case "wheel":
                // The page sends delta as 1 for a wheel turned up and -1 for down, the axis letter
                // from the Ctrl and Shift combination, and isFine from Alt.
                WheelShortcutReceived?.Invoke(S("axis"), (int)D("delta"), m.TryGetProperty("isFine", out var f) && f.GetBoolean());
                break;
        }
    }

    private static CoreWebView2WebResourceResponse CreateResponse(CoreWebView2Environment env, string uri)
    {
        if (uri.StartsWith(MediaPrefix, StringComparison.Ordinal))
        {
            // The rest of the URI is unescaped back into a local path and streamed with a
            // permissive CORS header; a missing file gets 404. Every other URI under the host,
            // index.html included, gets the embedded page.
            string path = Uri.UnescapeDataString(uri[MediaPrefix.Length..]);
            if (File.Exists(path))
                return env.CreateWebResourceResponse(File.OpenRead(path), 200, "OK", "Access-Control-Allow-Origin: *");
            return env.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
        }
        var page = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Space3DPage.Html));
        return env.CreateWebResourceResponse(page, 200, "OK", "Content-Type: text/html; charset=utf-8");
    }
}

/// <summary>The viewport page: a renderer stand-in (a flat 2D canvas), see the top of this file.</summary>
internal static class Space3DPage
{
    /// <summary>
    /// Layers are drawn from the largest depthZ to the smallest, so nearer ones paint over farther
    /// ones. Each is zoomed by focal / (camera distance + depthZ), with the divisor floored at 1:
    /// at 68 degrees on a 1080-high canvas focal is about 800, so with the camera at 800 a layer at
    /// depthZ 800 gets zoom about 0.5. A click tests layers nearest first against their scaled
    /// rectangles.
    /// </summary>
    public const string Html = """
<!DOCTYPE html>
<!-- Renderer stand-in for the 3D viewport: draws the layers flat on a 2D canvas. -->
<html><head><meta charset="utf-8"><style>html,body{margin:0;height:100%;background:transparent;overflow:hidden}canvas{width:100%;height:100%}</style></head>
<body><canvas id="c"></canvas><script>
const cv = document.getElementById('c'), g = cv.getContext('2d'), media = {};
let scene = null, captureMode = false;
const post = m => chrome.webview.postMessage(m);
function source(l) {
  if (!l.sourceUri) return null;
  let el = media[l.sourceUri];
  if (!el) {
    el = l.type === 'video' ? document.createElement('video') : new Image();
    el.src = l.sourceUri; el.muted = true; el.onload = el.onloadeddata = () => scene && draw();
    media[l.sourceUri] = el;
  }
  if (l.type === 'video' && !el.seeking && Math.abs(el.currentTime - l.videoOffset) > 0.02) { el.currentTime = l.videoOffset; el.onseeked = () => draw(); }
  return el;
}
const focal = cam => cv.height / 2 / Math.tan((cam.fov || 68) * Math.PI / 360);
function draw() {
  const s = scene; cv.width = s.canvasW || 1920; cv.height = s.canvasH || 1080;
  g.clearRect(0, 0, cv.width, cv.height);
  // The camera's Y is its distance and its Z the height; a layer's PosY points up. A pinhole of the
  // camera's field of view: 800 away at 68 degrees fills a 1080-high canvas (scale 1).
  const cam = s.camera || { posX: 0, posY: 800, posZ: 0 }, f = focal(cam);
  const layers = [...s.layers].sort((a, b) => b.depthZ - a.depthZ);
  for (const l of layers) {
    const zoom = f / Math.max(1, (cam.posY || 800) + l.depthZ);
    g.save(); g.globalAlpha = l.opacity;
    g.translate(cv.width / 2 + (l.posX - cam.posX) * zoom, cv.height / 2 - (l.posY - cam.posZ) * zoom);
    g.rotate(l.rotZ * Math.PI / 180); g.scale(l.scale * zoom, l.scale * zoom);
    const w = l.width, h = l.height, el = source(l);
    if (l.isGraphic && l.textContent) {
      g.fillStyle = l.fontColor || '#fff'; g.textAlign = 'center'; g.textBaseline = 'middle';
      g.font = (l.isItalic ? 'italic ' : '') + (l.isBold ? 'bold ' : '') + l.fontSize + 'px ' + (l.fontFamily || 'sans-serif');
      g.fillText(l.textContent, 0, 0);
    } else if (l.isGraphic) { g.fillStyle = l.shapeFillColor || '#808080'; g.fillRect(-w / 2, -h / 2, w, h); }
    else if (el && (el.naturalWidth || el.videoWidth)) g.drawImage(el, -w / 2, -h / 2, w, h);
    if (l.isSelected && !captureMode) { g.strokeStyle = '#3af'; g.lineWidth = 4; g.strokeRect(-w / 2, -h / 2, w, h); }
    g.restore();
  }
  if (!s.layers.some(l => { const m = media[l.sourceUri]; return m && (m.seeking || (m.tagName === 'VIDEO' && m.readyState < 2 && !m.error)); })) post({ type: 'frameRendered', time: s.time });
}
chrome.webview.addEventListener('message', e => {
  const m = e.data;
  if (m.type === 'update') { scene = m; draw(); }
  else if (m.type === 'captureMode') captureMode = m.on;
  else if (m.type === 'capture') {
    if (scene) draw();
    const out = document.createElement('canvas'); out.width = m.canvasW; out.height = m.canvasH;
    out.getContext('2d').drawImage(cv, 0, 0, m.canvasW, m.canvasH);
    post({ type: 'captureResult', requestId: m.requestId, data: out.toDataURL('image/png') });
  }
});
cv.addEventListener('click', e => {
  if (!scene) return;
  const r = cv.getBoundingClientRect(), x = (e.clientX - r.left) * cv.width / r.width - cv.width / 2, y = (e.clientY - r.top) * cv.height / r.height - cv.height / 2;
  const cam = scene.camera || { posX: 0, posY: 800, posZ: 0 }, k = l => focal(cam) / Math.max(1, (cam.posY || 800) + l.depthZ);
  const hit = [...scene.layers].sort((a, b) => a.depthZ - b.depthZ).find(l => Math.abs(x / k(l) - (l.posX - cam.posX)) <= l.width * l.scale / 2 && Math.abs(-y / k(l) - (l.posY - cam.posZ)) <= l.height * l.scale / 2);
  if (hit) post({ type: 'layerSelected', id: hit.id });
});
// The wheel over the page never reaches the WPF host, so the page reports it as the host's wheel shortcut would.
cv.addEventListener('wheel', e => {
  e.preventDefault();
  post({ type: 'wheel', axis: e.ctrlKey && e.shiftKey ? 'R' : e.ctrlKey ? 'X' : e.shiftKey ? 'Z' : 'Y', delta: (e.deltaY || e.deltaX) < 0 ? 1 : -1, isFine: e.altKey });
}, { passive: false });
</script></body></html>
""";
}
