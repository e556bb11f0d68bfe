/*
 * Shows the remote screen image bound to the controller's Frame and forwards mouse and keyboard
 * input to the controller as normalized positions and virtual-key codes, but only while CanSend
 * holds. BeginDraw switches to a drawing mode in which a left-button drag on the overlay canvas
 * draws a rubber-band rectangle, reported through RegionDrawn as fractions of the overlay size, or
 * through DrawCancelled. ShowRegions stores boxes in the same fractional form, and DrawRegions
 * rescales them whenever the overlay, which follows the image's size, is resized. Keys sent as
 * down are tracked so they can be released on focus loss, on a controller change, or when drawing
 * starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Shared;

namespace Viewer;

/// <summary>Uzak ekranı gösteren, girdilerini (fare + klavye) ileten panel.</summary>
public partial class SessionView : UserControl
{
    private SessionController? _controller;
    /// <summary>
    /// Set when a Ctrl+V key-down was consumed by a clipboard paste, so the matching V key-up is
    /// consumed as well instead of reaching the remote on its own.
    /// </summary>
    private bool _swallowedV; // Kontrol+V ile uzağa yapıştırma yapıldı
    /// <summary>
    /// While true, CanSend is false and HandleKey only looks for Escape.
    /// </summary>
    private bool _drawing;    // dikdörtgen çizim kipi
    /// <summary>
    /// Drag start in overlay coordinates; only meaningful while _drawRect is not null.
    /// </summary>
    private Point _drawStart;
    /// <summary>
    /// The rectangle shown during a drag; it has no "region" tag, so DrawRegions leaves it alone.
    /// </summary>
    private Rectangle? _drawRect;

    public SessionView()
    {
        InitializeComponent();

        // Bölge kutularını gösteren tuval, uzak ekran görüntüsünün tam üzerine oturtulur
        Overlay.SizeChanged += (_, _) => DrawRegions();
        RemoteScreenImage.SizeChanged += (_, _) =>
        {
            // Resizing the overlay raises its SizeChanged event, which redraws the region boxes at
            // the new scale.
            Overlay.Width = RemoteScreenImage.ActualWidth;
            Overlay.Height = RemoteScreenImage.ActualHeight;
        };
    }

    public SessionController? Controller
    {
        get => _controller;
        set
        {
            // Assigning the same controller again returns early, so the handler is not subscribed
            // twice and held keys are not released.
            if (ReferenceEquals(_controller, value)) return;

            // This runs before _controller is replaced, so the key-up messages go to the old
            // controller.
            ReleasePressedKeys(); // önceki denetleyiciye asılı kalmasınlar

            if (_controller is not null)
                _controller.PropertyChanged -= Controller_PropertyChanged;

            _controller = value;

            if (value is not null)
                value.PropertyChanged += Controller_PropertyChanged;

            // Yeni ekranda ilk konum gönderimi her durumda yapılsın
            _lastMouseX = 65535;
            _lastMouseY = 65535;

            if (value is null)
            {
                // Clearing the binding and then the Source keeps the last frame of the old session
                // off the screen.
                BindingOperations.ClearBinding(RemoteScreenImage, Image.SourceProperty);
                RemoteScreenImage.Source = null;
            }
            else
            {
                // Binding to Frame makes each new frame from the controller update the image
                // without further code here.
                RemoteScreenImage.SetBinding(Image.SourceProperty,
                    new Binding(nameof(SessionController.Frame)) { Source = value });
            }

            UpdateWaitingText();
        }
    }

    /// <summary>
    /// Only Frame changes are handled; CanSend reads CanControl and IsClosed directly on each input
    /// event, so it needs no notification.
    /// </summary>
    private void Controller_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SessionController.Frame))
            UpdateWaitingText();
    }

    private void UpdateWaitingText() =>
        WaitingText.Visibility = _controller?.Frame is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Every input handler checks this before it sends anything.
    /// </summary>
    private bool CanSend => _controller is { CanControl: true, IsClosed: false } && !_drawing;

    /// <summary>Kullanıcı ekranda bir dikdörtgen çizdi (normalize, sol üst + boyut).</summary>
    public event Action<Rect>? RegionDrawn;

    /// <summary>Çizim iptal edildi (Esc veya çok küçük dikdörtgen).</summary>
    public event Action? DrawCancelled;

    /// <summary>Çizim kipine geçer: fare artık uzağa gitmez, ipucu gösterilir.</summary>
    public void BeginDraw(string hint)
    {
        DrawHintText.Text = hint;
        // Keys are released first because key events are swallowed while drawing, so a key held
        // now would never get its key-up.
        ReleasePressedKeys();
        _drawing = true;
        // The overlay then takes the mouse instead of the image beneath it.
        Overlay.IsHitTestVisible = true;
        DrawHint.Visibility = Visibility.Visible;
        // Focus goes to the remote area so Escape reaches HandleKey.
        RemoteArea.Focus();
    }

    private void EndDraw()
    {
        _drawing = false;
        Overlay.IsHitTestVisible = false;
        DrawHint.Visibility = Visibility.Collapsed;
        if (_drawRect is not null)
        {
            Overlay.Children.Remove(_drawRect);
            _drawRect = null;
        }

        // Releases the capture taken in Overlay_MouseLeftButtonDown, including when Escape ends
        // the drag midway.
        if (Overlay.IsMouseCaptured)
            Overlay.ReleaseMouseCapture();
    }

    /// <summary>
    /// Each rectangle is in fractions (0 to 1) of the overlay size, kept so the boxes can be
    /// redrawn after a resize.
    /// </summary>
    private IReadOnlyList<(Rect Rect, string Name)> _regions = [];

    /// <summary>Verilen bölge kutularını, adlarıyla birlikte uzak ekran üzerine çizer.</summary>
    public void ShowRegions(IReadOnlyList<(Rect Rect, string Name)> regions)
    {
        // A null argument becomes an empty list, which simply clears all boxes.
        _regions = regions ?? [];
        DrawRegions();
    }

    private void DrawRegions()
    {
        // ToList copies the matches first, because removing from Children while enumerating it
        // would fail.
        foreach (var child in Overlay.Children.OfType<FrameworkElement>()
                     .Where(c => c.Tag as string == "region").ToList())
            Overlay.Children.Remove(child);

        var w = Overlay.ActualWidth;
        var h = Overlay.ActualHeight;
        // Before layout the size is zero, so the old boxes are removed and nothing is drawn; a
        // later SizeChanged redraws them.
        if (w <= 0 || h <= 0) return;

        var danger = (Brush)FindResource("Danger");
        foreach (var (rect, name) in _regions)
        {
            // Example: the region (0.5, 0.25, 0.1, 0.1) on an 800×600 overlay becomes an 80×60 box
            // at (400, 150); the 4-pixel minimum keeps tiny regions visible.
            var box = new Rectangle
            {
                Tag = "region",
                Width = Math.Max(4, rect.Width * w),
                Height = Math.Max(4, rect.Height * h),
                Stroke = Brushes.Yellow,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 0))
            };
            Canvas.SetLeft(box, rect.X * w);
            Canvas.SetTop(box, rect.Y * h);

            var tag = new Border
            {
                Tag = "region",
                Background = danger,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Child = new TextBlock { Text = name, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold }
            };
            Canvas.SetLeft(tag, rect.X * w);
            // The label sits 20 pixels above its box, clamped to 0 so labels of regions at the top
            // edge stay on the canvas.
            Canvas.SetTop(tag, Math.Max(0, rect.Y * h - 20));

            Overlay.Children.Add(box);
            Overlay.Children.Add(tag);
        }
    }

    private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_drawing) return;
        _drawStart = e.GetPosition(Overlay);
        _drawRect = new Rectangle
        {
            Stroke = (Brush)FindResource("Danger"),
            StrokeThickness = 2,
            StrokeDashArray = [3, 2],
            Fill = new SolidColorBrush(Color.FromArgb(50, 198, 40, 40))
        };
        Canvas.SetLeft(_drawRect, _drawStart.X);
        Canvas.SetTop(_drawRect, _drawStart.Y);
        Overlay.Children.Add(_drawRect);
        // Capture keeps move and up events coming when the drag leaves the canvas.
        Overlay.CaptureMouse();
        e.Handled = true;
    }

    private void Overlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_drawing || _drawRect is null) return;
        var p = e.GetPosition(Overlay);
        // Rect built from two points puts the top-left at the smaller corner, so dragging up or
        // left still gives a positive width and height.
        var r = new Rect(_drawStart, p);
        Canvas.SetLeft(_drawRect, r.X);
        Canvas.SetTop(_drawRect, r.Y);
        _drawRect.Width = r.Width;
        _drawRect.Height = r.Height;
    }

    private void Overlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_drawing || _drawRect is null) return;
        var w = Overlay.ActualWidth;
        var h = Overlay.ActualHeight;
        var p = e.GetPosition(Overlay);
        var r = new Rect(_drawStart, p);
        // The size is read before EndDraw, which removes the rectangle and releases the capture
        // before either event is raised.
        EndDraw();
        e.Handled = true;

        // Example: on an 800×600 overlay, a drag from (700, 500) to (900, 650) clips to (700, 500,
        // 100, 100) and is reported as (0.875, 0.833, 0.125, 0.167); a drag under 3 pixels wide or
        // high is cancelled.
        r = Rect.Intersect(r, new Rect(0, 0, w, h));
        if (r.IsEmpty || r.Width < 3 || r.Height < 3 || w <= 0 || h <= 0)
        {
            DrawCancelled?.Invoke();
            return;
        }

        RegionDrawn?.Invoke(new Rect(r.X / w, r.Y / h, r.Width / w, r.Height / h));
    }

    /// <summary>Sol/sağ/orta tuşlar uzağa gider; diğerleri (XButton1/2) gönderilmez.</summary>
    private static bool TryMapButton(MouseButton button, out RemoteMouseButton remote)
    {
        switch (button)
        {
            case MouseButton.Left: remote = RemoteMouseButton.Left; return true;
            case MouseButton.Right: remote = RemoteMouseButton.Right; return true;
            case MouseButton.Middle: remote = RemoteMouseButton.Middle; return true;
            default: remote = default; return false;
        }
    }

    private (ushort X, ushort Y) GetRemotePosition(MouseEventArgs e)
    {
        // The pointer relative to the rendered image, divided by the image's size, gives a
        // fraction per axis. This can fall outside 0 to 1 while the mouse is captured.
        var p = e.GetPosition(RemoteScreenImage);
        return (InputMessages.ToNormalized(p.X / RemoteScreenImage.ActualWidth),
                InputMessages.ToNormalized(p.Y / RemoteScreenImage.ActualHeight));
    }

    private void RemoteScreenImage_MouseMove(object sender, MouseEventArgs e)
    {
        // The zero-width check prevents a division by zero in GetRemotePosition before the image
        // has been laid out.
        if (!CanSend || RemoteScreenImage.ActualWidth == 0) return;

        var (x, y) = GetRemotePosition(e);
        if (x == _lastMouseX && y == _lastMouseY) return; // pikseli değişmediyse gönderme

        _lastMouseX = x;
        _lastMouseY = y;
        _controller!.SendInput(MessageType.MouseMove, InputMessages.MouseMove(x, y));
    }

    private void RemoteScreenImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        RemoteArea.Focus(); // klavye girdisi bu odağı kullanır
        if (!CanSend || !TryMapButton(e.ChangedButton, out var button)) return;

        // Capture makes the matching mouse-up arrive even if it happens outside the image, so the
        // remote button is released.
        RemoteScreenImage.CaptureMouse();
        var (x, y) = GetRemotePosition(e);
        _controller!.SendInput(MessageType.MouseButton, InputMessages.MouseButton(x, y, button, true));
        e.Handled = true;
    }

    private void RemoteScreenImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Capture is kept while any of the three buttons is still down. It is released before the
        // CanSend check, so it is released even when sending is off.
        if (e.LeftButton == MouseButtonState.Released
         && e.RightButton == MouseButtonState.Released
         && e.MiddleButton == MouseButtonState.Released)
            RemoteScreenImage.ReleaseMouseCapture();

        if (!CanSend || !TryMapButton(e.ChangedButton, out var button)) return;

        var (x, y) = GetRemotePosition(e);
        _controller!.SendInput(MessageType.MouseButton, InputMessages.MouseButton(x, y, button, false));
        e.Handled = true;
    }

    private void RemoteScreenImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!CanSend) return;
        // The wheel delta is sent as WPF reports it, one notch usually being 120.
        _controller!.SendInput(MessageType.MouseWheel, InputMessages.MouseWheel((short)e.Delta));
        e.Handled = true;
    }

    private void RemoteArea_PreviewKeyDown(object sender, KeyEventArgs e) => HandleKey(e, true);

    private void RemoteArea_PreviewKeyUp(object sender, KeyEventArgs e) => HandleKey(e, false);

    private void HandleKey(KeyEventArgs e, bool isDown)
    {
        // While drawing, every key is swallowed; only an Escape key-down ends the drawing and
        // raises DrawCancelled.
        if (_drawing)
        {
            if (isDown && e.Key == Key.Escape)
            {
                EndDraw();
                DrawCancelled?.Invoke();
            }
            e.Handled = true;
            return;
        }

        if (!CanSend) return;

        // Alt combinations arrive as Key.System, and IME or dead-key input as its own marker key;
        // this picks the real key in each case.
        var key = e.Key == Key.System ? e.SystemKey
                : e.Key == Key.ImeProcessed ? e.ImeProcessedKey
                : e.Key == Key.DeadCharProcessed ? e.DeadCharProcessedKey
                : e.Key;
        if (key == Key.None) return;

        // Kontrol+V → panoyu uzağa aktar (uzağın uygulaması da V alırsa iki kez yapıştırmasın diye yutulur)
        if (key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
        {
            if (isDown)
            {
                // If the paste fails, the code falls through and V is sent to the remote as a
                // normal key.
                if (_controller!.TryPasteClipboard())
                {
                    _swallowedV = true;
                    e.Handled = true;
                    return;
                }
            }
            else if (_swallowedV)
            {
                _swallowedV = false;
                e.Handled = true;
                return;
            }
        }
        else if (key == Key.V && !isDown && _swallowedV)
        {
            _swallowedV = false;
            e.Handled = true;
            return;
        }

        // The remote side receives Windows virtual-key codes, not WPF Key values.
        var virtualKey = (ushort)KeyInterop.VirtualKeyFromKey(key);

        // The set ignores repeated key-downs from auto-repeat, so each held key appears once.
        if (isDown) _pressedKeys.Add(virtualKey);
        else _pressedKeys.Remove(virtualKey);

        _controller!.SendInput(MessageType.Key, InputMessages.Key(virtualKey, isDown));
        e.Handled = true;
    }

    // son gönderilen normalize konum (titremeyi önlemek için)
    private ushort _lastMouseX = 65535, _lastMouseY = 65535;
    /// <summary>
    /// Virtual keys sent as down and not yet as up; ReleasePressedKeys sends their key-ups.
    /// </summary>
    private readonly HashSet<ushort> _pressedKeys = [];

    /// <summary>
    /// Once focus is lost, key-ups go elsewhere, so held keys are released here to avoid stuck keys
    /// on the remote.
    /// </summary>
    private void RemoteArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ReleasePressedKeys();

    private void ReleasePressedKeys()
    {
        // Without a controller the set is only cleared.
        if (_controller is not null)
        {
            foreach (var virtualKey in _pressedKeys)
                _controller.SendInput(MessageType.Key, InputMessages.Key(virtualKey, false));
        }
        _pressedKeys.Clear();
    }
}
