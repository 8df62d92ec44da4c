/*
 * Enforces a fixed-length trial on Windows by keeping its start date in Preferences and in two
 * files, under the user's and the machine's application data folders. It always takes the earliest
 * of these dates. DaysLeft counts from that start and resists a clock set back. CheckAsync turns
 * an ended trial into a Forbidden ApiException when the server says the product is not licensed.
 * Every read of Start writes the chosen date back to all three places.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Best.Api.Contracts;
using Best.ApiClient;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Best.Mobile.Core.Services;

/// <summary>The Windows application's 14-day trial, from the first time it runs. On every platform
/// but Windows there is no trial, and the check below does nothing.</summary>
/// <remarks>The start is kept in Preferences and the profile for the user and in ProgramData for
/// the machine, so reinstalling for the same user does not restart the trial, and the trial belongs
/// to the computer rather than any one user's folder.</remarks>
public static class AppTrial
{
	/// <summary>The length of the trial, in days, from the start.</summary>
	public const int Days = 14;

	// The start of the trial is kept in the profile and on the machine: a different system folder
	// each way. Preferences alone is per user, so a second user account on the same machine would
	// otherwise restart it; the machine copy makes the trial a property of the machine.
	const string StartKey = "app.trial.start";
	/// <summary>
	/// The latest day DaysLeft has seen, kept only in Preferences.
	/// </summary>
	const string SeenKey = "app.trial.seen";

	static string FilePath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Best", "app-trial.dat");

	static string MachineFilePath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
		"Ixdenor", "Best", "app-trial.dat");

	static IEnumerable<string> FilePaths
		=> new[] { FilePath, MachineFilePath };

	/// <summary>Whether the trial applies: only on Windows.</summary>
	public static bool Applies => DeviceInfo.Platform == DevicePlatform.WinUI;

	/// <summary>The trial's start date: the earliest remembered of the profile and the machine, so
	/// neither a reinstall nor a second user account on the same machine restarts it. The first
	/// time the application runs, nothing is kept yet and today's date is kept everywhere.</summary>
	public static DateTime Start
	{
		get
		{
			var today = DateTime.Today;
			List<DateTime> kept = [];
			// A missing or malformed value fails the exact yyyy-MM-dd parse and is left out.
			if (DateTime.TryParseExact(
				Preferences.Get(StartKey, string.Empty), "yyyy-MM-dd", CultureInfo.InvariantCulture,
				DateTimeStyles.None, out var fromProfile))
				kept.Add(fromProfile);
			try
			{
				foreach (var path in FilePaths)
				{
					if (File.Exists(path)
						&& DateTime.TryParseExact(File.ReadAllText(path).Trim(), "yyyy-MM-dd",
							CultureInfo.InvariantCulture, DateTimeStyles.None, out var fromFile))
						kept.Add(fromFile);
				}
			}
			catch (IOException) { }
			// Earliest wins. A profile value of the 2nd, a user file of the 5th and no machine
			// file give the 2nd, which Remember then writes to the machine file.
			var start = kept.Count > 0 ? kept.Min() : today;
			// Re-save a lost keeper from the remaining ones, so as long as any survives
			// the trial keeps its date.
			Remember(start);
			return start;
		}
	}

	/// <summary>Saves the start to Preferences and to the profile and machine files, all in the
	/// same yyyy-MM-dd shape.</summary>
	static void Remember(DateTime start)
	{
		var text = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		Preferences.Set(StartKey, text);
		foreach (var path in FilePaths)
		{
			// Each file is tried on its own, so a machine folder that cannot be written does not
			// stop the profile copy.
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				File.WriteAllText(path, text);
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>Days left in the trial, 0 once it is over. The last day seen is kept in the profile
	/// and only goes forward, so a clock turned back by more than a day ends the trial rather than
	/// extending it.</summary>
	public static int DaysLeft
	{
		get
		{
			var now = DateTime.Today;
			// With seen on the 10th, a clock reading the 8th is before the 9th and returns 0. A
			// reading of the 9th is allowed but leaves seen at the 10th. If the key is absent or
			// unreadable, seen stays DateTime.MinValue, so today is stored.
			if (DateTime.TryParseExact(
					Preferences.Get(SeenKey, string.Empty), "yyyy-MM-dd", CultureInfo.InvariantCulture,
					DateTimeStyles.None, out var seen) && now < seen.AddDays(-1)) return 0;
			if (now > seen)
				Preferences.Set(SeenKey, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
			// Whole days since the start: a start on the 1st read on the 5th gives 14 - 4 = 10.
			// From the 15th on, the result is clamped at 0.
			return Math.Max(0, Days - (int)(now - Start).TotalDays);
		}
	}

	const string Ended = "The 14-day trial of the Best Windows app has ended and cannot start again " +
		"on this computer. Connect it to your own licensed Best server, or contact our sales team at " +
		"sales@vendor.example to buy this product.";

	/// <summary>Checks the trial: once the trial on this Windows machine is over, it refuses unless
	/// the server's licence says the product is licensed.</summary>
	public static async Task CheckAsync(string server)
	{
		// The licence is asked for only once the trial is over, so no server call is made during
		// the trial.
		var over = Applies && DaysLeft == 0;
		if (over)
		{
			var license = await BestApi.GetLicenseAsync(server);
			// A null licence leaves over false, so only an answer saying not licensed leads to the
			// refusal.
			over = license is not null && !license.Licensed;
		}
		if (over) throw new ApiException(HttpStatusCode.Forbidden, Ended);
	}

	/// <summary>The trial's note for the sign-in card: none where the trial does not apply or the
	/// server's licence covers the app; the message <see cref="CheckAsync"/> refuses with once it
	/// is over; else the days left.</summary>
	public static async Task<string?> NoteAsync(string server)
	{
		if (!Applies) return null;
		var left = DaysLeft;
		LicenseInfoDto? license = null;
		// An ApiException from the licence call is swallowed so the note still shows the trial
		// state.
		try { license = await BestApi.GetLicenseAsync(server); }
		catch (ApiException) { }
		if (license?.Licensed == true) return null;
		return left == 0 ? Ended : $"Trial: {left} of {Days} days left on this computer.";
	}
}
