using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Reactive;
using Avalonia.Threading;
using GUI.Theme;

namespace GUI.Controls
{
    /// <summary>
    /// The modal host: a scrim + a centered card. Greys out its container and swallows input while open.
    /// Escape / scrim / × all dismiss via <see cref="DismissByUser"/> (if it has a close affordance). The
    /// visible affordance is the × in the card's corner.
    /// </summary>
    public class AcModalHost : Panel
    {
        /// <summary>Default card width. The body is 22 px padded.</summary>
        public const double DefaultWidth = 640;

        readonly Border _scrim;
        readonly Border _modal;
        readonly ContentControl _content;
        readonly TextBlock _title;
        readonly Border _close;

        public AcModalHost()
        {
            // Hidden until Show, so the empty host neither draws nor takes input over the pane
            // behind it.
            IsVisible = false;

            // Starts at opacity 0 so the first Show can fade it in through the opacity transition.
            _scrim = new Border
            {
                Background = Palette.ScrimBrush,
                Opacity = 0,
                Transitions = new Transitions { Anim.Double(OpacityProperty) },
            };
            // Clicking the scrim dismisses the modal (if it is dismissible).
            _scrim.PointerPressed += (_, e) => { DismissByUser(); e.Handled = true; };

            _title = new TextBlock
            {
                FontSize = 15, FontWeight = FontWeight.SemiBold,
                Foreground = Palette.TextBrush, Margin = new Thickness(0, 0, 30, 14),
                IsVisible = false,
            };
            _content = new ContentControl();

            _close = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(9),
                Background = Palette.ClearBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -6, -8, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Transitions = new Transitions { Anim.Brush(Border.BackgroundProperty, Motion.Micro) },
                Child = new IconControl(Icons.X, 14, 2)
                {
                    Foreground = Palette.Text3Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            _close.PointerEntered += (_, _) =>
            { _close.Background = Palette.SurfaceHighBrush; ((IconControl)_close.Child!).Foreground = Palette.TextBrush; };
            _close.PointerExited += (_, _) =>
            { _close.Background = Palette.ClearBrush; ((IconControl)_close.Child!).Foreground = Palette.Text3Brush; };
            _close.PointerPressed += (_, e) => { DismissByUser(); e.Handled = true; };

            var body = new StackPanel { Children = { _title, _content } };
            _modal = new Border
            {
                Background = Palette.BgContentBrush,
                BorderBrush = Palette.LineBrush, BorderThickness = Metrics.Hairline,
                CornerRadius = Metrics.RadiusCard,
                Padding = new Thickness(22),
                Width = DefaultWidth,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                RenderTransform = TransformOperations.Parse("translateY(14px) scale(0.98)"),
                Transitions = new Transitions { Anim.Double(OpacityProperty), Anim.Transform() },
                Child = new Panel
                {
                    Children =
                    {
                        new ScrollViewer { Content = body },
                        _close,
                    },
                },
            };

            // Order sets z-order: the scrim is added first so the card draws above it and gets
            // clicks on itself.
            Children.Add(_scrim);
            Children.Add(_modal);

            // The card is capped to 92% of the host's width and 86% of its height.
            this.GetObservable(BoundsProperty).Subscribe(new AnonymousObserver<Rect>(bounds =>
            {
                // Math.Max keeps the caps non-negative before the first layout, when bounds may
                // still be zero. Example: a 1000×700 host gives a card of at most 920×602.
                _modal.MaxWidth = Math.Max(0, bounds.Width * 0.92);
                _modal.MaxHeight = Math.Max(0, bounds.Height * 0.86);
            }));

            // Escape: the modal host is what holds the focus inside it (it focuses itself when
            // shown), not the pane behind.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && IsOpen)
                {
                    DismissByUser();
                    e.Handled = true;
                }
            };
        }

        /// <summary>Whether a modal is currently shown (for Escape handling).</summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Callable while already open: it swaps title, width and content in place, and IsOpen is
        /// set again so a pending close timer keeps the host visible.
        /// </summary>
        public void Show(Control content, string? title = null, double? width = null, bool dismissible = true)
        {
            _modal.Width = width ?? DefaultWidth;
            // The × doubles as the dismissible flag, since DismissByUser checks its visibility, so
            // hiding it also turns off Escape and scrim clicks.
            _close.IsVisible = dismissible;
            _title.Text = title;
            // A null title hides the block so its bottom margin leaves no gap above the content.
            _title.IsVisible = title != null;
            _content.Content = content;
            IsOpen = true;
            IsVisible = true;
            Focusable = true; // unfocusable controls can't do a reliable Focus() — KeyDown would never fire
            Focus();
            // Animate one frame later so the transition plays.
            Dispatcher.UIThread.Post(() =>
            {
                _scrim.Opacity = 1;
                _modal.Opacity = 1;
                _modal.RenderTransform = TransformOperations.Identity;
            });
        }

        /// <summary>An in-modal dismissal (× / Escape / scrim) — a modal shown with
        /// <c>dismissible: false</c> via <see cref="Show"/> keeps its own way out instead.</summary>
        void DismissByUser()
        {
            // Only a dismissible modal reacts; otherwise the content must call Close itself.
            if (_close.IsVisible)
                Close();
        }

        public void Close()
        {
            // A second Close, or one before any Show, does nothing, so a timer is never scheduled
            // twice.
            if (!IsOpen)
                return;
            IsOpen = false;
            _scrim.Opacity = 0;
            _modal.Opacity = 0;
            // Same start transform as the constructor, so the next Show slides up from the same
            // place.
            _modal.RenderTransform = TransformOperations.Parse("translateY(14px) scale(0.98)");
            // Hiding waits for the transition length so the fade-out can finish.
            DispatcherTimer.RunOnce(() =>
            {
                // A Show during the fade sets IsOpen again; this check keeps that new modal from
                // being hidden or cleared.
                if (!IsOpen)
                {
                    IsVisible = false;
                    // Releasing the content lets the closed dialog's controls go out of the tree.
                    _content.Content = null;
                }
            }, Motion.Standard);
        }
    }
}
