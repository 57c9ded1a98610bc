// Stand-in for Edge WebView2's WinForms control (Windows only): shows the frames headless chromium
// paints for the page, keeps the page's viewport at the control's size and passes the mouse and keys on.
namespace Microsoft.Web.WebView2.WinForms;

using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

public class WebView2 : Control
{
    Color _bg = Color.White;
    Bitmap _frame;   // the page's latest frame; touched on the window's thread only

    public WebView2() => SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint |
        ControlStyles.AllPaintingInWmPaint, true);

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => _bg;
        set
        {
            _bg = value;
            Invalidate();
            Send("Emulation.setDefaultBackgroundColorOverride", new() { ["color"] = new JsonObject
                { ["r"] = value.R, ["g"] = value.G, ["b"] = value.B, ["a"] = value.A / 255.0 } });
        }
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        var w = await CoreWebView2.CreateAsync(environment ?? await CoreWebView2Environment.CreateAsync());
        // Acked once shown, so chromium sends frames no faster than the window paints them.
        w.Frame = (jpeg, ack) => w.Ui(() =>
        {
            _frame?.Dispose();
            _frame = new Bitmap(new MemoryStream(jpeg));
            Invalidate();
            Send("Page.screencastFrameAck", new() { ["sessionId"] = ack });
        });
        CoreWebView2 = w;
        DefaultBackgroundColor = _bg;
        Viewport();
        await w.Call("Page.startScreencast", new() { ["format"] = "jpeg", ["quality"] = 85 });
    }

    void Send(string method, JsonObject args) => CoreWebView2?.Call(method, args);

    void Viewport() => Send("Emulation.setDeviceMetricsOverride", new()
        { ["width"] = Math.Max(1, Width), ["height"] = Math.Max(1, Height), ["deviceScaleFactor"] = 1, ["mobile"] = false });

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Viewport();
    }

    // Painted whole in OnPaint: a frame over a cleared background would flicker, and Mono's
    // OptimizedDoubleBuffer shows nothing drawn this way.
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_frame?.Size != Size) e.Graphics.Clear(_bg);
        if (_frame != null) e.Graphics.DrawImageUnscaled(_frame, 0, 0);
    }

    static int Mods() => ((ModifierKeys & Keys.Alt) != 0 ? 1 : 0) | ((ModifierKeys & Keys.Control) != 0 ? 2 : 0) |
        ((ModifierKeys & Keys.Shift) != 0 ? 8 : 0);

    void Mouse(string type, MouseEventArgs e) => Send("Input.dispatchMouseEvent", new()
    {
        ["type"] = type, ["x"] = e.X, ["y"] = e.Y, ["modifiers"] = Mods(), ["clickCount"] = Math.Max(1, e.Clicks),
        ["button"] = e.Button switch { MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle", _ => "none" },
        ["deltaX"] = 0, ["deltaY"] = -e.Delta
    });

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        Mouse("mousePressed", e);
    }

    protected override void OnMouseUp(MouseEventArgs e) => Mouse("mouseReleased", e);
    protected override void OnMouseMove(MouseEventArgs e) => Mouse("mouseMoved", e);
    protected override void OnMouseWheel(MouseEventArgs e) => Mouse("mouseWheel", e);

    // Every key is the page's, Tab and the arrows too.
    protected override bool IsInputKey(Keys keyData) => true;

    void Key(string type, KeyEventArgs e) => Send("Input.dispatchKeyEvent", new()
    {
        ["type"] = type, ["windowsVirtualKeyCode"] = e.KeyValue, ["modifiers"] = Mods(),
        ["key"] = e.KeyCode switch
        {
            Keys.Return => "Enter", Keys.Back => "Backspace", Keys.Space => " ", Keys.Next => "PageDown", Keys.Prior => "PageUp",
            Keys.Left or Keys.Right or Keys.Up or Keys.Down => "Arrow" + e.KeyCode, _ => e.KeyCode.ToString()
        }
    });

    protected override void OnKeyDown(KeyEventArgs e) => Key("rawKeyDown", e);
    protected override void OnKeyUp(KeyEventArgs e) => Key("keyUp", e);

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Text is typed as text; Enter as the character that submits a form.
        if (e.KeyChar >= ' ') Send("Input.insertText", new() { ["text"] = e.KeyChar.ToString() });
        else if (e.KeyChar == '\r') Send("Input.dispatchKeyEvent", new() { ["type"] = "char", ["text"] = "\r" });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Environment.Cdp.Kill();
        base.Dispose(disposing);
    }
}
