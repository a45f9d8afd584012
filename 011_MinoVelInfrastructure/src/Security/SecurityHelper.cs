/*
 * Extension checks for whether a user belongs to any group flagged as admin or as guest; null
 * Groups gives false.
 */
using System.Linq;

namespace MinoVel.Infrastructure.Security
{
	public static class SecurityHelper
	{
		public static bool IsAdmin(this IUser user)
		{
			return user.Groups != null && user.Groups.Any(g => g.AdminGroup);
		}

		public static bool IsGuest(this IUser user)
		{
			return user.Groups != null && user.Groups.Any(g => g.GuestGroup);
		}
	}
}
