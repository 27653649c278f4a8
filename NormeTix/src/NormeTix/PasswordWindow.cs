using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Ixveren.Licensing.Net48.Agent;

namespace NormeTix
{
	// Changes the password: the current one is asked for, the new one twice.
	internal static class PasswordWindow
	{
		public static void Run(string app, UiTexts t, AgentHost host)
		{
			Build(app, t, host).ShowDialog();
		}

		public static Window Build(string app, UiTexts t, AgentHost host)
		{
			StackPanel panel;
			var w = Ui.Window(t.PasswordTitle + " — " + app, app, t.PasswordTitle, 440, out panel);
			var current = Ui.Secret(t.CurrentPassword, panel);
			var next = Ui.Secret(t.NewPassword, panel);
			var repeat = Ui.Secret(t.RepeatPassword, panel);
			var error = Ui.Error(panel);

			var buttons = Ui.Buttons(panel);
			Ui.Button(t.Close, buttons, false, true);
			var change = Ui.Button(t.Change, buttons, true, false);
			change.Click += async (_, _) =>
			{
				// Both new password fields must match before doing anything.
				if (next.Password != repeat.Password) { Ui.Show(error, t.PasswordsDiffer); return; }
				if (host == null) return;
				// Disabled during the request to avoid overlapping changes.
				change.IsEnabled = false;
				// The current password is sent as typed; the host decides whether it is correct.
				var failure = await host.ChangePasswordAsync(current.Password, next.Password,
					CancellationToken.None);
				change.IsEnabled = true;
				if (failure == null)
				{
					Ui.Message(w, t.PasswordTitle, t.PasswordChanged, Ixveren.Licensing.Ui.MessageKind.Info, t);
					w.Close();
					return;
				}
				// The window stays open, so the user can correct the input and try again.
				Ui.Show(error, AgentTexts.Error(failure, host.Language));
			};

			// The password boxes are cleared once the window is closed.
			w.Closed += (_, _) => { current.Clear(); next.Clear(); repeat.Clear(); };
			// Focus waits for Loaded, since the box cannot take focus before the window is shown.
			w.Loaded += (_, _) => current.Focus();
			return w;
		}
	}
}
