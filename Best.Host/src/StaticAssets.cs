using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace Best.Host;

// The folders the platform serves, in one place.
//
// Every static-file pipeline serves the same folders, so the list lives here
// rather than being repeated at each of them.  How a file is compressed and
// how long it is cached are both decided from its path by the same rules.
//
// There are two lists, because compressibility and how long a file may be
// cached cut the folders differently.
//
public static class StaticAssets
{
	// How long the help pages may be reused.
	//
	public static readonly TimeSpan HelpFor = TimeSpan.FromHours(1);

	// How long a versioned build may be held on to:  one day.
	//
	public static readonly TimeSpan VersionedFor = TimeSpan.FromDays(1);

	//
	// What is compressed on the way out.  What isn't here is sent as it is.
	//
	private static readonly PathString[] Compressible =
	[
		"/_content",
		"/_framework",

		"/css",
		"/js",
		"/lib",

		"/images",
		"/icons",

		"/help",
		"/documents",

		"/themes",
		"/fonts",
	];

	//
	// Which paths are built per application version and may therefore be
	// cached for VersionedFor.
	//
	private static readonly PathString[] Versioned =
	[
		"/_content",
		"/_framework",

		"/css",
		"/js",
		"/lib",
		"/images",
		"/icons",
		"/fonts",
	];

	//
	// Whether a response for this path is compressed.
	//
	public static bool IsCompressible( PathString path )
	{
		// Matching is by whole segments and ignores case, so "/CSS/site.css" and "/css" match
		// "/css" but "/cssx/a.css" does not.
		return Compressible.Any( folder => path.StartsWithSegments( folder, StringComparison.OrdinalIgnoreCase ) );
	}

	//
	// How long a response for this path is cacheable, or nothing where it isn't.
	//
	public static TimeSpan? CacheFor( PathString path )
	{
		//
		// Help first, with its own shorter time.
		//
		if ( path.StartsWithSegments( "/help", StringComparison.OrdinalIgnoreCase ) )
		{
			// This check runs before the versioned list, so help keeps its one hour even if
			// "/help" were ever added to Versioned.
			return HelpFor;
		}

		// "/documents" and "/themes" are compressed but not listed here, so they get null and are
		// not cached, like any path outside both lists.
		return Versioned.Any( folder => path.StartsWithSegments( folder, StringComparison.OrdinalIgnoreCase ) ) ? VersionedFor : null;
	}
}
