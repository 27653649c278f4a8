using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ixveren.Licensing.Ui
{
    /// <summary>
    /// The login email box rebuilt as a recent-accounts list: older accounts stay one click away
    /// without retyping, removal lives in the list, and a remembered account signs in from its
    /// stored session with the password still one click away.
    /// </summary>
    internal sealed class LoginWindowAccounts
    {
        /// <summary>
        /// A private copy of the caller's list. Removal edits only this copy, and the stored
        /// accounts change only through _forget.
        /// </summary>
        private readonly List<LoginAccountEntry> _accounts;
        private readonly Action<string> _forget;
        private readonly LoginAccountTexts _texts;
        /// <summary>
        /// Set when the hint is clicked or AskForPassword runs, and cleared by any selection. While
        /// set it overrides the remembered state, so the password box shows even for a remembered
        /// account.
        /// </summary>
        private bool _typingPassword;

        private LoginWindowAccounts(ComboBox combo, Border hint, PasswordBox password,
                                    List<LoginAccountEntry> accounts, Action<string> forget,
                                    LoginAccountTexts texts)
        {
            Combo = combo; Hint = hint; Password = password;
            _accounts = accounts; _forget = forget; _texts = texts;
        }

        /// <summary>Replaces the form's email box with the combo-box.</summary>
        public static LoginWindowAccounts Attach(StackPanel form, TextBox emailBox, PasswordBox password,
                                                 IReadOnlyList<LoginAccountEntry> list, string email,
                                                 LoginAccountTexts texts, Action<string> forget)
        {
            var combo = new ComboBox { IsEditable = true, IsTextSearchEnabled = true, StaysOpenOnEdit = true };
            AutomationProperties.SetAutomationId(combo, "Email");

            // emailBox must be a direct child of form. Otherwise IndexOf gives -1 and RemoveAt
            // throws.
            int index = form.Children.IndexOf(emailBox);
            form.Children.RemoveAt(index);
            form.Children.Insert(index, combo);

            // The password slot doubles as the "remembered account" indicator: the stored password
            // is never put back into a TextBox, so the indicator sits on top of it until it is clicked.
            int passwordIndex = form.Children.IndexOf(password);
            // password must also be a direct child of form. The Grid stacks password and hint in
            // one cell, and the hint, added second, draws on top.
            form.Children.RemoveAt(passwordIndex);
            var holder = new Grid();
            holder.Children.Add(password);
            var hint = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)form.FindResource("Ixveren.FieldBorder"),
                Background = (Brush)form.FindResource("Ixveren.Background"),
                MinHeight = 36,
                Margin = password.Margin,
                Padding = new Thickness(10, 0, 10, 0),
                Cursor = Cursors.IBeam,
                Child = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)form.FindResource("Ixveren.MutedText"),
                    Text = "●●●●●●●●   " + texts.RememberedPassword,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            // Refresh toggles this hint against the password box.
            AutomationProperties.SetAutomationId(hint, "RememberedPassword");
            holder.Children.Add(hint);
            form.Children.Insert(passwordIndex, holder);

            var ui = new LoginWindowAccounts(combo, hint, password,
                                             list.ToList(), forget, texts);
            // The static Remove finds this instance through Tag, so Tag is set before any item
            // exists.
            combo.Tag = ui;
            // Items are filled before Text is set, so the initial text can match an item.
            ui.Fill();
            // Only a null email falls back to the first account. With null and [a@x, b@x] the box
            // shows a@x, while an empty string stays empty.
            combo.Text = email ?? (list.Count > 0 ? list[0].Email : string.Empty);

            // Any selection ends the password-typing mode.
            combo.SelectionChanged += (_, _) => ui.OnSelection();
            // ComboBox has no Text-changed event, so the property descriptor is used. It fires on
            // every keystroke as well as on selection.
            DependencyPropertyDescriptor.FromProperty(ComboBox.TextProperty, typeof(ComboBox))
                .AddValueChanged(combo, (_, _) => ui.Refresh());
            hint.MouseLeftButtonDown += (_, _) =>
            {
                // The hint click switches to typing for this account until the next selection.
                ui._typingPassword = true;
                ui.Refresh();
                password.Focus();
            };
            // Sets the first state, so the hint shows at once when the initial email is
            // remembered.
            ui.Refresh();
            return ui;
        }

        public ComboBox Combo { get; }
        public Border Hint { get; }
        public PasswordBox Password { get; }

        public string EmailText
        {
            // Null text reads as empty, and surrounding spaces never count.
            get => Combo.Text?.Trim() ?? string.Empty;
            set => Combo.Text = value;
        }

        /// <summary>
        /// True when the indicator is what the user sees: the box holds a remembered account's
        /// email and the user has not chosen to type a password.
        /// </summary>
        public bool IsRememberedSelected
        {
            get
            {
                if (_typingPassword)
                {
                    return false;
                }
                // Matching ignores case and trims the typed side.
                var account = Find(EmailText);
                return account != null && account.Remembered;
            }
        }

        /// <summary>The indicator was replaced by a wrong-password message: type again.</summary>
        public void AskForPassword()
        {
            _typingPassword = true;
            Refresh();
            Password.Focus();
        }

        /// <summary>Removal from the open dropdown: the item reaches this through its owner's Tag.</summary>
        public static void Remove(ComboBox combo, string email)
        {
            ((LoginWindowAccounts)combo.Tag).RemoveAccount(email);
        }

        /// <summary>
        /// With duplicate emails the first entry wins.
        /// </summary>
        private LoginAccountEntry Find(string email) => _accounts.FirstOrDefault(a => Same(a.Email, email));
        /// <summary>
        /// Only the typed side is trimmed. Stored emails are compared as they are, ignoring case.
        /// </summary>
        private static bool Same(string a, string b) => string.Equals(a, b.Trim(), StringComparison.OrdinalIgnoreCase);

        private void Fill()
        {
            // The list is rebuilt from scratch after each removal: one item per account, then the
            // trailing "other user" item.
            Combo.Items.Clear();
            foreach (var account in _accounts)
            {
                var row = new DockPanel { LastChildFill = true };
                var remove = new Button
                {
                    Content = "\uE711",
                    FontFamily = (FontFamily)Combo.FindResource("Ixveren.Glyphs"),
                    FontSize = 10,
                    Style = (Style)Combo.FindResource("Ixveren.CloseButton"),
                    Width = 22, Height = 22,
                    Foreground = (Brush)Combo.FindResource("Ixveren.MutedText"),
                    ToolTip = _texts.RemoveAccount,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                AutomationProperties.SetAutomationId(remove, "RemoveAccount");
                AutomationProperties.SetName(remove, _texts.RemoveAccount + " " + account.Email);
                // A per-iteration copy, so each button removes its own row.
                string email = account.Email;
                // Removal must not close the dropdown or pick the account, so the whole gesture is
                // consumed: both mouse buttons, because the item selects on the button-up and a
                // handled down alone would let that through.
                remove.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
                remove.PreviewMouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    RemoveAccount(email);
                };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(new TextBlock { Text = account.Email, VerticalAlignment = VerticalAlignment.Center });
                // Tag holds the entry. The "other user" item has no Tag, which is how OnSelection
                // tells it apart.
                var item = new ComboBoxItem { Content = row, Tag = account };
                TextSearch.SetText(item, account.Email);
                Combo.Items.Add(item);
            }

            var other = new ComboBoxItem
            {
                Content = new TextBlock { Text = _texts.OtherUser, Foreground = (Brush)Combo.FindResource("Ixveren.Primary") }
            };
            // Empty search text, so typing never completes to the "other user" entry.
            TextSearch.SetText(other, string.Empty);
            AutomationProperties.SetAutomationId(other, "OtherUser");
            Combo.Items.Add(other);
        }

        private void OnSelection()
        {
            // Only the "other user" item has a null Tag.
            if (Combo.SelectedItem is ComboBoxItem { Tag: null })
            {
                // "Use another account": an empty box and the ordinary mode, whatever was remembered.
                Combo.SelectedIndex = -1;
                // The selection is cleared first, so the item does not remain selected with its
                // text in the box.
                Combo.Text = string.Empty;
                _typingPassword = false;
                // Focus is deferred until the current selection handling has finished.
                Combo.Dispatcher.BeginInvoke((Action)(() => Combo.Focus()));
            }
            else
            {
                _typingPassword = false;
            }
            Refresh();
        }

        private void RemoveAccount(string email)
        {
            // Every entry matching by case-insensitive email is dropped. _forget receives the
            // email exactly as given.
            _accounts.RemoveAll(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
            _forget(email);
            // Compared before Fill rebuilds the items, while the box still shows the removed
            // email.
            bool removedSelected = string.Equals(EmailText, email, StringComparison.OrdinalIgnoreCase);
            Fill();
            if (removedSelected)
            {
                // The remembered shortcut is gone with the entry: fall back to whatever remains.
                Combo.Text = _accounts.FirstOrDefault()?.Email ?? string.Empty;
            }
            Refresh();
        }

        private void Refresh()
        {
            // The password box is Hidden, not Collapsed, so the holder keeps its size and the
            // layout does not jump when the hint toggles.
            bool remembered = IsRememberedSelected;
            Hint.Visibility = remembered ? Visibility.Visible : Visibility.Collapsed;
            Password.Visibility = remembered ? Visibility.Hidden : Visibility.Visible;
        }
    }
}
