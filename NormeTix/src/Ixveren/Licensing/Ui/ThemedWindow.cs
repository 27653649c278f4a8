using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Ixveren.Licensing.Ui
{
    /// <summary>
    /// The modal window shell shared by the login and message dialogs: the same themed panel and
    /// shadow, close button and Escape handling, so all of them look alike.
    /// </summary>
    internal static class ThemedWindow
    {
        /// <summary>Transparent margin around the panel that holds the window's drop-shadow.</summary>
        public const double ShadowMargin = 16;

        public static Window Create(string title, double width, ImageSource icon, string header,
                                    bool topmost = true)
        {
            return Decorate(new Window { WindowStartupLocation = WindowStartupLocation.CenterScreen },
                            title, width, icon, header, topmost);
        }

        /// <summary>
        /// Themes a window that already exists: a borderless, transparent, non-resizable window
        /// of the given width plus the shadow margin, sized to its content's height, holding a
        /// rounded card with an optional brand header, a content holder and a close button.
        /// </summary>
        public static Window Decorate(Window w, string title, double width, ImageSource icon,
                                      string header, bool topmost = true)
        {
            if (w == null) throw new System.ArgumentNullException(nameof(w));
            w.Title = title;
            // The shadow margin is added on both sides, for example 420 + 2 × 16 = 452.
            w.Width = width + ShadowMargin * 2;
            w.SizeToContent = SizeToContent.Height;
            w.ResizeMode = ResizeMode.NoResize;
            w.WindowStyle = WindowStyle.None;
            // Transparency needs WindowStyle.None and must be set before the window is shown, so
            // Decorate must run first.
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            w.Topmost = topmost;
            w.ShowInTaskbar = true;
            w.UseLayoutRounding = true;
            // A null icon keeps whatever icon the window already has.
            w.Icon = icon ?? w.Icon;
            IxverenTheme.Apply(w);
            w.FontFamily = (FontFamily)w.FindResource("Ixveren.Font");
            w.FontSize = 13;
            w.Foreground = (Brush)w.FindResource("Ixveren.Text");
            TextOptions.SetTextFormattingMode(w, TextFormattingMode.Display);

            var card = new Grid { Background = Brushes.White };
            // Clip the card, header fill included, to its rounded corners.
            card.SizeChanged += (_, e) => card.Clip = new RectangleGeometry(new Rect(e.NewSize), 10, 10);
            var dock = new DockPanel { LastChildFill = true };
            card.Children.Add(dock);

            if (header != null)
            {
                var head = new ContentControl
                {
                    Style = (Style)w.FindResource("Ixveren.BrandPanel"),
                    Padding = new Thickness(22, ShadowMargin, 56, ShadowMargin),
                    Content = Brand(icon, header, 22, 15)
                };
                DockPanel.SetDock(head, Dock.Top);
                dock.Children.Add(head);
                EnableDrag(w, head);
            }

            var body = new Border { Padding = new Thickness(24, 20, 24, 24) };
            dock.Children.Add(body);
            // A weak table, so a closed window can still be collected.
            Bodies.Add(w, body);

            var close = new Button
            {
                Style = (Style)w.FindResource("Ixveren.CloseButton"),
                // Over the brand header it is white; without a header it stays muted.
                Foreground = header == null ? (Brush)w.FindResource("Ixveren.MutedText") : Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 10, 0)
            };
            AutomationProperties.SetAutomationId(close, "CloseWindow");
            AutomationProperties.SetName(close, "Close");
            close.Click += (_, _) => w.Close();
            // Added after the dock so the button draws above the header and body.
            card.Children.Add(close);

            // The card sits in a transparent margin that holds its soft drop-shadow.
            var shadowHost = new Border
            {
                Margin = new Thickness(ShadowMargin),
                CornerRadius = new CornerRadius(10),
                Background = Brushes.White,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 3,
                    Direction = 270,
                    Opacity = 0.35,
                    Color = Color.FromRgb(0x07, 0x1F, 0x4A)
                },
                Child = card
            };
            w.Content = shadowHost;

            w.PreviewKeyDown += (_, e) =>
            {
                // Keys a child already handled are left alone.
                if (e.Key == Key.Escape && !e.Handled) OnEscape(w, e);
            };

            return w;
        }

        private static void OnEscape(Window w, KeyEventArgs e)
        {
            // An open drop-down list is dismissed by its own Escape; otherwise Escape invokes the
            // cancel button, or closes the window when there is none.
            if (Descendants(w).OfType<ComboBox>().Any(c => c.IsDropDownOpen))
            {
                return;
            }

            // Handled from here on, so no other handler also reacts to this Escape.
            e.Handled = true;

            // The first match in logical order wins. Hidden or disabled cancel buttons are
            // skipped.
            var cancel = Descendants(w).OfType<Button>().FirstOrDefault(b => b.IsCancel && b.IsVisible && b.IsEnabled);
            if (cancel != null)
            {
                // Invoking through the automation peer raises Click like a real press, so the
                // button's own handling applies.
                var peer = UIElementAutomationPeer.CreatePeerForElement(cancel);
                if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke)
                {
                    invoke.Invoke();
                    return;
                }
            }
            w.Close();
        }

        private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            // Walks the logical tree only, so elements created by templates are not visited.
            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject d)
                {
                    yield return d;
                    foreach (var nested in Descendants(d))
                    {
                        yield return nested;
                    }
                }
            }
        }

        /// <summary>Puts <paramref name="body"/> in the themed frame's content holder.</summary>
        public static void SetBody(Window window, UIElement body, Thickness? padding = null)
        {
            // Throws for any window that did not go through Decorate.
            if (!Bodies.TryGetValue(window, out var holder))
            {
                throw new System.ArgumentException("Not a themed window.", nameof(window));
            }
            holder.Child = body;
            if (padding.HasValue)
            {
                holder.Padding = padding.Value;
            }
        }

        /// <summary>Dragging the handle moves the window.</summary>
        public static void EnableDrag(Window window, UIElement handle)
        {
            if (handle == null) throw new System.ArgumentNullException(nameof(handle));
            handle.MouseLeftButtonDown += (_, e) =>
            {
                // DragMove throws unless the left button is down, so it is checked first.
                if (e.ButtonState == MouseButtonState.Pressed && window.IsVisible)
                {
                    window.DragMove();
                }
            };
        }

        private static readonly ConditionalWeakTable<Window, Border> Bodies = new();

        /// <summary>The brand pair used in a framed window's header: the app icon, when there is
        /// one, and the name in white.</summary>
        public static UIElement Brand(ImageSource icon, string name, double iconSize, double fontSize)
        {
            var panel = new DockPanel { LastChildFill = true };
            if (icon != null)
            {
                var image = new Image
                {
                    Source = icon,
                    Width = iconSize,
                    Height = iconSize,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                DockPanel.SetDock(image, Dock.Left);
                panel.Children.Add(image);
            }
            var text = new TextBlock
            {
                Text = name,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // A trimmed name carries its full text as a tooltip, shown only when trimming happened.
            text.SizeChanged += (_, _) => text.ToolTip = IsTrimmed(text) ? name : null;
            panel.Children.Add(text);
            return panel;
        }

        internal static bool IsTrimmed(TextBlock text)
        {
            // Only the font settings are copied, so this copy measures the untrimmed width.
            var measure = new TextBlock
            {
                Text = text.Text,
                FontSize = text.FontSize,
                FontWeight = text.FontWeight,
                FontFamily = text.FontFamily
            };
            measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The half-pixel tolerance stops layout rounding from counting as trimming.
            return measure.DesiredSize.Width > text.ActualWidth + 0.5;
        }
    }
}
