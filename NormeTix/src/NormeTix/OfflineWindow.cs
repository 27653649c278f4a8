/*
 * Shows a modal dialog where the user picks a number of days and asks the agent host to switch to
 * offline mode. A link opens offline activation instead.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Ixveren.Licensing.Net48.Agent;

namespace NormeTix
{
	// Voluntary offline mode: to work when the server cannot be reached. The
	// days to use it are chosen here (3 to 6).
	internal static class OfflineWindow
	{
		public static void Run(string app, UiTexts t, AgentHost host)
		{
			Build(app, t, host).ShowDialog();
		}

		public static Window Build(string app, UiTexts t, AgentHost host)
		{
			StackPanel panel;
			var w = Ui.Window(t.OfflineTitle + " — " + app, app, t.OfflineTitle, 460, out panel);
			Ui.Text(panel, t.OfflineIntro, false);

			Ui.Label(panel, t.Days);
			var days = new ComboBox { ItemsSource = new[] { 3, 4, 5, 6 }, SelectedIndex = 0, Width = 90,
				HorizontalAlignment = HorizontalAlignment.Left };
			panel.Children.Add(days);
			var error = Ui.Error(panel);

			Ui.Link(t.Institution, panel, () =>
			{
				// A successful activation makes this dialog unnecessary, so it closes as well.
				if (host != null && ActivationWindow.Run(app, t, host, w)) w.Close();
			});

			var buttons = Ui.Buttons(panel);
			Ui.Button(t.Close, buttons, false, true);
			var go = Ui.Button(t.GoOffline, buttons, true, false);
			go.Click += async (_, _) =>
			{
				if (host == null) return;
				// The button is disabled during the request so a second click cannot start another
				// one. It is re-enabled whatever the outcome.
				go.IsEnabled = false;
				// SelectedIndex starts at 0, so if the user makes no choice, 3 days are requested.
				var failure = await host.GoOfflineAsync((int)days.SelectedItem, CancellationToken.None);
				go.IsEnabled = true;
				if (failure == null) w.Close();
				else Ui.Show(error, AgentTexts.Error(failure, host.Language));
			};
			return w;
		}
	}
}
