/*
 * Simple holders for login tokens and two-factor data, each with an IsNone check and a shared None
 * instance that passes that check.
 */
namespace Torbeno.Mobile
{
	public class AuthorizationParameters
	{
		public string AccessToken { get; }
		public string RefreshToken { get; }

		/// <summary>
		/// Only the access token decides emptiness: a blank access token makes the value count as
		/// none even when a refresh token is present.
		/// </summary>
		public bool IsNone => string.IsNullOrWhiteSpace(AccessToken);

		public AuthorizationParameters(string accessToken, string refreshToken)
		{
			AccessToken = accessToken;
			RefreshToken = refreshToken;
		}

		/// <summary>
		/// Built from two empty strings, so IsNone is true for it.
		/// </summary>
		public static AuthorizationParameters None { get; } = new AuthorizationParameters("", "");
	}

	public class AuthorizationParameters2FA
	{
		public TwoFactorParameterInfo TFPI { get; }
		public string SettingsKey { get; }

		/// <summary>
		/// A SettingsKey made only of whitespace still counts as present here, because it is tested
		/// with IsNullOrEmpty, unlike the token.
		/// </summary>
		public bool IsNone => TFPI == null || string.IsNullOrWhiteSpace(TFPI.Token) || string.IsNullOrEmpty(SettingsKey);

		public AuthorizationParameters2FA(TwoFactorParameterInfo tfpi, string settingsKey)
		{
			TFPI = tfpi;
			SettingsKey = settingsKey;
		}

		/// <summary>
		/// A null TFPI already makes IsNone true.
		/// </summary>
		public static AuthorizationParameters2FA None { get; } = new AuthorizationParameters2FA(null, "");
	}
}
