using System;
using UnityEngine;
using Range = UnityEngine.SocialPlatforms.Range;

namespace Prinovio
{
	/// <summary>
	/// This class defines a couple of helper extension methods for UnityEngine.SocialPlatforms.Range.
	/// </summary>
	internal static class RangeExtensions
	{
		/// <summary>
		/// Gets the last integer included in the range, or
		/// throws an exception if the range is empty.
		/// </summary>
		public static int Last(this Range range)
		{
			if (range.count == 0)
				throw new InvalidOperationException("Empty range has no to()");
			// The range is half-open, so from 3 with count 4 covers 3 to 6 and Last is 6.
			return range.from + range.count - 1;
		}

		/// <summary>
		/// Returns true if the given integer is included in the range.
		/// </summary>
		public static bool Contains(this Range range, int num)
		{
			// An empty range contains no number.
			return (num >= range.from) && (num < (range.from + range.count));
		}
	}
}
