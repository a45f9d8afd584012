/*
 * Keeps an in-memory cache of user login sessions that is mirrored as nodes in a bus tree under a
 * "$WebService" node, and opens, validates and closes sessions. Idle sessions are expired by a
 * 30-second timer. Initialize starts the timer, OnInitializeFinished resolves the clients, and
 * each UserLoaded event from the security provider runs RequestNodes, which loads existing session
 * nodes into the cache and raises Ready. Each session is cached under its node id string and, if
 * it has a token, also under that token, with both keys holding one SessionInfo. Every cache
 * access goes through _sessionLocker, and the private CloseSession and CloseUserSession expect the
 * caller to already hold the write lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Value;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Services;
using Unity;
using Timer = System.Timers.Timer;

namespace MinoVel.Service.SupplierComponent
{
	public class IdentityStore : ISupplierComponent, IDisposable, IIdentityStore
	{
		private readonly ILog _logger = LogManager.GetLogger("IdentityStore");
		/// <summary>
		/// Fires CheckSessions every 30,000 ms. It is created in Initialize and is null before
		/// then, which Dispose checks.
		/// </summary>
		private Timer _sessionsWatcher;
		private ITreeClient _treeClient;
		private IDataClient _dataClient;
		/// <summary>
		/// Replaced in OnInitializeFinished by a storage bound to the data client.
		/// </summary>
		private PropertyStorage _propertyStorage = new PropertyStorage(null);
		private ISecurityProvider _securityProvider;
		private INativeTemplateProvider _nativeTemplatePropvider;
		/// <summary>
		/// Id of the web-service node that parents the user folders. While it is null,
		/// CreateSession caches a session but writes no tree nodes.
		/// </summary>
		private Guid? _sessionRootId;
		/// <summary>
		/// Idle limit in minutes, compared with TotalMinutes in CheckSessions. Zero, the default
		/// until a Timeout value arrives, turns expiry off.
		/// </summary>
		private int _sessionLiveTime;
		private readonly ReaderWriterLockSlim _sessionLocker = new ReaderWriterLockSlim();
		/// <summary>
		/// A session loaded with a token takes two entries that share one SessionInfo, so removal
		/// code must drop both keys.
		/// </summary>
		private readonly Dictionary<string, SessionInfo> _sessionsCache = new Dictionary<string, SessionInfo>();

		public string Name => "IdentityStorage";

		public int? InitializePriority => null;

		public event EventHandler Ready;

		public void Initialize(DynamicData options, IUnityContainer container)
		{
			// The timer starts before OnInitializeFinished has run, but while _sessionLiveTime is
			// 0 a tick expires nothing.
			_sessionsWatcher = new Timer(30000);
			_sessionsWatcher.Elapsed += CheckSessions;
			_sessionsWatcher.Start();

			//регистрируем для внутреннего доступа
			container.RegisterInstance<IIdentityStore>(this);
		}

		/// <summary>
		/// The data client and property storage are created here, before any UserLoaded event can
		/// reach RequestNodes and use them.
		/// </summary>
		public void OnInitializeFinished(IUnityContainer container)
		{
			_nativeTemplatePropvider = container.Resolve<INativeTemplateProvider>();
			IBusManager busManager = container.Resolve<IBusManager>();
			_treeClient = busManager.CreateTreeClient("IdentityStore");
			_treeClient.NodesChanged += TreeClientOnNodesChanged;

			_dataClient = busManager.CreateDataClient("IdentityStore");
			_propertyStorage = new PropertyStorage(_dataClient);

			// These names are later used by FindPropertyId and SendValue. Timeout feeds
			// _sessionLiveTime through PreferenceChanged.
			_propertyStorage.RegisterProperty("Timeout");
			_propertyStorage.RegisterProperty("TotalUser", "$User", "Total");
			_propertyStorage.RegisterProperty("TotalSession", "$UserSession", "Total");
			_propertyStorage.RegisterProperty("Maximum");
			_propertyStorage.RegisterProperty("Average");

			_propertyStorage.ValuesChanged += PreferenceChanged;

			_securityProvider = container.Resolve<ISecurityProvider>();
			_securityProvider.UserLoaded += (sender, args) => RequestNodes();
		}

		private void PreferenceChanged(object sender, StorageValueChangedEventArgs e)
		{
			if (e.Name == "Timeout" && e.NewValue != null)
			{
				// A value that is not an int becomes 0, which disables expiry.
				_sessionLiveTime = e.NewValue.ValueContainer.GetInt32Safe().GetValueOrDefault();
			}
		}

		/// <summary>
		/// Runs on every UserLoaded event. It finds the service node, binds the property storage to
		/// it, subscribes to its branch and Timeout property, and then fills the cache from the
		/// loaded nodes.
		/// </summary>
		private async void RequestNodes()
		{
			Node[] data = (await _treeClient.RequestNodes(ENodeContent.Map, true, new[] { "$WebService" }).ConfigureAwait(false)).GetNodes().ToArray();

			//Нашли ноду сервиса
			Node wsNode = data.FirstOrDefault(n => n.HasTag("$WebService"));
			if (wsNode == null) return;

			_propertyStorage.RegisterObject(wsNode);
			// The branch subscription is what delivers the deletions handled in
			// TreeClientOnNodesChanged.
			_treeClient.SubscribeBranch(ENodeContent.Map, wsNode.HierarchyPath);

			// Timeout can only be resolved after RegisterObject has bound the storage to the
			// service node. Subscribing lets PreferenceChanged receive later edits.
			Guid? sesPId = _propertyStorage.FindPropertyId("Timeout");
			if (sesPId != null)
			{
				_dataClient.SubscribeProperties(sesPId.Value);
			}

			_sessionRootId = wsNode.Id;

			// The children of the service node are user folders, and their children are session
			// nodes.
			NodeHierarchy sessionFld = NodeHierarchy.CreateHierarchy(data, wsNode.Id);
			ParseSession(sessionFld);

			Ready?.Invoke(this, EventArgs.Empty);
		}

		private void ParseSession(NodeHierarchy sessionFld)
		{
			// Delete requests are collected here and sent only after the write lock is released.
			List<NodeDomainOperation> toDelete = new List<NodeDomainOperation>();

			_sessionLocker.EnterWriteLock();
			try
			{
				foreach (NodeHierarchy userFld in sessionFld.Children)
				{
					Guid userId = userFld.Data.GetAttrValueOrDefault<Guid>("UserId");
					// A folder whose UserId the security provider does not know is deleted from
					// the tree instead of being cached, together with its sessions.
					if (!_securityProvider.ContainsUser(userId))
					{
						toDelete.Add(new NodeDomainOperation(
							DomainOperation.CreateForDelete(userFld.Data), userFld.Data.Id));
						continue;
					}

					foreach (NodeHierarchy sessionNode in userFld.Children)
					{
						NodeProperty property = sessionNode.Data.GetProperty("LastActionTime");
						DateTime time = DateTime.MinValue;
						if (property != null && property.Value != null)
						{
							// A session without a readable LastActionTime gets DateTime.MinValue.
							// When the timeout is positive, it expires on the first timer tick.
							time = property.Value.ValueContainer.GetDateTimeSafe() ?? DateTime.MinValue;
						}

						//создаем SessionInfo по данным дерева
						SessionInfo info = new SessionInfo
						{
							LastAction = time,
							LastActionPropId = property?.Id ?? Guid.Empty,
							SessionId = sessionNode.Id,
							UserId = userId,
							UserNodeId = userFld.Id
						};

						// Dictionary.Add throws if this key is already cached.
						_sessionsCache.Add(sessionNode.Data.Id.ToString(), info);

						string token = GetSessionToken(sessionNode.Data);
						if (!string.IsNullOrEmpty(token))
						{
							info.Token = token;
							_sessionsCache.Add(token, info);
						}
					}
				}
			}
			finally
			{
				_sessionLocker.ExitWriteLock();
			}

			if (toDelete.Any())
			{
				_treeClient.SendChangeRequest(toDelete.ToArray());
			}
		}

		private string GetSessionToken(Node sessionNode)
		{
			// The token is the string value of the first property tagged "Token". It is null when
			// that property or its value is missing.
			NodeProperty property = sessionNode.Properties.FirstHasTags("Token");
			if (property != null && property.Value != null)
			{
				return property.Value.ValueContainer.GetString();
			}
			return null;
		}

		/// <summary>
		/// Only deletions made in the tree are acted on. A deleted "$User" node drops that user's
		/// cached entries. A deleted "UserSession" node drops both keys of its session and, if no
		/// cached session remains in that user folder, asks the tree to delete the folder as well.
		/// </summary>
		private void TreeClientOnNodesChanged(object sender, NodesChangedArgs e)
		{
			//Нет или нулевое кол-во операций
			if (e.Data == null || e.Data.Length == 0) return;

			List<NodeChange> nodesDelete = e.Data
				.Where(d => d.NodeChangeType == EChangeType.Delete).ToList();

			if (!nodesDelete.Any()) return;

			_sessionLocker.EnterWriteLock();
			try
			{
				//Проверяем все на удаление сессий или групп
				foreach (NodeChange change in nodesDelete)
				{
					if (change.Node.HasTag("$User"))
					{
						// The deleted node's id is compared with SessionInfo.UserId, not with
						// UserNodeId.
						CloseUserSession(change.Node.Id);
						continue;
					}

					if (change.Node.HasTag("UserSession"))
					{
						//Закрываем сессию
						string sesKey = change.Node.Id.ToString();
						SessionInfo info = _sessionsCache.GetValueOrDefault(sesKey);
						if (info != null)
						{
							//Удалили сессию клиента, закрываем ее
							_sessionsCache.Remove(sesKey);
							if (!string.IsNullOrEmpty(info.Token))
							{
								_sessionsCache.Remove(info.Token);
							}

							//проверка, если папка пользователя пуста, то удаляем ее
							if (_sessionsCache.Values.All(p => p.UserNodeId != info.UserNodeId))
							{
								_treeClient.SendChangeRequest(new NodeDomainOperation(
									DomainOperation.CreateForDelete(new Node { Id = info.UserNodeId }), info.UserNodeId));
							}
						}
					}
				}
			}
			finally
			{
				_sessionLocker.ExitWriteLock();
			}
		}

		/// <summary>
		/// Accepts either key kind. Example: a session cached under "id" and "t" that has expired
		/// yields both keys; the first call removes both entries, and the second returns at
		/// TryGetValue.
		/// </summary>
		private void CloseSession(string sessionId)
		{
			if (!_sessionsCache.TryGetValue(sessionId, out SessionInfo info)) return;

			_sessionsCache.Remove(sessionId);
			if (!string.IsNullOrEmpty(info.Token))
			{
				_sessionsCache.Remove(info.Token);
			}

			//удаляем ноду сессии
			_treeClient.SendChangeRequest(new NodeDomainOperation(
				DomainOperation.CreateForDelete(new Node { Id = info.SessionId }), info.SessionId));

			//проверка, если папка пользователя пуста, то удаляем ее
			if (_sessionsCache.Values.All(p => p.UserNodeId != info.UserNodeId))
			{
				//удаляем ноду папки пользователя
				_treeClient.SendChangeRequest(new NodeDomainOperation(
					DomainOperation.CreateForDelete(new Node { Id = info.UserNodeId }), info.UserNodeId));
			}
		}

		/// <summary>
		/// Removes every entry for the user, including token keys. Only the folder delete is sent,
		/// using the folder of the first match.
		/// </summary>
		private void CloseUserSession(Guid userId)
		{
			var userSessions = _sessionsCache
				.Where(pair => pair.Value.UserId == userId).ToList();

			if (!userSessions.Any()) return;

			foreach (var keyValuePair in userSessions)
			{
				_sessionsCache.Remove(keyValuePair.Key);
			}
			Guid userNodeId = userSessions.First().Value.UserNodeId;

			//удаляем ноду папки пользователя
			_treeClient.SendChangeRequest(new NodeDomainOperation(
				DomainOperation.CreateForDelete(new Node { Id = userNodeId }), userNodeId));
		}

		#region Session operations

		/// <summary>
		/// Reuses the folder of any cached session of the same user; otherwise a new folder is
		/// created. The new session is cached under its id only and has no token.
		/// </summary>
		private SessionInfo CreateSession(Guid userId, IUser user)
		{
			Guid sessionId = Guid.NewGuid();

			Guid? userNodeId = null;
			SessionInfo info = new SessionInfo
			{
				UserId = userId,
				SessionId = sessionId
			};
			_sessionLocker.EnterWriteLock();
			try
			{
				SessionInfo item = _sessionsCache.Values.FirstOrDefault(v => v.UserId == userId);
				if (item != null)
				{
					userNodeId = item.UserNodeId;
				}

				// The indexer is used because the key is a fresh Guid.
				_sessionsCache[info.SessionId.ToString()] = info;
			}
			finally
			{
				_sessionLocker.ExitWriteLock();
			}

			// A session returned here keeps LastAction at its default value, so with a positive
			// timeout it expires on the next tick.
			if (!_sessionRootId.HasValue) return info;

			List<NodeDomainOperation> tosend = new List<NodeDomainOperation>();

			//Создаем папку пользователя, если ее нет
			if (userNodeId == null)
			{
				userNodeId = Guid.NewGuid();
				// The UserId attribute set below is what ParseSession reads when it reloads this
				// folder.
				NodeHierarchy hierarchy = TemplateUpdater.CreateNodes(_nativeTemplatePropvider.GetFolderTemplate(), userNodeId);
				hierarchy.Data.DisplayName = user.Login;
				hierarchy.Data.ParentId = _sessionRootId.Value;
				hierarchy.Data.SetAttrValue("UserId", userId);

				tosend.Add(new NodeDomainOperation(
				   DomainOperation.ParseAdd(hierarchy.Data), userNodeId.Value));
			}

			// The same Guid is the property id and the value id. It is saved as LastActionPropId
			// so OnUserAction can update the value.
			Guid timeId = Guid.NewGuid();
			Node sessionNode = new Node
			{
				DisplayName = "Сессия от " + DateTime.UtcNow.ToString("dd.MM.yy HH:mm:ss"),
				Id = sessionId,
				Properties = new[] {
					new NodeProperty
					{
						Id = timeId,
						DisplayName = "Время последней активности",
						NodeId = sessionId,
						Value = PropertyValue.Create(timeId, ValueContainer.Create(DateTime.UtcNow))
					}
				},
				ParentId = userNodeId
			};
			// These tags are what ParseSession and TreeClientOnNodesChanged look for.
			sessionNode.AddTag("UserSession");
			sessionNode.Properties.First().AddTag("LastActionTime");

			tosend.Add(new NodeDomainOperation(
				DomainOperation.ParseAdd(sessionNode), sessionNode.Id));

			//Ссылка на созданный объект для обновления
			info.LastActionPropId = timeId;
			info.LastAction = DateTime.UtcNow;
			info.UserNodeId = userNodeId.Value;

			//Отправляем изменения
			_treeClient.SendChangeRequest(tosend.ToArray());

			return info;
		}

		/// <summary>
		/// Resets the idle clock in memory and publishes the new time to the tree. A principal
		/// without a cached session is ignored.
		/// </summary>
		public void OnUserAction(IPrincipal principal)
		{
			SessionInfo info = GetSession(principal);
			if (info == null) return;
			info.LastAction = DateTime.UtcNow;

			//обновляем время в дереве (для других менеджеров)
			_dataClient.SendPropertyChangedRequest(PropertyValue.Create(
				info.LastActionPropId, ValueContainer.Create(DateTime.UtcNow)));
		}

		#endregion

		public event EventHandler<Guid> SecurityChanged;

		/// <summary>
		/// Candidates are collected under the read lock and closed under a separate write lock,
		/// because ReaderWriterLockSlim in its default mode cannot take the write lock while the
		/// read lock is held. Example: with a timeout of 20 and a last action 25 minutes ago, 25
		/// &gt; 20, so the session is removed.
		/// </summary>
		private void CheckSessions(object sender, ElapsedEventArgs e)
		{
			List<string> toRemove = new List<string>();
			_sessionLocker.EnterReadLock();
			try
			{
				if (_sessionLiveTime > 0)
				{
					foreach (KeyValuePair<string, SessionInfo> pair in _sessionsCache)
					{
						double timeFrom = DateTime.UtcNow.Subtract(pair.Value.LastAction).TotalMinutes;
						if (timeFrom > _sessionLiveTime)
						{
							toRemove.Add(pair.Key);
						}
					}
				}

				// TotalUser counts distinct users. TotalSession is the raw entry count, so it
				// includes token keys.
				_propertyStorage.SendValue("TotalUser", _sessionsCache.Values
					.Select(t => t.UserId).Distinct().Count());
				_propertyStorage.SendValue("TotalSession", _sessionsCache.Count);
			}
			finally
			{
				_sessionLocker.ExitReadLock();
			}

			if (!toRemove.Any()) return;

			_sessionLocker.EnterWriteLock();
			try
			{
				foreach (string sessionId in toRemove)
				{
					CloseSession(sessionId);
				}
			}
			finally
			{
				_sessionLocker.ExitWriteLock();
			}
		}

		/// <summary>
		/// Returns WrongLogin for an unknown user or a password mismatch, and UserBlocked for a
		/// disabled user unless that user is an admin. Any exception becomes InternalError. On
		/// success it returns the session id, which is the cache key that GetSession reads from the
		/// sid claim.
		/// </summary>
		public AuthenticationResult OpenSession(UserDTO userData)
		{
			try
			{
				_logger.DebugFormat("Проверка пользователя {0}", userData.user);

				IUser user = _securityProvider.GetUser(userData.user);

				if (user == null || user.Password != userData.pass)
				{
					return new AuthenticationResult(EAuthenticationResultType.WrongLogin);
				}
				if (!user.Enable && !SecurityHelper.IsAdmin(user))
				{
					return new AuthenticationResult(EAuthenticationResultType.UserBlocked);
				}

				SessionInfo result = CreateSession(user.Id, user);
				return new AuthenticationResult(EAuthenticationResultType.Success, result.SessionId.ToString());
			}
			catch (Exception e)
			{
				_logger.Error("Ошибка при проверке пользователя", e);
			}

			return new AuthenticationResult(EAuthenticationResultType.InternalError);
		}

		public AuthenticationResult TryOpenGuestSession()
		{
			try
			{
				_logger.DebugFormat("Попытка открыть гостевую сессию");

				// The guest is the first user belonging to any group flagged as a guest group.
				// There is no admin exception here.
				IUser user = GetGuest();

				if (user == null)
				{
					return new AuthenticationResult(EAuthenticationResultType.WrongLogin);
				}
				if (!user.Enable)
				{
					return new AuthenticationResult(EAuthenticationResultType.UserBlocked);
				}

				SessionInfo result = CreateSession(user.Id, user);
				return new AuthenticationResult(EAuthenticationResultType.Success, result.SessionId.ToString());
			}
			catch (Exception e)
			{
				_logger.Error("Ошибка при проверке пользователя", e);
			}

			return new AuthenticationResult(EAuthenticationResultType.InternalError);
		}

		public void CloseSession(IPrincipal principal)
		{
			// The write lock is taken here because the private CloseSession requires it.
			_sessionLocker.EnterWriteLock();
			try
			{
				string sessionId = GetUserSessionId(principal);
				if (string.IsNullOrEmpty(sessionId)) return;

				CloseSession(sessionId);
			}
			finally
			{
				_sessionLocker.ExitWriteLock();
			}
		}

		/// <summary>
		/// Succeeds only when a cached session is found. It does not check whether the user still
		/// exists; GetUser does that.
		/// </summary>
		public bool CheckAuthentication(IPrincipal user, string request)
		{
			string logString = $"Request = {request} - ";
			if (user == null)
			{
				_logger.DebugFormat(logString + "user = null");
				return false;
			}

			if (GetSession(user) == null)
			{
				_logger.DebugFormat(logString + "user invalid");
				return false;
			}
			return true;
		}

		/// <summary>
		/// The token is tried only when a sid claim is present and has no match. A principal
		/// without a sid yields null even if it has a token.
		/// </summary>
		private SessionInfo GetSession(IPrincipal user)
		{
			string sessionKey = GetUserSessionId(user);
			string tokenKey = GetUserToken(user);

			SessionInfo info = null;
			if (!string.IsNullOrEmpty(sessionKey))
			{
				_sessionLocker.EnterReadLock();
				_sessionsCache.TryGetValue(sessionKey, out info);
				if (info == null && !string.IsNullOrEmpty(tokenKey))
				{
					_sessionsCache.TryGetValue(tokenKey, out info);
				}
				_sessionLocker.ExitReadLock();
			}
			return info;
		}

		/// <summary>
		/// Principals that are not ClaimsPrincipal, and claims with empty values, give null.
		/// </summary>
		private string GetUserSessionId(IPrincipal principal)
		{
			if (principal is System.Security.Claims.ClaimsPrincipal user)
			{
				System.Security.Claims.Claim claim = user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid");
				if (claim == null || string.IsNullOrEmpty(claim.Value))
				{
					return null;
				}
				return claim.Value;
			}
			return null;
		}

		private string GetUserToken(IPrincipal principal)
		{
			if (principal is System.Security.Claims.ClaimsPrincipal user)
			{
				System.Security.Claims.Claim claim = user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/thumbprint");
				if (claim == null || string.IsNullOrEmpty(claim.Value))
				{
					return null;
				}
				return claim.Value;
			}
			return null;
		}

		/// <summary>
		/// Throws when there is no session, or when the session's user is no longer known to the
		/// security provider.
		/// </summary>
		public IUser GetUser(IPrincipal principal)
		{
			SessionInfo session = GetSession(principal);

			if (session == null) throw new Exception("Пользователь не аутентифицирован");

			IUser user = _securityProvider.GetUser(session.UserId);
			if (user == null) throw new Exception("Пользователь удален");

			return user;
		}

		private IUser GetGuest()
		{
			return _securityProvider.GetUsers().FirstOrDefault(u => u.Groups.Any(g => g.GuestGroup));
		}

		/// <summary>
		/// Stops and unhooks the timer before disposing the bus clients created in
		/// OnInitializeFinished.
		/// </summary>
		public void Dispose()
		{
			if (_sessionsWatcher != null)
			{
				_sessionsWatcher.Stop();
				_sessionsWatcher.Elapsed -= CheckSessions;
				_sessionsWatcher.Dispose();
			}
			_treeClient.Dispose();
			_dataClient.Dispose();
		}
	}
}
