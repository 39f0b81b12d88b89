using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Welsalor.Models
{
	/// <summary>
	/// A token response plus the local time it was received. All expiry checks compare
	/// DateTime.UtcNow against IssuedUtc plus the stated lifetime.
	/// </summary>
	public class OAuthToken
	{

        // https://google.github.io/google-apis-for-unity/api/Google.Apis.Auth.OAuth2.Responses.TokenResponse.html

        /// <summary>
        /// Gets the access token for the authentication.
        /// </summary>
        [JsonProperty("access_token")]
		public string AccessToken { get; set; }

		/// <summary>
		/// Type of the token.
		/// </summary>
		[JsonProperty("token_type")]
		public string TokenType { get; set; }

		/// <summary>
		/// Custom JSON deserialization setter for the accessToken. This field seems to be
		/// used against service accounts.
		/// </summary>
		[JsonProperty("accessToken")]
		private string ImpersonatedAccessToken
		{
			set
			{
				// A response using the alternate "accessToken" key fills the same AccessToken
				// property; if both keys are present, the one read last wins.
				AccessToken = value;
			}
		}

		/// <summary>
		/// Token lifetime in seconds after they are issued.
		/// </summary>
		[JsonProperty("expires_in")]
		public long? ExpiresInSeconds { get; set; }

		/// <summary>
		/// Gets the refresh token for the authentication.
		/// </summary>
		[JsonProperty("refresh_token")]
		public string RefreshToken { get; set; }

		/// <summary>
		/// Gets the token scopes in space delimited format.
		/// </summary>
		[JsonProperty("scope")]
		public string Scope { get; set; }

		/// <summary>
		/// Gets the ID token.
		/// </summary>
		[JsonProperty("id_token")]
		public string IdToken { get; set; }

		/// <summary>
		/// Custom JSON deserialization setter for the ID token. This field seems to
		/// be only used against service accounts.
		/// </summary>
		[JsonProperty("token")]
		private string ImpersonatedIdToken
		{
			set
			{
				IdToken = value;
			}
		}

		/// <summary>
		/// Custom JSON deserialization setter for the access token expiration time. This
		/// field seems to be only used against service accounts. The time, e.g.
		/// "2026-12-19T15:00:00Z", becomes a lifetime from now.
		/// </summary>
		[JsonProperty("expireTime")]
		private string ImpersonatedAccessTokenExpireTime
		{
			set
			{
				IssuedUtc = DateTime.UtcNow;
				ExpiresInSeconds = (long)(DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) - IssuedUtc).TotalSeconds;
			}
		}

		/// <summary>
		/// Refresh token lifetime in seconds after they are issued.
		/// </summary>
		[JsonProperty("refresh_token_expires_in")]
		public long? RefreshTokenExpiresIn { get; set; }

		/// <summary>
		/// The time the response was issued (set by the receiver).
		/// </summary>
		[JsonProperty(Order = 2)]
		public DateTime IssuedUtc { get; set; }

		/// <summary>
		/// Gets the time at which the refresh token expires, on the basis of its issue time.
		/// </summary>
		[JsonIgnore]
		public DateTime? RefreshTokenExpiresUtc
		{
			get
			{
				if (RefreshTokenExpiresIn.HasValue)
				{
					// For example, a lifetime of 604800 seconds means the refresh token expires
					// seven days after IssuedUtc.
					return IssuedUtc.AddSeconds(RefreshTokenExpiresIn.Value);
				}
				return null;
			}
		}


		/// <summary>
		/// True when the token is unusable or has entered its refresh window.
		/// </summary>
		[JsonIgnore]
		public bool IsStale
		{
			get
			{
				return ShouldBeRefreshed();
			}
		}


		#region Constants and Constant-Like Properties

		/// <summary>
		/// Refresh is advised 225 seconds before expiry, and the token is treated as unusable 60
		/// seconds before expiry. For example, with ExpiresInSeconds 3600, the refresh window
		/// starts at issue plus 3375 seconds and the expiry window at issue plus 3540 seconds.
		/// </summary>
		internal const int TokenRefreshWindowSeconds = 225;
		internal const int TokenInvalidWindowSeconds = 60;

		#endregion Constants and Constant-Like Properties

		#region Derived and/or Wrapper Properties

		/// <summary>
		/// Gets the time at which the refresh window (for proactively detecting tokens approaching their
		/// expiration time) starts, if the relevant data are present.
		/// </summary>
		[JsonIgnore]
		internal DateTime? RefreshWindowStartUtc
		{
			get
			{
				if (this.ExpiresInSeconds == null)
				{
					return null;
				}
				return this.IssuedUtc.AddSeconds(this.ExpiresInSeconds.Value - OAuthToken.TokenRefreshWindowSeconds);
			}
		}

		/// <summary>
		/// Gets the time at which the expiry window (for proactively detecting tokens approaching their
		/// hard expiration time) starts, if the relevant data are present.
		/// </summary>
		[JsonIgnore]
		internal DateTime? ExpiryWindowStartUtc
		{
			get
			{
				if (this.ExpiresInSeconds == null)
				{
					return null;
				}
				return this.IssuedUtc.AddSeconds(this.ExpiresInSeconds.Value - OAuthToken.TokenInvalidWindowSeconds);
			}
		}

		#endregion Derived and/or Wrapper Properties

		#region Other Methods

		[Obsolete ( message: "Please use the TokenResponse.IsStale property instead." )]
		public bool IsExpired()
		{
			return this.ShouldBeRefreshed();
		}

		#endregion Other Methods

		internal bool ShouldBeRefreshed()
		{
			bool result;
			// A token that may no longer be used always needs refreshing. A usable one needs it
			// only once the refresh window has started.
			if ( this.MayBeUsed() )
			{
				result = DateTime.UtcNow >= this.RefreshWindowStartUtc;
			}
			else
			{
				result = true;
			}
			return result;
		}

		internal bool MayBeUsed()
		{
			// A token with no access or ID token, or with no lifetime, is never usable. IssuedUtc
			// must also be set, otherwise it stays at its default and the token reads as long
			// expired.
			if ( ( this.AccessToken != null || this.IdToken != null ) && this.ExpiresInSeconds != null )
			{
				return DateTime.UtcNow < this.ExpiryWindowStartUtc;
			}
			return false;
		}
	}
}
