/*
 * Provides a Web API base controller whose services are static and shared by every controller
 * instance, set once through Initialize. Derived controllers call GetCurrentUser, which takes the
 * request principal and resolves it to a user through the shared identity store.
 */
using System.Web.Http;
using log4net;
using Microsoft.AspNet.SignalR.Hubs;
using MinoVel.Core.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;

namespace MinoVel.Service.Services
{
	public class BaseController : ApiController
	{
		private static readonly ILog Logger = LogManager.GetLogger("BaseController");
		internal static IIdentityStore IdentityStore { get; private set; }
		internal static IWebCache WebCache { get; private set; }
		internal static IWebService WebService { get; private set; }
		internal static INativeTemplateProvider NativeTemplateProvider { get; private set; }
		internal static ISecurityProvider SecurityProvider { get; private set; }

		/// <summary>
		/// Must run before any controller calls GetCurrentUser, since until then IdentityStore is
		/// null and the lookup would fail.
		/// </summary>
		internal static void Initialize(IIdentityStore identityStore, IWebCache webCache, IWebService webService,
			INativeTemplateProvider nativeTemplateProvider, ISecurityProvider securityProvider)
		{
			NativeTemplateProvider = nativeTemplateProvider;
			IdentityStore = identityStore;
			WebCache = webCache;
			SecurityProvider = securityProvider;
			WebService = webService;
		}

		protected IUser GetCurrentUser()
		{
			var principal = ActionContext.RequestContext.Principal;
			// An anonymous request stops here with NotAuthorizedException instead of reaching the
			// identity store.
			if (principal == null)
				throw new NotAuthorizedException();
			return IdentityStore.GetUser(principal);
		}
	}
}
