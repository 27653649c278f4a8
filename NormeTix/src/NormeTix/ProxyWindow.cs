/*
 * Edits the proxy settings kept in a protected file. Choosing the system proxy deletes the file,
 * while a manual proxy is validated and then written. The form is filled in from the stored
 * settings, and when none are stored the system option starts selected.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Ixveren.Licensing.Net48.Storage;

namespace NormeTix
{
	internal static class ProxyWindow
	{
		public static void Run(string app, UiTexts t, ProtectedFile file, Window owner = null)
		{
			Build(app, t, file, owner).ShowDialog();
		}

		public static Window Build(string app, UiTexts t, ProtectedFile file, Window owner)
		{
			var stored = file.Read<StoredProxy>();
			StackPanel panel;
			var w = Ui.Window(t.ProxyTitle + " — " + app, app, t.ProxyTitle, 440, out panel);
			// Parented to the given window, when there is one.
			if (owner != null) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }

			var system = new RadioButton { Content = t.ProxySystem, IsChecked = stored == null };
			var manual = new RadioButton { Content = t.ProxyManual, IsChecked = stored != null,
				Margin = new Thickness(0, 0, 0, 12) };
			panel.Children.Add(system);
			panel.Children.Add(manual);

			var host = Ui.Box(t.ProxyHost, panel, stored?.Host);
			// With no stored proxy the port box stays empty instead of showing 0.
			var port = Ui.Box(t.ProxyPort, panel, stored == null ? string.Empty : stored.Port.ToString(CultureInfo.InvariantCulture));
			var user = Ui.Box(t.ProxyUser, panel, stored?.UserName);
			var password = Ui.Secret(t.ProxyPassword, panel);
			var error = Ui.Error(panel);

			var buttons = Ui.Buttons(panel);
			Ui.Button(t.Close, buttons, false, true);
			Ui.Button(t.Save, buttons, true, false).Click += (_, _) =>
			{
				if (system.IsChecked == true)
				{
					file.Delete();
				}
				else if (!int.TryParse(port.Text, out var number) || number is < 1 or > 65535
					|| string.IsNullOrWhiteSpace(host.Text))
				{
					Ui.Show(error, t.ProxyInvalid);
					return;
				}
				else
				{
					// An empty password box keeps the stored password, so editing only the host or
					// port does not erase it. A blank user name is stored as null.
					file.Write(new StoredProxy
					{
						Host = host.Text.Trim(),
						Port = number,
						UserName = string.IsNullOrWhiteSpace(user.Text) ? null : user.Text.Trim(),
						Password = password.Password.Length == 0 ? stored?.Password : password.Password,
					});
				}
				Ui.Message(w, t.ProxyTitle, t.ProxySaved, Ixveren.Licensing.Ui.MessageKind.Info, t);
				w.Close();
			};
			w.Closed += (_, _) => password.Clear();
			return w;
		}
	}
}
