/*
 * Tracks live SignalR connections per user, pushes notifications and node changes to them, and
 * serves files from the web folder. EventHub keeps a static map from connection id to the caller
 * proxy and user id. The map is filled on connect for users that IdentityStore recognises and
 * emptied on disconnect, and the static send and check methods use it under a lock. Initialize
 * must run before clients connect, because the hub reads its services from static properties.
 * FilesController rejects paths that leave the web folder and answers 304 when the client's ETag
 * matches the file's last write time. Otherwise it returns the whole file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using System.Threading.Tasks;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models;
using MinoVel.Service.Services;
using MinoVel.Service.Tools;
using log4net;
using Beldeno.Tools;

namespace MinoVel.Service.Services
{
	
	[HubName("eventHub")]
	public class EventHub : Hub
	{
		private static readonly ILog Logger = LogManager.GetLogger("EventHub");
		
		internal static IIdentityStore IdentityStore { get; private set; }
		internal static IWebCache WebCache { get; private set; }
		internal static IWebService WebService { get; private set; }

		internal static void Initialize(IIdentityStore identityStore, IWebCache webCache, IWebService webService)
		{
			IdentityStore = identityStore;
			WebCache = webCache;
			WebService = webService;
		}

		/// <summary>
		/// Keyed by SignalR connection id. Every access locks the dictionary itself, because hub
		/// callbacks and the static senders can run on different threads.
		/// </summary>
		private static readonly Dictionary<string, ConnectionInfo> Connections = new Dictionary<string, ConnectionInfo>();

		/// <summary>
		/// Groups the connections by user. For example, connections c1 and c2 of user U give U
		/// mapped to [c1, c2]. The result is a snapshot built under the lock.
		/// </summary>
		public static Dictionary<Guid, string[]> GetConnectedUsers()
		{
			lock (Connections)
			{
				return Connections.Values.GroupBy(c => c.UserId)
					.ToDictionary(g => g.Key, g => g.Select(c => c.ConnectionId).ToArray());
			}
		}

		#region Overrides of Hub

		public override Task OnReconnected()
		{
			try
			{
				return base.OnReconnected();
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка в OnReconnected", ex);
			}
			return null;
		}

		public override Task OnDisconnected(bool stopCalled)
		{
			try
			{
				// Also clears the subscriptions that SubscribeController holds for this
				// connection.
				SubscribeController.UnsubscribeClient(Context.ConnectionId);
				lock (Connections)
				{
					Connections.Remove(Context.ConnectionId);
				}
				return base.OnDisconnected(stopCalled);
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка в OnDisconnected", ex);
			}
			return null;
		}

		public override Task OnConnected()
		{
			Task task = null;
			try
			{
				var user = IdentityStore.GetUser(Context.User);
				// A connection whose principal does not resolve to a user is not recorded, so it
				// receives no notifications and fails IsConnected.
				if (user != null)
				{
					lock (Connections)
					{
						Connections[Context.ConnectionId] = new ConnectionInfo
						{
							Connection = Clients.Caller,
							ConnectionId = Context.ConnectionId,
							UserId = user.Id
						};
					}
				}
				task = base.OnConnected();
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка в OnConnected", ex);
			}
			return task;
		}
		#endregion
		
		public static void AddNotify(string clientId, ClientNotify message)
		{
			lock (Connections)
			{
				ConnectionInfo conn;
				if (Connections.TryGetValue(clientId, out conn))
				{
					// The dynamic proxy calls the client-side addNotify handler. Unknown ids are
					// ignored.
					conn.Connection.addNotify(message);
				}
			}
		}

		internal static void OnNodeUpdated(IEnumerable<NodeChangeInfo> changes, IEnumerable<string> connections)
		{
			lock (Connections)
			{
				foreach (var connId in connections)
				{
					var conn = Connections.GetValueOrDefault(connId);
					if (conn != null)
					{
						conn.Connection.nodesUpdated(changes);
					}
				}
			}
		}

		/// <summary>
		/// True only when the connection is registered and belongs to the given user.
		/// </summary>
		public static bool IsConnected(string connectionId, MinoVel.Infrastructure.Security.IUser user)
		{
			if (string.IsNullOrEmpty(connectionId) || user == null)
				return false;

			lock (Connections)
			{
				ConnectionInfo info;
				return Connections.TryGetValue(connectionId, out info) && user.Id == info.UserId;
			}
		}
	}

	public class ConnectionInfo
	{
		public dynamic Connection { get; set; }
		public string ConnectionId { get; set; }
		public string Token { get; set; }
		public Guid UserId { get; set; }
	}

	public class FilesController : BaseController
	{
		public async Task<HttpResponseMessage> GetFile(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				return Request.CreateResponse(HttpStatusCode.NotFound);
			}
			// Walks the path segments and counts depth: ".." steps up and "." stays in place. For
			// "a/../../b" the depth goes 1, 0, -1, so the request is refused before the disk is
			// touched.
			var level = 0;
			foreach (var component in filePath.Split('/'))
			{
				if (component == "..")
				{
					level--;
				}
				else if (component != ".")
				{
					level++;
				}

				if (level < 0)
				{
					return Request.CreateResponse(HttpStatusCode.BadRequest);
				}
			}
			
			var fullname = System.IO.Path.GetFullPath(System.IO.Path.Combine(WebService.WebFolder, filePath));
			// The root gets exactly one trailing separator, so a sibling folder whose name only
			// begins with the web folder's name fails the prefix test.
			var root = System.IO.Path.GetFullPath(WebService.WebFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			if (!fullname.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				return Request.CreateResponse(HttpStatusCode.BadRequest);
			}
			var fi = new System.IO.FileInfo(fullname);
			if (!fi.Exists)
			{
				return Request.CreateResponse(HttpStatusCode.BadRequest);
			}

			var etag = CalcEtag(fi);
			if (IsNotModified(etag))
			{
				return Request.CreateResponse(HttpStatusCode.NotModified);
			}
			return await GetContentAnswer(fullname, etag);
		}

		private async Task<HttpResponseMessage> GetContentAnswer(string fullname, string etag)
		{
			try
			{
				var fi = new System.IO.FileInfo(fullname);
				byte[] bytes;
				using (var file = new System.IO.FileStream(
					fullname,
					System.IO.FileMode.Open,
					System.IO.FileAccess.Read,
					System.IO.FileShare.Read,
					4096,
					true)) //use async reading
				{
					// The whole file is read into memory and served from a MemoryStream.
					bytes = new byte[file.Length];
					await file.ReadAsync(bytes, 0, bytes.Length);
				}

				var ms = new System.IO.MemoryStream(bytes);
				var content = new StreamContent(ms);
				var response = Request.CreateResponse(HttpStatusCode.OK);

				response.Content = content;
				response.Content.Headers.ContentType =
					new System.Net.Http.Headers.MediaTypeHeaderValue(ContentTypeUtils.GetContentType(fullname));
				response.Content.Headers.LastModified = fi.LastWriteTimeUtc;

				response.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue(etag);
				// No-cache with must-revalidate makes clients revalidate on each use, and that
				// revalidation reaches IsNotModified through If-None-Match.
				response.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
				{
					NoCache = true,
					MustRevalidate = true
				};

				return response;
			}
			catch (Exception ex)
			{
				_logger.Error("error in GetContentAnswer, path = " + fullname, ex);
			}
			return Request.CreateResponse(HttpStatusCode.BadRequest);
		}

		private bool IsNotModified(string etag)
		{
			return Request.Headers.IfNoneMatch.Any(a => a.Tag == etag);
		}

		private static string CalcEtag(System.IO.FileInfo fi)
		{
			// The tag is the quoted Windows file time of the last write, so it changes whenever
			// the file is rewritten.
			return @"""" + fi.LastWriteTimeUtc.ToFileTime() + @"""";
		}

		private static log4net.ILog _logger = log4net.LogManager.GetLogger("FilesController");

		public class PdfConverterModel
		{
			public string Html { get; set; }
		}
	}
}
