/*
 * Seeds the Identity store with users and roles. GetNormalizedUser builds the lower-case
 * "user@domain" key. InitializeUser uses that key to find an existing account by Email and to fill
 * the new user's name fields, then hashes the password and writes the user through a UserStore on
 * the given context. InitializeAsync seeds only an empty Users table: it adds any missing roles
 * and one confirmed admin account with a random password.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using System;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Authentication
{
	public class SeedData
	{
		static public string GetNormalizedUser(string sUsername, string sDomain)
		{
			return (sUsername + "@" + sDomain).ToLower();

		}

		static public async Task InitializeUser(AppDbContext context, UserManager<AppUser> userManager, string sUsername, string sDomain, string sPassword)
		{
			await InitializeUser(context, userManager, sUsername, sDomain, sPassword, null);
		}


		static public async Task InitializeUser(AppDbContext context, UserManager<AppUser> userManager, string sUsername, string sDomain, string sPassword, ClaimsPrincipal userClaim)
		{
			string normalizedUser = GetNormalizedUser(sUsername, sDomain);

			// Returns early when any stored Email equals the key, so calling this again for the
			// same user adds no duplicate.
			var usersList = context.Users.ToList();

			for (int i = 0; i < usersList.Count; i++)
			{
				if (usersList[i].Email == normalizedUser)
				{
					return;
				}
			}

			AppUser user = new()
			{
				Id = Guid.NewGuid().ToString("D"),
				Email = normalizedUser.ToLower(),
				NormalizedEmail = normalizedUser.ToUpper(),

				UserName = normalizedUser.ToLower(),
				NormalizedUserName = normalizedUser.ToUpper(),

				EmailConfirmed = true,
				SecurityStamp = Guid.NewGuid().ToString("D")
			};

			// With a principal, the Id and security stamp come from its name-identifier and
			// security-stamp claims. FindFirst returns null for a missing claim, so .Value throws,
			// the empty catch swallows it and the values set so far stay.
			if (userClaim != null)
			{
				try
				{
					user.Id = userClaim
					.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;

					user.SecurityStamp = userClaim
										.FindFirst("AspNet.Identity.SecurityStamp").Value;
				}
				catch { }
			}

			var passwordHasher = new PasswordHasher<AppUser>();

			user.PasswordHash = passwordHasher.HashPassword(user, sPassword);
			
			var userStore = new UserStore<AppUser>(context);
			await userStore.CreateAsync(user);
			await context.SaveChangesAsync();
		}

		static public async Task InitializeAsync(IServiceProvider serviceProvider)
		{
			using var context = new AppDbContext(
				serviceProvider.GetRequiredService<DbContextOptions<AppDbContext>>());

			// Any existing user skips the whole seed, roles included.
			if (context.Users.Any()) return; 

			string[] roleNames = { "Admin", "AWAdmin", "User" };
			using var roleManager = serviceProvider.GetRequiredService<RoleManager<IdentityRole>>();
			foreach (var role in roleNames)
			{
				// Creates only the roles not yet present.
				var roleExist = await roleManager.RoleExistsAsync(role);
				if (!roleExist)
					await roleManager.CreateAsync(new IdentityRole(role));
			}
			using var userManager = serviceProvider.GetRequiredService<UserManager<AppUser>>();

		
			AppUser user1 = new()
			{
				Email = "Xadmin@demo.example",
				NormalizedEmail = "XADMIN@DEMO.EXAMPLE",

				UserName = "Xadmin@demo.example",
				NormalizedUserName = "XADMIN@DEMO.EXAMPLE",

				EmailConfirmed = true,
				SecurityStamp = Guid.NewGuid().ToString("D")
			};

			var passwordHasher = new PasswordHasher<AppUser>();
			// A random seed password, so that none is fixed in the source; nothing signs in with it here.
			var hashed = passwordHasher.HashPassword(user1, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
			user1.PasswordHash = hashed;
			var userStore = new UserStore<AppUser>(context);
			await userStore.CreateAsync(user1);
			await context.SaveChangesAsync();		
			
		}
	}
}
