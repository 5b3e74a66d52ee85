/*
 * Identity user that adds a settable collection of Identity roles.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;

namespace PririDex.Server.WebApi.Authentication
{
	public class AppUser : IdentityUser
	{
		public IEnumerable<IdentityRole> Roles { get; set; }
	}
}
