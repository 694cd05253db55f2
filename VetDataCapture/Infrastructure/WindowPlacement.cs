/*
 * GetPlacement and SetPlacement are a pair: SetPlacement parses the string that GetPlacement
 * writes. Numbers are written in invariant culture so a saved string reads back under any locale.
 * A placement with a wrong field count, an unparsable number or state, a zero size, or bounds off
 * the virtual screen is ignored.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Infrastructure
{
	/// <summary>
	/// Saves and restores a window's normal bounds and state as "left,top,width,height,state".
	/// </summary>
	public static class WindowPlacement
	{
		public static string GetPlacement(this Window window)
		{
			// While maximized or minimized, Left, Top and the actual size describe that state, so
			// RestoreBounds supplies the normal bounds instead.
			var bounds = window.WindowState == WindowState.Normal
				? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
				: window.RestoreBounds;
			// A minimized window is saved as Normal, so it never reopens minimized.
			var state = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
			return string.Join(",", new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height }.Select(v => v.ToString(CultureInfo.InvariantCulture))) + "," + state;
		}

		/// <summary>
		/// An empty or unreadable placement, or one that lies off every screen, leaves the window
		/// where it is.
		/// </summary>
		public static void SetPlacement(this Window window, string placement)
		{
			var parts = (placement ?? string.Empty).Split(',');
			if (parts.Length != 5
				|| !parts.Take(4).All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
				|| !Enum.TryParse(parts[4], out WindowState state))
			{
				return;
			}
			var values = parts.Take(4).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
			var bounds = new Rect(values[0], values[1], values[2], values[3]);
			var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
			// IntersectsWith holds even if only part of the saved rectangle is on a screen, so a
			// partly visible window is still restored.
			if (bounds.Width <= 0 || bounds.Height <= 0 || !screen.IntersectsWith(bounds))
			{
				return;
			}
			// Manual makes WPF use the Left and Top set below instead of the window's startup
			// location.
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = bounds.Left;
			window.Top = bounds.Top;
			window.Width = bounds.Width;
			window.Height = bounds.Height;
			window.WindowState = state;
		}
	}
}
