using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Ixveren.Licensing.Ui
{
    /// <summary>User-facing strings of one login language. The host builds the table from its message catalog, so the window stays local.</summary>
    internal sealed class LoginTexts
    {
        public LoginTexts(string windowTitle, string headline, string panelText, string formTitle, string note,
                          string email, string password, string forgotPassword, string signIn,
                          string noInternet, string proxy)
        {
            WindowTitle = windowTitle;
            Headline = headline;
            PanelText = panelText;
            FormTitle = formTitle;
            Note = note;
            Email = email;
            Password = password;
            ForgotPassword = forgotPassword;
            SignIn = signIn;
            NoInternet = noInternet;
            Proxy = proxy;
        }

        public string WindowTitle { get; }
        public string Headline { get; }
        public string PanelText { get; }
        public string FormTitle { get; }
        public string Note { get; }
        public string Email { get; }
        public string Password { get; }
        public string ForgotPassword { get; }
        public string SignIn { get; }
        public string NoInternet { get; }
        public string Proxy { get; }
    }

    /// <summary>Wire-up of the login window. Build constructs the window and exposes its controls. Nothing here talks to the network: the caller passes the stored e-mail
    /// and its own callbacks.</summary>
    internal sealed class LoginLayout
    {
        /// <summary>Window width. The brand panel takes a 240 dp left column, the form fills the rest.</summary>
        public const double Width = 640;

        private LoginLayout(Window window, TextBox email, PasswordBox password, Button signIn, TextBlock error,
                            Hyperlink forgot, Hyperlink offline, Hyperlink proxy, LoginWindowAccounts accounts,
                            CheckBox autoSignIn)
        {
            Window = window;
            Email = email;
            Accounts = accounts;
            AutoSignIn = autoSignIn;
            Password = password;
            SignIn = signIn;
            Error = error;
            Forgot = forgot;
            Offline = offline;
            Proxy = proxy;
        }

        public Window Window { get; }
        public TextBox Email { get; }

        /// <summary>The remembered-accounts combo, when the host supplied accounts; null for the plain e-mail box.</summary>
        public LoginWindowAccounts Accounts { get; }

        /// <summary>The "sign me in automatically" box, when the host supplied its state; null otherwise.</summary>
        public CheckBox AutoSignIn { get; }

        /// <summary>The e-mail control: the accounts combo when present, otherwise the plain e-mail box.</summary>
        public Control EmailBox => Accounts?.Combo ?? (Control)Email;

        /// <summary>What the host reads as the entered e-mail, whichever shape the box has.</summary>
        public string EmailText => Accounts?.EmailText ?? Email.Text.Trim();

        /// <summary>True while the highlighted account combo entry is a remembered one.</summary>
        public bool IsRememberedSelected => Accounts?.IsRememberedSelected ?? false;
        public PasswordBox Password { get; }
        public Button SignIn { get; }
        public TextBlock Error { get; }
        public Hyperlink Forgot { get; }

        /// <summary>The "no internet access" link; null when the host did not wire an offline-registration path.</summary>
        public Hyperlink Offline { get; }

        /// <summary>The smaller "proxy settings" link; null without host support.</summary>
        public Hyperlink Proxy { get; }

        /// <summary>Shows or clears the inline message.</summary>
        public void ShowError(string text)
        {
            // A null text is stored as empty. Both null and empty collapse the block, so it takes
            // no space.
            Error.Text = text ?? string.Empty;
            Error.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <param name="existing">A window already created, to be filled in place; null to create a fresh one.</param>
        public static LoginLayout Build(Window existing, string app, ImageSource icon, string version, string email,
            LoginTexts t, bool offline, bool proxy, IReadOnlyList<LoginAccountEntry> accounts = null, LoginAccountTexts accountTexts = null, bool? autoSignIn = null, Action<string> forget = null)
        {
            // The argument name matches the parameter t, so the exception names the right
            // argument.
            var texts = t ?? throw new ArgumentNullException("t");
            // A fresh window gets true in the last argument; an existing window passes its own
            // Topmost value through unchanged.
            var win = existing == null
                ? ThemedWindow.Create(texts.WindowTitle, Width, icon, null, true)
                : ThemedWindow.Decorate(existing, texts.WindowTitle, Width, icon, null, existing.Topmost);

            // Two columns: the brand panel down the left, the sign-in form on the right.
            var grid = new Grid();
            // The brand column is fixed at 240, so at Width 640 the form column gets the remaining
            // 400 before any window chrome.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            // The brand panel: the logo mark and app name, then the headline and supporting text, centred vertically, and the copyright at the bottom.
            var brand = new DockPanel { LastChildFill = true };
            var brandHead = ThemedWindow.Brand(icon, app, 34, 17);
            DockPanel.SetDock(brandHead, Dock.Top);
            brand.Children.Add(brandHead);
            // The year is read once, when the window is built.
            var copyright = new TextBlock { Text = Copyright(DateTime.Now.Year), FontSize = 11, Opacity = 0.7, Foreground = Brushes.White };
            DockPanel.SetDock(copyright, Dock.Bottom);
            brand.Children.Add(copyright);
            var message = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 24, 0, 24) };
            message.Children.Add(new TextBlock
            {
                Text = texts.Headline, FontSize = 19, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, LineHeight = 25,
            });
            message.Children.Add(new TextBlock
            {
                Text = texts.PanelText, FontSize = 12.5, Foreground = Brushes.White, Opacity = 0.85,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            });
            brand.Children.Add(message);

            // MinHeight 420 keeps the window from shrinking below the brand panel's layout,
            // whatever the form holds.
            var brandPanel = new ContentControl { Content = brand, MinHeight = 420 };
            grid.Children.Add(brandPanel);

            // The form column.
            var form = new StackPanel { Margin = new Thickness(32, 34, 32, 18) };
            Grid.SetColumn(form, 1);
            grid.Children.Add(form);

            // The FindResource calls come after SetBody. FindResource searches the element's
            // ancestors and application resources and throws when the key is missing, so the grid
            // must already be under the window.
            ThemedWindow.SetBody(win, grid, new Thickness(0));
            brandPanel.Style = (Style)brandPanel.FindResource("Ixveren.BrandPanel");
            ThemedWindow.EnableDrag(win, brandPanel);

            form.Children.Add(new TextBlock { Text = texts.FormTitle, Style = (Style)form.FindResource("Ixveren.Title"), FontSize = 22 });
            form.Children.Add(new TextBlock { Text = texts.Note, Style = (Style)form.FindResource("Ixveren.Muted"), Margin = new Thickness(0, 0, 0, 18) });

            // The message stays collapsed until ShowError is given non-empty text.
            var status = new TextBlock { Style = (Style)form.FindResource("Ixveren.Error"), Visibility = Visibility.Collapsed };
            form.Children.Add(status);

            form.Children.Add(new TextBlock { Text = texts.Email, Style = (Style)form.FindResource("Ixveren.Label") });
            // The remembered-account combo replaces the plain e-mail box when the host supplied accounts;
            // LoginLayout.Email stays this box either way.
            var mail = new TextBox { Text = email ?? string.Empty };
            // These automation ids are the stable handles for UI automation; renaming one breaks
            // any script that looks it up.
            AutomationProperties.SetAutomationId(mail, "Email");
            form.Children.Add(mail);

            // The caption row carries the "Forgot your password?" link on the right, so the password box sits alone beneath its label.
            var caption = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var forgot = new Hyperlink(new Run(texts.ForgotPassword)) { FontSize = 12 };
            AutomationProperties.SetAutomationId(forgot, "ForgotPassword");
            var forgotText = new TextBlock(forgot);
            // The link is docked right and added before the label, so the label fills the rest of
            // the row.
            DockPanel.SetDock(forgotText, Dock.Right);
            caption.Children.Add(forgotText);
            // A zero margin overrides the label style's margin; the caption row's own bottom
            // margin of 4 sets the spacing.
            caption.Children.Add(new TextBlock { Text = texts.Password, Style = (Style)form.FindResource("Ixveren.Label"), Margin = new Thickness(0) });
            form.Children.Add(caption);

            var password = new PasswordBox();
            AutomationProperties.SetAutomationId(password, "Password");
            form.Children.Add(password);

            // The host supplied remembered accounts: the combo replaces the plain e-mail box.
            LoginWindowAccounts remembered = (accounts != null && accounts.Count > 0 && accountTexts != null)
                ? LoginWindowAccounts.Attach(form, mail, password, accounts, email, accountTexts, forget ?? (_ => { }))
                : null;

            // The host's "sign me in automatically" toggle, between the sign-in inputs and the button.
            CheckBox autoSignInBox = null;
            // The checkbox takes its wording from accountTexts. Without those texts no box is
            // added even when a state is given, and AutoSignIn stays null.
            if (autoSignIn != null && accountTexts != null)
            {
                autoSignInBox = new CheckBox
                {
                    Content = accountTexts.AutoSignIn,
                    IsChecked = autoSignIn.Value,
                    Margin = new Thickness(0, 0, 0, 12),
                };
                AutomationProperties.SetAutomationId(autoSignInBox, "AutoSignIn");
                form.Children.Add(autoSignInBox);
            }

            var signIn = new Button
            {
                Content = texts.SignIn,
                IsDefault = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 6, 0, 0),
            };
            AutomationProperties.SetAutomationId(signIn, "SignIn");
            form.Children.Add(signIn);

            Hyperlink offlineLink = null;
            // Without the offline flag no link is created, and Offline stays null.
            if (offline)
            {
                offlineLink = new Hyperlink(new Run(texts.NoInternet)) { FontSize = 12 };
                AutomationProperties.SetAutomationId(offlineLink, "OfflineActivationLink");
                form.Children.Add(new TextBlock
                {
                    Inlines = { offlineLink }, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 14, 0, 0),
                });
            }

            var muted = (Brush)form.FindResource("Ixveren.MutedText");
            var footer = new DockPanel { Margin = new Thickness(0, 26, 0, 0) };
            var versionText = new TextBlock { Text = version ?? string.Empty, FontSize = 11, Foreground = muted, HorizontalAlignment = HorizontalAlignment.Right };
            // The version is docked right before the proxy link is added, so the link takes the
            // left side of the footer.
            DockPanel.SetDock(versionText, Dock.Right);
            footer.Children.Add(versionText);
            Hyperlink proxyLink = null;
            // The link needs both the flag and a non-null caption. Otherwise Proxy stays null.
            if (proxy && texts.Proxy != null)
            {
                proxyLink = new Hyperlink { FontSize = 11, Foreground = muted };
                // The icon character is drawn in the theme's glyph font, not in the body font.
                proxyLink.Inlines.Add(new Run("\uE713 ") { FontFamily = (FontFamily)form.FindResource("Ixveren.Glyphs"), BaselineAlignment = BaselineAlignment.Center });
                proxyLink.Inlines.Add(new Run(texts.Proxy));
                AutomationProperties.SetAutomationId(proxyLink, "ProxySettings");
                footer.Children.Add(new TextBlock { Inlines = { proxyLink } });
            }
            form.Children.Add(footer);

            // Initial focus: the sign-in button when a remembered account is highlighted, the password when the e-mail arrived pre-filled, otherwise the e-mail box.
            win.Loaded += delegate
            {
                (remembered?.IsRememberedSelected == true ? signIn
                    : !string.IsNullOrEmpty(email) ? password
                    : remembered?.Combo ?? (UIElement)mail).Focus();
            };
            // The password is wiped when the window closes, so callers must read it before
            // closing.
            win.Closed += delegate { password.Clear(); };

            // The plain box is passed as Email even when the combo replaced it on screen.
            return new LoginLayout(win, mail, password, signIn, status, forgot, offlineLink, proxyLink, remembered, autoSignInBox);
        }

        /// <summary>The copyright line at the bottom of the brand panel.</summary>
        public static string Copyright(int year)
        {
            // Invariant culture keeps the year in plain digits whatever the user's locale.
            return "© " + year.ToString(CultureInfo.InvariantCulture) + " Contoso Ltd.";
        }
    }
}
