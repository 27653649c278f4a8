/*
 * Shows a countdown while a save runs, and completes the task returned by Run once the window has
 * closed. The window refuses to close until the saved task finishes or the countdown reaches zero,
 * and the status line reports how the save ended.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NormeTix
{
	// Non-modal countdown: it does not block the host while it lasts, and the
	// remaining seconds keep decreasing until the window closes.
	internal sealed class CountdownWindow
	{
		/// <summary>
		/// Continuations run asynchronously, so code awaiting Run does not resume inside the Closed
		/// handler.
		/// </summary>
		private readonly TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);

		public Task Run(string app, string text, int seconds, Task<bool> saved, UiTexts t)
		{
			var w = Build(app, text, seconds, saved, t, out var start);
			w.Closed += (_, _) => done.TrySetResult(true);
			start();
			w.Show();
			return done.Task;
		}

		public static Window Build(string app, string text, int seconds, Task<bool> saved, UiTexts t,
			out Action start)
		{
			StackPanel panel;
			var w = Ui.Window(t.CountdownTitle(app), app, null, 460, out panel);
			Ui.Text(panel, text, true).FontSize = 15;
			var state = Ui.Muted(panel, t.Saving);
			var left = new TextBlock { Text = t.SecondsLeft(seconds), Style = Ui.Res<Style>(panel, "Ixveren.Title"),
				FontSize = 24, Margin = new Thickness(0, 4, 0, 10) };
			panel.Children.Add(left);
			var bar = new ProgressBar { Maximum = seconds, Value = seconds };
			panel.Children.Add(bar);
			var buttons = Ui.Buttons(panel);
			var closeNow = Ui.Button(t.CloseNow, buttons, true, false);
			closeNow.IsEnabled = false;
			closeNow.Click += (_, _) => w.Close();

			var canClose = false;
			// Cancelling Closing blocks every close attempt until canClose is set.
			w.Closing += (_, e) => e.Cancel = !canClose;
			saved.ContinueWith(s => w.Dispatcher.BeginInvoke(new Action(() =>
			{
				// A faulted or cancelled save, or one that returns false, shows the failure text.
				state.Text = s.Status == TaskStatus.RanToCompletion && s.Result ? t.Saved : t.SaveFailed;
				canClose = true;
				closeNow.IsEnabled = true;
			})), TaskScheduler.Default);

			var remaining = seconds;
			var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			timer.Tick += (_, _) =>
			{
				remaining--;
				bar.Value = remaining;
				// With seconds = 3, the bar reads 2, 1 and 0 on successive ticks, and the window
				// closes on the third tick even if the save has not finished. Math.Max keeps a
				// start value of zero or less from showing a negative count.
				left.Text = t.SecondsLeft(Math.Max(remaining, 0));
				if (remaining <= 0) { canClose = true; w.Close(); }
			};
			w.Closed += (_, _) => timer.Stop();
			start = timer.Start;
			return w;
		}
	}
}
