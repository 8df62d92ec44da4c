/*
 * Turns an image name into an ImageSource. Off Windows the name passes straight through. On
 * Windows the screen density picks a scale-suffixed PNG from the application folder.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace Best.Mobile.Core;

/// <summary>The product's pictures. On Windows the scaled file that suits the screen's density is
/// taken from the application folder, with the 100% one as the fallback. Everywhere else Source is
/// the image itself.</summary>
public static class BestImages
{
	// The device-independent scales the project's images come at, lowest first.
	static readonly int[] Scales = [100, 125, 150, 200, 400];

	/// <summary>An image a XAML ImageSource property takes.</summary>
	public static ImageSource Source(string name)
	{
		if (DeviceInfo.Platform != DevicePlatform.WinUI) return name;
		string stem = Path.GetFileNameWithoutExtension(name);
		// Density 1.5 gives 150 and picks 150, and 1.3 gives 130 and takes the next scale up, 150.
		// The one-point allowance lets 124.9 still pick 125.
		double wanted = DeviceDisplay.MainDisplayInfo.Density * 100;
		// The lowest scale at least as large as the screen's.
		int scale = Scales.FirstOrDefault(s => s >= wanted - 1d);
		// Above 4x density no scale matches and FirstOrDefault yields 0, so 400 is used.
		if (scale == 0) scale = Scales[^1];
		foreach (int option in new[] { scale, 100 })
		{
			string file = Path.Combine(AppContext.BaseDirectory, $"{stem}.scale-{option}.png");
			if (File.Exists(file)) return ImageSource.FromFile(file);
		}
		// With neither file present, the bare name is returned, as on other platforms.
		return name;
	}
}
