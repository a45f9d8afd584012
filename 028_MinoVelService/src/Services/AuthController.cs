/*
 * Serves login, logout, the user list and the current user's details over Web API, and records
 * each login attempt and each logout as an event. Authenticate opens a session through
 * IdentityStore, returns the session id in the body and also stores it as a claim in a persistent
 * cookie. Deauthenticate closes that session and signs the cookie out. GetClientIp supplies the
 * address recorded with each event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Security.Claims;
using System.ServiceModel.Channels;
using System.Web;
using System.Web.Http;
using log4net;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Authorization;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.ViewModels.Read;
using MinoVel.Service.Tools;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;

namespace MinoVel.Service.Services
{
    public class AuthController : BaseController
    {
		private static readonly ILog Logger = LogManager.GetLogger("AuthController");
		
		/// <summary>
		/// Guest accounts are left out, and only the login and name fields are exposed.
		/// </summary>
		public IEnumerable<UserReadModel> GetUserList()
		{
			try
			{
				return
					SecurityProvider
						.GetUsers()
						.Where(u => !u.IsGuest())
						.Select(u => new UserReadModel
						{
							Login = u.Login,
							FirstName = u.FirstName,
							Surname = u.Surname,
							Patronymic = u.Patronymic
						});
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка при получении списка пользователей " + ex.StackTrace);
				throw new HttpServerErrorException("Ошибка в методе GetUserList " + ex.Message, ex);
			}
		}
		
#pragma warning disable IDE1006 // Стили именования
		[HttpPost]
		public HttpResponseMessage Authenticate(UserDTO userData)
		{
			try
			{
				// An empty login asks for a guest session instead of checking credentials.
				var res = string.IsNullOrEmpty(userData.user) ? IdentityStore.TryOpenGuestSession() : IdentityStore.OpenSession(userData);
				var user = SecurityProvider.GetUser(userData.user);
				if (res.ResultType == EAuthenticationResultType.InternalError)
					return Request.CreateResponse(HttpStatusCode.InternalServerError);
				if (res.ResultType == EAuthenticationResultType.WrongLogin || res.ResultType == EAuthenticationResultType.UserBlocked)
				{
					// When the login matches no user, the failed attempt is recorded under the id
					// of the $WebService node.
					var userId = Guid.Empty;
					if (user == null)
					{
						userId = WebCache.FindNode("$WebService").Id;
					}
					else
					{
						userId = user.Id;
					}
					var eventDesc =
						EventDesc.CreateAuthEventDesc(
							userId,
							EEventLogType.LoginFailed,
							GetClientIp(),
							userData.user,
							DateTime.UtcNow);

					WebService.EventClient.SendEventsRegisterRequest(eventDesc);
					return Request.CreateResponse(HttpStatusCode.Unauthorized);
				}

				// The session id goes out as the plain-text body and is also placed in the
				// authentication cookie.
				var response = Request.CreateResponse(HttpStatusCode.OK);
				response.Content = new StringContent(res.SessionId);
				CreateCookie(res, Request.GetOwinContext());

				Logger.InfoFormat("User={0}, token passed", userData.user);
				var eventDesc2 =
					EventDesc.CreateAuthEventDesc(
						user.Id,
						EEventLogType.LoginSuccess,
						GetClientIp(),
						userData.user,
						DateTime.UtcNow);

				WebService.EventClient.SendEventsRegisterRequest(eventDesc2);

				return response;
			}
			catch
			{
				// Any exception, including one raised while sending an event, ends as a bare 500
				// with nothing logged.
				return Request.CreateResponse(HttpStatusCode.InternalServerError);
			}
		}

		/// <summary>
		/// The identity's authentication type "Cookies" matches the scheme that Deauthenticate
		/// signs out. The Sid claim carries the session id, and the cookie is persistent with an
		/// expiry one year from now.
		/// </summary>
		public static void CreateCookie(AuthenticationResult rud, IOwinContext owinContext)
		{
			var identity = new ClaimsIdentity("Cookies");
			identity.AddClaim(new Claim(ClaimTypes.Sid, rud.SessionId));
			owinContext.Authentication.SignIn(
				new AuthenticationProperties { IsPersistent = true, ExpiresUtc = DateTimeOffset.Now.AddYears(1) }, identity);
		}

		/// <summary>
		/// Tries sources in this order: the OWIN remote address, the WCF remote endpoint property,
		/// the current HttpContext, and then the endpoint property looked up by type name. Returns
		/// null when none of them gives an address.
		/// </summary>
		private string GetClientIp(HttpRequestMessage request = null)
		{
			request = request ?? Request;

			var ctx = request.GetOwinContext();
			if (ctx != null && !string.IsNullOrEmpty(ctx.Request.RemoteIpAddress))
				return ctx.Request.RemoteIpAddress;

			if (request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
			{
				var prop = (RemoteEndpointMessageProperty)request.Properties[RemoteEndpointMessageProperty.Name];
				return prop.Address;
			}

			if (HttpContext.Current != null)
			{
				return HttpContext.Current.Request.UserHostAddress;
			}

			object obj;
			Request.Properties.TryGetValue(typeof(RemoteEndpointMessageProperty).FullName, out obj);
			var remoteProperty = obj as RemoteEndpointMessageProperty;
			if (remoteProperty != null)
			{
				return remoteProperty.Address;
			}

			return null;
		}

		[HttpGet, AuthorizeWebApi]
		public FullUserReadModel UserInfo()
		{
			try
			{
				// Copies the current user's profile fields into the read model. Any failure is
				// rethrown as HttpServerErrorException with the original message appended.
				var user = GetCurrentUser();
				var answer = new FullUserReadModel
				{
					FirstName = user.FirstName,
					Surname = user.Surname,
					Patronymic = user.Patronymic,
					Login = user.Login,
					Id = user.Id,
					ShortName = user.ShortName,
					Position = user.Position,
					Department = user.Department
				};
				return answer;
			}
			catch (Exception ex)
			{
				throw new HttpServerErrorException("Ошибка в методе UserInfo" + ex.Message, ex);
			}
		}

		[HttpPost]
		public bool Deauthenticate()
		{
			try
			{
				// The user is looked up before the session is closed, so the logout event can
				// carry the id and login taken from it.
				var user = IdentityStore.GetUser(ActionContext.RequestContext.Principal);
				IdentityStore.CloseSession(ActionContext.RequestContext.Principal);
				Request.GetOwinContext().Authentication.SignOut("Cookies");
				
				var eventDesc =
						EventDesc.CreateAuthEventDesc(
							user.Id,
							EEventLogType.Logout,
							GetClientIp(),
							user.Login,
							DateTime.UtcNow);

				WebService.EventClient.SendEventsRegisterRequest(eventDesc);
			}
			catch (Exception ex)
			{
				throw new HttpServerErrorException("Ошибка в методе Deauthenticate" + ex.Message, ex);
			}
			
			return false;
		}
#pragma warning restore IDE1006 // Стили именования
	}

	/// <summary>
	/// The lower-case property names are the field names the request body must use.
	/// </summary>
	public class UserDTO
	{
		public string user { get; set; }
		public string pass { get; set; }
	}
}
