/*
 * Static helpers that build themed windows as a vertical StackPanel body. Each adder appends to
 * the given panel and returns the element, so callers can wire events and read values. Styles are
 * found by key through the panel, so a window's body must be in place before content is added.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Ixveren.Licensing.Ui;

namespace NormeTix
{
	// The building blocks of the agent's themed windows.
	internal static class Ui
	{
		public static Window Window(string title, string app, string header, double width, out StackPanel panel)
		{
			var w = ThemedWindow.Create(title, width, AppIcon.Current, header);
			panel = new StackPanel();
			// The body is attached before any style lookup from the panel, so those lookups can
			// reach the window's resources.
			ThemedWindow.SetBody(w, panel);
			// Without a brand header the app is named at the top of the body.
			if (header == null) panel.Children.Add(new TextBlock { Text = app, Style = Res<Style>(panel, "Ixveren.Title") });
			return w;
		}

		/// <summary>
		/// Bold switches to SemiBold; the 14-unit bottom margin spaces paragraphs.
		/// </summary>
		public static TextBlock Text(StackPanel panel, string text, bool bold) =>
			Add(panel, new TextBlock { Text = text, Style = Res<Style>(panel, "Ixveren.Body"),
				FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 14) });

		public static TextBlock Label(StackPanel panel, string text) =>
			Add(panel, new TextBlock { Text = text, Style = Res<Style>(panel, "Ixveren.Label") });

		public static TextBlock Muted(StackPanel panel, string text) =>
			Add(panel, new TextBlock { Text = text, Style = Res<Style>(panel, "Ixveren.Muted") });

		/// <summary>
		/// Collapsed takes no space until Show reveals it with a message.
		/// </summary>
		public static TextBlock Error(StackPanel panel) =>
			Add(panel, new TextBlock { Style = Res<Style>(panel, "Ixveren.Error"), Visibility = Visibility.Collapsed });

		public static void Show(TextBlock error, string text)
		{
			error.Text = text;
			error.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// A right-aligned row with 20 units above it, for dialog buttons.
		/// </summary>
		public static StackPanel Buttons(StackPanel panel) =>
			Add(panel, new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(0, 20, 0, 0) });

		public static Button Button(string text, StackPanel row, bool isDefault, bool isCancel)
		{
			var button = Add(row, new Button { Content = text, IsDefault = isDefault, IsCancel = isCancel, Margin = new Thickness(8, 0, 0, 0) });
			// Only the default button keeps the primary look; every other button gets the
			// secondary style.
			if (!isDefault) button.Style = Res<Style>(row, "Ixveren.SecondaryButton");
			return button;
		}

		public static void Link(string text, StackPanel panel, Action action)
		{
			var link = new Hyperlink(new Run(text));
			link.Click += (_, _) => action();
			Add(panel, new TextBlock(link) { Margin = new Thickness(0, 0, 0, 14) });
		}

		public static PasswordBox Secret(string caption, StackPanel panel)
		{
			Label(panel, caption);
			return Add(panel, new PasswordBox());
		}

		public static TextBox Box(string caption, StackPanel panel, string text)
		{
			Label(panel, caption);
			// A null text becomes empty, so the box never holds null.
			return Add(panel, new TextBox { Text = text ?? string.Empty });
		}

		/// <summary>
		/// FindResource throws when the key cannot be found, so a missing style fails loudly.
		/// </summary>
		public static T Res<T>(FrameworkElement element, string key) => (T)element.FindResource(key);

		public static void Id(DependencyObject element, string automationId) =>
			AutomationProperties.SetAutomationId(element, automationId);

		/// <summary>
		/// An OK-only dialog whose single button is labelled from texts.
		/// </summary>
		public static void Message(Window owner, string title, string text, MessageKind kind, UiTexts texts) =>
			MessageDialog.Show(owner, title, text, kind, MessageButtons.Ok, texts.Ok, null);

		private static T Add<T>(Panel panel, T element) where T : UIElement
		{
			panel.Children.Add(element);
			return element;
		}
	}
}
