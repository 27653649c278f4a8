/*
 * Shows a dialog for offline activation by either a chosen activation file or pasted activation
 * text; both are passed to the agent host's ImportActivation, and the result goes to a shared
 * Apply step. Run gets the machine code from the host, shows the window modally, then reads a flag
 * that Apply sets only when an import returns no error. Build can also be called with a given code
 * and a null host, in which case the import and activate buttons do nothing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Api;
using Microsoft.Win32;

namespace NormeTix
{
	// Offline activation: communicate the machine code, import the activation
	// file, or paste its text.
	internal static class ActivationWindow
	{
		// True when the run activated successfully. false also when the user cancels.
		public static bool Run(string app, UiTexts t, AgentHost host, Window owner)
		{
			Func<bool> result;
			// ShowDialog blocks until the window closes, so result() is read only after every
			// import attempt in the dialog has finished.
			Build(app, t, host, owner, host.CreateMachineCode(), out result).ShowDialog();
			return result();
		}

		public static Window Build(string app, UiTexts t, AgentHost host, Window owner, string code,
			out Func<bool> result)
		{
			var done = false;
			// The lambda captures the local done flag itself, so result reports its value when it
			// is called, not when Build returns.
			result = () => done;
			StackPanel panel;
			var w = Ui.Window(t.ActivationTitle + " — " + app, app, t.ActivationTitle, 520, out panel);
			if (owner != null) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }

			Ui.Text(panel, t.ActivationIntro, false);

			Ui.Label(panel, t.MachineCode);
			var row = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
			var copy = new Button { Content = t.Copy, Style = Ui.Res<Style>(panel, "Ixveren.SecondaryButton"),
				Margin = new Thickness(8, 0, 0, 0) };
			copy.Click += (_, _) => Clipboard.SetText(code);
			DockPanel.SetDock(copy, Dock.Right);
			row.Children.Add(copy);
			var machine = new TextBox { Text = code, IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 18, Margin = new Thickness(0) };
			Ui.Id(machine, "MachineCode");
			row.Children.Add(machine);
			panel.Children.Add(row);

			var error = Ui.Error(panel);

			var import = new Button { Content = t.ImportFile, Style = Ui.Res<Style>(panel, "Ixveren.SecondaryButton"),
				HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
			Ui.Id(import, "ImportFile");
			import.Click += (_, _) =>
			{
				var dialog = new OpenFileDialog { Filter = t.ActivationFilter, CheckFileExists = true };
				// The whole file is read as bytes and handed to the host; cancelling the file
				// dialog does nothing.
				if (host != null && dialog.ShowDialog(w) == true) Apply(host.ImportActivation(File.ReadAllBytes(dialog.FileName)));
			};
			panel.Children.Add(import);

			Ui.Label(panel, t.PasteText);
			var paste = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90,
				Padding = new Thickness(8, 6, 8, 6), VerticalContentAlignment = VerticalAlignment.Top,
				FontFamily = new System.Windows.Media.FontFamily("Consolas"),
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			Ui.Id(paste, "ActivationText");
			panel.Children.Add(paste);
			var buttons = Ui.Buttons(panel);
			Ui.Button(t.Close, buttons, false, true);
			var apply = Ui.Button(t.Activate, buttons, true, false);
			apply.Click += (_, _) => { if (host != null) Apply(host.ImportActivation(paste.Text)); };
			return w;

			// A null failure means the import succeeded, so the flag is set, a confirmation is
			// shown and the window closes. Any other value is shown inline, and the window stays
			// open for another try.
			void Apply(LicensingError failure)
			{
				if (failure == null)
				{
					done = true;
					Ui.Message(w, t.ActivationTitle, t.Activated, Ixveren.Licensing.Ui.MessageKind.Info, t);
					w.Close();
					return;
				}
				Ui.Show(error, AgentTexts.Error(failure, host?.Language));
			}
		}
	}
}
