using System;
using System.Windows;
using System.Windows.Controls;

namespace NormeTix
{
	// Shown while the host has no license. Updatable, so the reason can be
	// swapped in place.
	internal sealed class LockedWindow
	{
		private readonly string app;
		private readonly UiTexts t;
		private readonly Ixveren.Licensing.Net48.Agent.AgentHost host;
		private Window window;
		private TextBlock text;

		public LockedWindow(string app, UiTexts t, Ixveren.Licensing.Net48.Agent.AgentHost host)
		{
			this.app = app;
			this.t = t;
			this.host = host;
		}

		// null closes it. While the window is open, only its text is updated.
		public void Show(string message)
		{
			// Closing also fires Closed, which clears window again; setting it here covers the
			// time before that.
			if (message == null) { window?.Close(); window = null; return; }
			if (window != null) { text.Text = message; return; }
			// self is assigned after Build, so the activation lambda captures the variable and
			// sees the built window when clicked.
			Window self = null;
			var w = Build(app, t, message, host.Cancel,
				host.Agents?.Offline == null ? null : () => ActivationWindow.Run(app, t, host, self), out text);
			self = w;
			w.Closed += (_, _) => window = null;
			window = w;
			w.Show();
		}

		public static Window Build(string app, UiTexts t, string message, Action cancel, Action activate, out TextBlock text)
		{
			StackPanel panel;
			var w = Ui.Window(t.LockedTitle(app), app, null, 440, out panel);
			text = Ui.Text(panel, message, false);
			var buttons = Ui.Buttons(panel);
			Ui.Button(t.Cancel, buttons, false, true).Click += (_, _) => cancel();
			// With a null activate, only the cancel button appears.
			if (activate != null) Ui.Button(t.OfflineActivationButton, buttons, true, false).Click += (_, _) => activate();
			return w;
		}
	}
}
