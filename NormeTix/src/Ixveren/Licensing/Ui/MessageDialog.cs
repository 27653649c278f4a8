/*
 * Builds a themed modal message box and can show it. Show wraps Build and turns the nullable
 * ShowDialog result into a bool. Build gets a window from ThemedWindow.Create, picks a glyph and
 * two brush keys by kind, and lays out an icon bubble, the title and text, and a button row in a
 * grid. It hands that grid to ThemedWindow.SetBody, which only accepts windows made by
 * ThemedWindow, so Create must come first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixveren.Licensing.Ui
{
    internal static class MessageDialog
    {
        public static bool Show(Window owner, string title, string text, MessageKind kind,
                                MessageButtons buttons, string okText, string cancelText)
        {
            // Only the OK button sets DialogResult to true, so cancel, Escape and the close button
            // all come back as false.
            return Build(owner, title, text, kind, buttons, okText, cancelText).ShowDialog() ?? false;
        }

        public static Window Build(Window owner, string title, string text, MessageKind kind,
                                   MessageButtons buttons, string okText, string cancelText)
        {
            // Without an owner the dialog is topmost. The 420 is the card width: Decorate adds the
            // shadow margin on both sides, giving a 452-wide window.
            var w = ThemedWindow.Create(title, 420, owner?.Icon, null, owner?.Topmost ?? true);
            // A hidden owner is not made the Owner, and the window keeps the center-screen start
            // that Create gives it.
            if (owner != null && owner.IsVisible)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            string glyph, backBrush, foreBrush;
            switch (kind)
            {
                case MessageKind.Warning:
                    (glyph, backBrush, foreBrush) = ("\uE7BA", "Ixveren.WarnBack", "Ixveren.WarnText");
                    break;
                case MessageKind.Error:
                    (glyph, backBrush, foreBrush) = ("\uEA39", "Ixveren.DangerBack", "Ixveren.DangerText");
                    break;
                case MessageKind.Question:
                    (glyph, backBrush, foreBrush) = ("\uE9CE", "Ixveren.Hover", "Ixveren.PrimaryDark");
                    break;
                // Any kind not listed above takes the primary colours.
                default:
                    (glyph, backBrush, foreBrush) = ("\uE946", "Ixveren.Hover", "Ixveren.Primary");
                    break;
            }

            // Column 0 sizes to the bubble and column 1 takes the rest for the text. Row 1 holds
            // the buttons across both columns.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var bubble = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = (Brush)w.FindResource(backBrush),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 16, 0),
                Child = new TextBlock
                {
                    Text = glyph, FontFamily = (FontFamily)w.FindResource("Ixveren.Glyphs"),
                    FontSize = 18, Foreground = (Brush)w.FindResource(foreBrush),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            grid.Children.Add(bubble);

            var copy = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
            copy.Children.Add(new TextBlock { Text = title, Style = (Style)w.FindResource("Ixveren.Title"), FontSize = 16 });
            copy.Children.Add(new TextBlock
            {
                Text = text,
                Style = (Style)w.FindResource("Ixveren.Body"),
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(copy, 1);
            grid.Children.Add(copy);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            // Any value other than Ok adds a cancel button. IsCancel lets it close the dialog with
            // false, and ThemedWindow's Escape handler finds it by that flag and invokes it.
            if (buttons != MessageButtons.Ok)
            {
                var cancel = new Button
                {
                    Content = cancelText ?? string.Empty,
                    IsCancel = true,
                    Style = (Style)w.FindResource("Ixveren.SecondaryButton"),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                actions.Children.Add(cancel);
            }
            var ok = new Button { Content = okText, IsDefault = true };
            ok.Click += (_, _) => w.DialogResult = true;
            actions.Children.Add(ok);
            Grid.SetRow(actions, 1);
            Grid.SetColumnSpan(actions, 2);
            grid.Children.Add(actions);

            // This replaces the frame's default body padding of 24,20,24,24 with 24 on every side.
            ThemedWindow.SetBody(w, grid, new Thickness(24, 24, 24, 24));
            // Focus is set on Loaded, once the tree is built, so the keyboard starts on OK.
            w.Loaded += (_, _) => ok.Focus();
            return w;
        }
    }
}
