/*
 * Builds the tray's context menu in a fixed order: disabled header lines for the app and licence
 * state, then action items whose clicks pass a key string to the open callback, then logout. Items
 * for offline, auto sign-in, updates and debug appear only when their flag is set or their
 * callback is non-null. The portal item is added later, once the asynchronous open check returns
 * true.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Ixveren.Licensing.Net48.Agent;

namespace NormeTix
{
	// The tray icon's menu: the licence state, then the agent's windows.
	internal sealed class TrayMenu
	{
		private readonly ContextMenu menu = new ContextMenu();
		private readonly Action<string> open;

		public TrayMenu(UiTexts texts, string app, Func<TrayStatus> status, Func<Task<bool>> portalOpen, Action<string> open,
			Uri portal, bool offline, Func<bool> autoSignIn, Action<bool> setAutoSignIn, bool updates, Func<bool> debugOn)
		{
			this.open = open;
			// Status is read once, so the menu shows a snapshot taken when it was built.
			var now = status();
			Header(app).FontWeight = FontWeights.SemiBold;
			Header(now.Pill);
			if (now.Account != null) Header(now.Account);
			menu.Items.Add(new Separator());
			if (offline)
			{
				Item(texts.OfflineTitle, "offline");
				Item(texts.ActivationTitle, "activation");
			}
			Item(texts.PasswordTitle, "password");
			Item(texts.ProxyTitle, "proxy");
			if (autoSignIn != null)
			{
				var auto = new MenuItem { Header = texts.Accounts.AutoSignIn, IsCheckable = true, IsChecked = autoSignIn() };
				// A checkable MenuItem toggles itself before raising Click, so IsChecked already
				// holds the new choice.
				auto.Click += (_, _) => setAutoSignIn(auto.IsChecked);
				menu.Items.Add(auto);
			}
			if (updates) Item(texts.TrayUpdates, "updates");
			if (debugOn != null)
			{
				// Not checkable: the tick only shows the debug state at build time; the click goes
				// to open.
				Item(texts.TrayDebug, "debug").IsChecked = debugOn();
				Item(texts.TrayReport, "report");
			}
			menu.Items.Add(new Separator());
			Item(texts.TrayForget, "logout");
			// Not awaited, so the menu can open before the portal check finishes.
			if (portal != null) _ = AddPortal(texts.TrayPortal, portal, portalOpen);
		}

		public void ShowAtCursor()
		{
			// Opened first so that its popup window exists when its handle is looked up.
			menu.IsOpen = true;
			// A tray menu closes on a click elsewhere only when its window is in the foreground.
			SetForegroundWindow((PresentationSource.FromVisual(menu) as HwndSource)?.Handle ?? IntPtr.Zero);
		}

		/// <summary>
		/// Disabled items act as read-only text lines.
		/// </summary>
		private MenuItem Header(string text)
		{
			var item = new MenuItem { Header = text, IsEnabled = false };
			menu.Items.Add(item);
			return item;
		}

		private MenuItem Item(string text, string what)
		{
			var item = new MenuItem { Header = text };
			item.Click += (_, _) => open(what);
			menu.Items.Add(item);
			return item;
		}

		private async Task AddPortal(string text, Uri portal, Func<Task<bool>> portalOpen)
		{
			if (!await portalOpen()) return;
			var item = new MenuItem { Header = text };
			item.Click += (_, _) => Process.Start(portal.AbsoluteUri);
			// Count - 2 places the item above the final separator and logout: with 10 items it
			// goes in at index 8.
			menu.Items.Insert(menu.Items.Count - 2, item);
		}

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr window);
	}
}
