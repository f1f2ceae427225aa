/*
 * Runs Google's OAuth 2.0 sign-in for a desktop app and holds the resulting parameters so Google
 * Data services can make authorised requests. Login builds a space-separated scope list from the
 * chosen ApiScope and opens a login dialog on the authorization URL. It then exchanges the code
 * the dialog captured for an access token. CopyToService and GetRequestSettings hand the shared
 * _parameters to callers, and the helper properties derive a mailbox name and a domain from the
 * stored addresses.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Google.GData.AccessControl;
using Google.GData.Apps;
using Google.GData.Client;
using Google.GData.Extensions.Apps;

namespace WelmeLin.Framework.DotHelper
{
	public class GmailCredentials
	{
		/// <summary>
		/// Chooses which scope Login appends after the email scope.
		/// </summary>
		public ApiScope _api;

		public string _authEmail;

		public string _destEmail;

		public string _consumerKey;

		public string _consumerSecret;

		public OAuth2Parameters _parameters;

		unsafe public GmailCredentials(char *szEmail, char *szPassword, char *szAuthUser)
		{
			SetCredentials( szEmail, szPassword, szAuthUser);
		}

		public GmailCredentials(ApiScope api)
		{
			_api = api;
			this.Init();
		}

		/// <summary>
		/// Init runs first so that any fields not set here start out as empty strings rather than
		/// null.
		/// </summary>
		unsafe public void SetCredentials(char* szEmail, char* szPassword, char* szAuthUser)
		{
			this.Init();
			this._consumerKey = new string(szAuthUser);
			this._consumerSecret = new string(szPassword);
			this.Login();
		}

		public RequestSettings GetRequestSettings()
		{
			RequestSettings requestSettings = new RequestSettings("Address Magic", this._parameters);
			requestSettings.AutoPaging = true;
			requestSettings.UseSSL = true;
			return requestSettings;
		}

		public bool IsEpreserver
		{
			get
			{
				return this._consumerKey.Contains("YOUR_CLIENT_ID_PREFIX");
			}
		}

		public string DomainForEmail
		{
			get
			{
				string str = "abc@gmail.com";
				if (this._authEmail != "")
				{
					str = this._authEmail;
				}
				if (this._destEmail != "")
				{
					str = this._destEmail;
				}
				string[] strArrays = str.Split(new char[] { '@' });
				if (strArrays.Length <= 1)
				{
					return "";
				}
				return strArrays[1];
			}
		}

		public string FeedMailbox
		{
			get
			{
				string str = "default";
				if (!string.IsNullOrEmpty(this._destEmail))
				{
					str = this._destEmail;
				}
				return str;
			}
		}

		/// <summary>
		/// The access token is only set once the token exchange at the end of Login has run.
		/// </summary>
		public bool IsValid()
		{
			return !string.IsNullOrEmpty(this._parameters.AccessToken);
		}

		/// <summary>
		/// Must follow Login, since the factory takes _parameters as it stands.
		/// </summary>
		public void CopyToService(Service service)
		{
			GOAuth2RequestFactory gOAuth2RequestFactory = new GOAuth2RequestFactory(service.ServiceIdentifier, "Address Magic", this._parameters);
			gOAuth2RequestFactory.UseGZip = true;
			gOAuth2RequestFactory.UseSSL = true;
			service.RequestFactory = gOAuth2RequestFactory;
		}

		public void CopyToQuery(FeedQuery query)
		{
		}

		public Uri CreateUri(Uri uri)
		{
			return uri;
		}

		public Uri CreateUri(string uri)
		{
			return new Uri(uri);
		}

		public string ExtractUser(string email, bool defaultIsDefault)
		{
			string str = "";
			if (defaultIsDefault)
			{
				str = "default";
			}
			string[] strArrays = email.Split(new char[] { '@' });
			if (strArrays.Length > 0)
			{
				str = strArrays[0];
			}
			return str;
		}

		public string ExtractDomain(string email, bool gmailIsDefault)
		{
			string str = "";
			if (gmailIsDefault)
			{
				str = "gmail.com";
			}
			string[] strArrays = email.Split(new char[] { '@' });
			if (strArrays.Length > 1)
			{
				str = strArrays[1];
			}
			return str;
		}

		protected void Init()
		{
			this._authEmail = "";
			this._destEmail = "";
			this._consumerKey = "";
			this._consumerSecret = "";
		}

		protected void Login()
		{
			string str;
			string redirectUri = "urn:ietf:wg:oauth:2.0:oob";
			// The trailing space separates this scope from the one appended below. An unmatched
			// _api leaves only this scope.
			string[] authToken = new string[] { "https://www.googleapis.com/auth/userinfo.email " };
			str = string.Concat(authToken);
			switch (this._api)
			{
				case ApiScope.ApiScopeContacts:
				{
					str = string.Concat(str, "https://www.google.com/m8/feeds");
					break;
				}
				case ApiScope.ApiScopeCalendar:
				{
					str = string.Concat(str, "https://www.googleapis.com/auth/calendar");
					break;
				}
				case ApiScope.ApiScopeCalendarReadOnly:
				{
					str = string.Concat(str, "https://www.googleapis.com/auth/calendar.readonly");
					break;
				}
				case ApiScope.ApiScopeEmail:
				{
					str = string.Concat(str, "https://www.googleapis.com/auth/gmail.modify");
					break;
				}
				case ApiScope.ApiScopeEmailReadOnly:
				{
					str = string.Concat(str, "https://www.googleapis.com/auth/gmail.readonly");
					break;
				}
			}
			OAuth2Parameters oAuth2Parameter = new OAuth2Parameters()
			{
				ClientId = this._consumerKey,
				ClientSecret = this._consumerSecret,
				RedirectUri = redirectUri,
				Scope = str
			};
			this._parameters = oAuth2Parameter;
			// The redirect URI is Google's out-of-band value, so the code comes back inside the
			// dialog rather than through a local redirect.
			Uri oAuthLoginUri = new Uri(OAuthUtil.CreateOAuth2AuthorizationUrl(this._parameters));
			Application.EnableVisualStyles();
			GoogleLoginDialog googleLoginDialog = new GoogleLoginDialog(oAuthLoginUri, redirectUri);
			DialogResult oAuthLoginResult = googleLoginDialog.ShowDialog();
			googleLoginDialog.Close();
			// On cancel, _parameters holds no access token, so IsValid stays false.
			if (oAuthLoginResult != DialogResult.OK)
			{
				return;
			}
			this._parameters.AccessCode = googleLoginDialog.OAuthVerifierToken;
			OAuthUtil.GetAccessToken(this._parameters);
		}
	}
}
