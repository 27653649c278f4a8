/*
 * Shows LoginLayout's sign-in window modally and turns the user's action into a LoginAnswer. Click
 * handlers set the shared answer and close the window, and Ask returns it after ShowDialog ends;
 * closing the window any other way leaves it Cancelled.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Ui;

namespace NormeTix
{
	// The sign-in prompt: LoginLayout's window, answered by its buttons and links.
	internal static class LoginWindow
	{
		public static LoginAnswer Ask(string app, LoginRequest request, UiTexts t, AgentHost host, Action proxy)
		{
			var answer = LoginAnswer.Cancelled;
			var accounts = host.HasAccounts;
			// Without host accounts, null entries and a null auto-sign-in state are passed, so
			// neither the accounts combo nor the checkbox is built.
			var layout = LoginLayout.Build(null, app, AppIcon.Current, host.Hello?.AppVersion, request.Email, t.Login(app),
				host.Agents?.Offline != null, proxy != null,
				accounts ? request.Accounts.Select(a => new LoginAccountEntry(a.Email, a.Remembered)).ToList() : null,
				t.Accounts, accounts ? request.AutoSignIn : (bool?)null, host.ForgetAccount);
			layout.ShowError(request.Message);

			layout.SignIn.Click += (_, _) =>
			{
				var auto = layout.AutoSignIn?.IsChecked == true;
				// An empty e-mail keeps the window open with a message. The password is read
				// before Close, because closing clears it.
				if (layout.IsRememberedSelected) answer = LoginAnswer.Remembered(layout.EmailText, auto);
				else if (layout.EmailText.Length == 0) { layout.ShowError(t.EmailRequired); return; }
				else answer = LoginAnswer.SignIn(layout.EmailText, layout.Password.Password, auto);
				layout.Window.Close();
			};
			if (layout.Offline != null) layout.Offline.Click += (_, _) =>
			{
				// A false result from activation leaves the login window open.
				if (!ActivationWindow.Run(app, t, host, layout.Window)) return;
				answer = LoginAnswer.Activated;
				layout.Window.Close();
			};
			if (layout.Proxy != null) layout.Proxy.Click += (_, _) => proxy();
			layout.Forgot.Click += (_, _) => Process.Start(AgentConfig.ProductionNode.AbsoluteUri);
			layout.Window.ShowDialog();
			return answer;
		}
	}
}
