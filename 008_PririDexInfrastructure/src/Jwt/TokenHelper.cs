using System.Collections.Concurrent;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace PririDex.Infrastructure.Jwt
{
   /// <summary>
   /// Issues and reads the session tokens: HMAC-SHA256 signed JWTs carrying the user name
   /// (unique_name), the user id (nameid), the serverToken and one seltavanGroup claim
   /// ("id#name") per group. The signing key is a random secret kept in the server's KeyStore
   /// directory, made on first use.
   /// </summary>
   public static class TokenHelper
   {
      /// <summary>
      /// Lifetime of a token issued without an explicit one.
      /// </summary>
      public static readonly TimeSpan DefaultLifetime = TimeSpan.FromDays( 1 );

      private const string SigningKeyFileName = "jwt-signing.key";
      private static readonly ConcurrentDictionary<string, SymmetricSecurityKey> SigningKeys = new();

      public static string GenerateToken( Claim[] claims, IConfiguration configuration ) =>
         GenerateToken( claims, configuration, DefaultLifetime );

      public static string GenerateToken( Claim[] claims, IConfiguration configuration, TimeSpan lifetime )
      {
         DateTime now = DateTime.UtcNow;
         var token = new JwtSecurityToken(
            claims: claims,
            notBefore: now,
            expires: now.Add( lifetime ),
            signingCredentials: new SigningCredentials( GetSigningKey( configuration ), SecurityAlgorithms.HmacSha256 ) );
         return new JwtSecurityTokenHandler().WriteToken( token );
      }

      /// <summary>
      /// True when the token is well formed and signed with this server's key. The expiry is not
      /// checked here; see <see cref="CheckTokenTime"/>.
      /// </summary>
      public static bool CheckToken( string token, IConfiguration configuration )
      {
         if ( string.IsNullOrWhiteSpace( token ) ) return false;
         try
         {
            new JwtSecurityTokenHandler().ValidateToken( token, new TokenValidationParameters
            {
               ValidateIssuer = false,
               ValidateAudience = false,
               ValidateLifetime = false,
               ValidateIssuerSigningKey = true,
               RequireSignedTokens = true,
               IssuerSigningKey = GetSigningKey( configuration )
            }, out _ );
            return true;
         }
         catch ( Exception exc ) when ( exc is SecurityTokenException or ArgumentException )
         {
            return false;
         }
      }

      /// <summary>
      /// True when the token can be read and has not expired yet; the signature is not checked.
      /// </summary>
      public static bool CheckTokenTime( string token ) =>
         Read( token ) is { } jwt && jwt.ValidTo > DateTime.UtcNow;

      /// <summary>
      /// The token's claims as written, or null when the token cannot be read.
      /// </summary>
      public static List<Claim>? ReadToken( string token ) => Read( token )?.Claims.ToList();

      public static string? ReadUserFromToken( string token ) => ReadClaim( token, JwtRegisteredClaimNames.UniqueName );

      /// <summary>
      /// The nameid claim as a number; 0 when it is missing or not a number.
      /// </summary>
      public static int ReadUserIdFromToken( string token ) =>
         int.TryParse( ReadClaim( token, JwtRegisteredClaimNames.NameId ), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id ) ? id : 0;

      public static string ReadServerToken( string token ) => ReadClaim( token, "serverToken" ) ?? string.Empty;

      /// <summary>
      /// The ids of the "id#name" seltavanGroup claims; claims without a numeric id are skipped.
      /// </summary>
      public static List<int> ReadGroupIdsFromToken( string token ) =>
         ( Read( token )?.Claims ?? [] )
            .Where( claim => claim.Type == "seltavanGroup" )
            .Select( claim => claim.Value.Split( '#' )[0] )
            .Select( id => int.TryParse( id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int groupId ) ? (int?)groupId : null )
            .Where( id => id.HasValue )
            .Select( id => id!.Value )
            .ToList();

      private static string? ReadClaim( string token, string type ) =>
         Read( token )?.Claims.FirstOrDefault( claim => claim.Type == type )?.Value;

      private static JwtSecurityToken? Read( string token )
      {
         var handler = new JwtSecurityTokenHandler();
         if ( string.IsNullOrWhiteSpace( token ) || !handler.CanReadToken( token ) ) return null;
         try
         {
            return handler.ReadJwtToken( token );
         }
         catch ( Exception exc ) when ( exc is SecurityTokenException or ArgumentException )
         {
            return null;
         }
      }

      /// <summary>
      /// Reads the key file from the KeyStore directory, writing a new random key there when
      /// there is none yet.
      /// </summary>
      private static SymmetricSecurityKey GetSigningKey( IConfiguration configuration )
      {
         string keyStore = configuration["KeyStore"] ?? string.Empty;
         if ( string.IsNullOrWhiteSpace( keyStore ) || !Directory.Exists( keyStore ) )
            throw new InvalidOperationException( "KeyStore is not set or does not exist; tokens cannot be signed or checked." );

         string path = Path.GetFullPath( Path.Combine( keyStore, SigningKeyFileName ) );
         return SigningKeys.GetOrAdd( path, static keyPath =>
         {
            if ( !File.Exists( keyPath ) )
            {
               try
               {
                  using var stream = new FileStream( keyPath, FileMode.CreateNew, FileAccess.Write );
                  stream.Write( RandomNumberGenerator.GetBytes( 64 ) );
               }
               catch ( IOException ) when ( File.Exists( keyPath ) )
               {
                  // Another process wrote the key first; its key is used.
               }
            }
            return new SymmetricSecurityKey( File.ReadAllBytes( keyPath ) );
         } );
      }
   }
}
