/*
 * Keeps an in-memory cache of users and groups for the security interface, filled from tree nodes
 * and kept current by bus events. Initialize seeds four built-in groups and registers the instance
 * in the container. OnInitializeFinished then creates the data and tree clients, loads user and
 * group nodes, subscribes their values and branches, and raises UserLoaded. Node changes update
 * the dictionaries under the write lock, and value changes go to the models under the read lock. A
 * user's groups are resolved lazily: changes set NeedSetGroups, and the getters recompute groups
 * on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Security;
using Unity;
using Beldeno.Tools;
using MinoVel.Core.Common;

namespace MinoVel.Suppliers.Core.Security
{
	/// <summary>
	/// Поставщик данных о пользователях и группах.
	/// </summary>
	public class SecurityProvider : ISecurityProvider, ISupplierComponent, IDisposable
	{
		#region Fields

		private readonly ILog _logger = LogManager.GetLogger("SecurityProvider");
		/// <summary>
		/// Groups keyed by node id, built-in groups included.
		/// </summary>
		private readonly Dictionary<Guid, UserGroup> _groups = new Dictionary<Guid, UserGroup>();
		private readonly Dictionary<Guid, User> _users = new Dictionary<Guid, User>();
		/// <summary>
		/// Guards both dictionaries: the write lock covers loading and node changes, and the read
		/// lock covers lookups and lazy group recalculation.
		/// </summary>
		private readonly ReaderWriterLockSlim _locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		private ITreeClient _treeClient;
		private IDataClient _dataClient;
		#endregion

		#region Реализация ISupplierComponent

		/// <see cref="ISupplierComponent.Name"/>
		public string Name => "SecurityProvider";

		/// <see cref="ISupplierComponent.InitializePriority"/>
		public int? InitializePriority => null;

		/// <see cref="IDisposable"/>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <see cref="IDisposable"/>
		protected virtual void Dispose(bool disposing)
		{
			// Each handler is detached before its client is disposed.
			_locker.Dispose();

			_treeClient.NodesChanged -= OnNodesChanged;
			_treeClient.Dispose();

			_dataClient.ValuesChanged -= OnValuesChanged;
			_dataClient.Dispose();
		}

		/// <see cref="ISupplierComponent.Initialize"/>
		public void Initialize(DynamicData settings, IUnityContainer container)
		{
			// Built-in groups use fixed ids from SecurityConstants, and Dictionary.Add throws if a
			// loaded group node later has one of these ids.
			var adminGroup = UserGroup.CreateAdminGroup();
			adminGroup.Register(new Node
			{
				Id = SecurityConstants.AdminGroup,
				DisplayName = "Администраторы",
				Description = "Группа администраторов узла",
			});
			_groups.Add(SecurityConstants.AdminGroup, adminGroup);

			var guestGroup = UserGroup.CreateGuestGroup();
			guestGroup.Register(new Node
			{
				Id = SecurityConstants.GuestGroup,
				DisplayName = "Гости",
				Description = "Группа гостевых учетных записей - при входе не проверяется логин",
			});

			_groups.Add(SecurityConstants.GuestGroup, guestGroup);

			var commonGroup = UserGroup.CreateCommonGroup();
			commonGroup.Register(new Node
			{
				Id = SecurityConstants.CommonGroup,
				DisplayName = "Все",
				Description = "Группа, в которую входят все пользователи без исключения",
			});

			_groups.Add(SecurityConstants.CommonGroup, commonGroup);

			var networkGroup = UserGroup.CreateNetworkGroup();
			networkGroup.Register(new Node
			{
				Id = SecurityConstants.NetworkGroup,
				DisplayName = "Сетевые подключения",
				Description = "Группа для назначения прав сетевым подключениям",
			});

			_groups.Add(SecurityConstants.NetworkGroup, networkGroup);

			// Registered during Initialize so that other components can resolve the provider
			// before post-initialization.
			container.RegisterInstance((ISecurityProvider)this);
		}

		/// <see cref="ISupplierComponent.OnInitializeFinished"/>
		public async void OnInitializeFinished(IUnityContainer container)
		{
			var busManager = container.Resolve<IBusManager>();

			// The clients use the SeparateThread strategy, so ValuesChanged and NodesChanged can
			// run at the same time as the getters; every handler takes _locker for this reason.
			_dataClient = busManager.CreateDataClient("SecurityProvider", ConnectorHandleMessageStrategy.SeparateThread);
			_dataClient.ValuesChanged += OnValuesChanged;

			_treeClient = busManager.CreateTreeClient("SecurityProvider", ConnectorHandleMessageStrategy.SeparateThread);
			_treeClient.NodesChanged += OnNodesChanged;

			// Asks the tree for the nodes tagged $UserFolder and $UserGroupFolder together with
			// their values, and flattens the answer into a single node list.
			var answer = (await _treeClient.RequestEntities(
				new TreeRequestItemBase[]
				{
					new NodeByTags(true, ENodeContent.Values, new[] {"$UserFolder"}),
					new NodeByTags(true, ENodeContent.Values, new[] {"$UserGroupFolder"}),

				}).ConfigureAwait(false)).GetNodes().ToList();

			// An empty answer is only logged: startup goes on with just the built-in groups, and
			// UserLoaded is still raised.
			if (!answer.Any())
			{
				_logger.FatalFormat("Не удалось загрузить папку с пользователями");
			}

			// The initial load takes the write lock, because values of the properties it subscribes
			// arrive on the data client's thread while it still adds users and groups.
			_locker.EnterWriteLock();
			try
			{
				OnNodesLoaded(answer);
			}
			finally
			{
				_locker.ExitWriteLock();
			}

			// Subscribes each folder's branch after the initial load, so that later additions,
			// edits and deletions arrive through OnNodesChanged.
			var rootFolder = answer.FirstOrDefault(n => n.HasTag("$UserFolder"));
			if (rootFolder != null)
			{
				_treeClient.SubscribeBranch(ENodeContent.Values, rootFolder.HierarchyPath);
			}

			rootFolder = answer.FirstOrDefault(n => n.HasTag("$UserGroupFolder"));
			if (rootFolder != null)
			{
				_treeClient.SubscribeBranch(ENodeContent.Values, rootFolder.HierarchyPath);
			}

			RaiseUserLoaded();
		}

		/// <summary>
		/// Only runs under the write lock. Nodes with neither tag, such as the folders, are
		/// skipped. Each user or group is registered from its node, added by id (a duplicate id
		/// throws), and has its properties subscribed so that values arrive through
		/// OnValuesChanged.
		/// </summary>
		private void OnNodesLoaded(IEnumerable<Node> nodes)
		{
			foreach (var node in nodes)
			{
				if (node.HasTag("$User"))
				{
					var user = new User();
					user.Register(node);

					_users.Add(user.Id, user);
					_dataClient.SubscribeProperties(user.GetPropSubscribes().ToArray());
				}
				else if (node.HasTag("$UserGroup"))
				{
					var group = new UserGroup();
					group.Register(node);

					_groups.Add(group.Id, group);
					_dataClient.SubscribeProperties(group.GetPropSubscribes().ToArray());
				}
			}
		}

		private void OnNodesChanged(object sender, NodesChangedArgs e)
		{
			_locker.EnterWriteLock();
			try
			{
				foreach (var change in e.Data)
				{
					// A deleted group marks every user for recalculation, because a user's Groups
					// may still hold the removed group.
					if (change.NodeChangeType == EChangeType.Delete && _groups.Remove(change.NodeId))
					{
						// очищаем список, что бы потом запросить обновление
						foreach (var user in _users)
							user.Value.NeedSetGroups = true;

						continue;
					}

					if (change.NodeChangeType == EChangeType.Delete && _users.Remove(change.NodeId))
					{
						// Raised while the write lock is held; SupportsRecursion lets a handler on
						// this thread call the read-locked getters.
						UserRemoved?.Invoke(this, EventArgs.Empty);
						continue;
					}

					if ((change.NodeChangeType == EChangeType.Add ||
						change.NodeChangeType == EChangeType.Edit))
					{
						if (change.Node.HasTag("$User"))
						{
							// Unknown users are created and existing ones are re-registered from
							// the new node. Properties are subscribed again in both cases.
							var user = _users.GetValueOrDefault(change.NodeId);
							if (user == null)
							{
								user = new User();
								user.Register(change.Node);
								_users.Add(user.Id, user);
							}
							else
							{
								user.Register(change.Node);
							}

							_dataClient.SubscribeProperties(user.GetPropSubscribes().ToArray());
						}
						else if (change.Node.HasTag("$UserGroup"))
						{
							// Only a new group marks users for recalculation, because stored group
							// ids may now match it; an existing group is only re-registered.
							var group = _groups.GetValueOrDefault(change.NodeId);
							if (group == null)
							{
								group = new UserGroup();
								group.Register(change.Node);
								_groups.Add(group.Id, group);

								// очищаем список, что бы потом запросить обновление
								foreach (var user in _users)
									user.Value.NeedSetGroups = true;

								_dataClient.SubscribeProperties(group.GetPropSubscribes().ToArray());
							}

							group.Register(change.Node);
						}
					}
				}
			}
			finally
			{
				_locker.ExitWriteLock();
			}
		}

		private void OnValuesChanged(object sender, ValuesChangedArgs e)
		{
			_locker.EnterReadLock();
			try
			{
				// A snapshot of groups, then users. Each property value goes to the first model
				// whose OnValueChanged returns true, so groups are tried before users.
				var iterator = _groups.Values.Cast<NodeModel>().Concat(_users.Values).ToList();

				foreach (var pv in e.PropertyValues)
				{
					foreach (var model in iterator)
					{
						if (model.OnValueChanged(pv))
							break;
					}
				}
			}
			finally
			{
				_locker.ExitReadLock();
			}
		}

		#endregion

		#region Реализация ISecurityProvider

		/// <see cref="ISecurityProvider.GetUsers"/>
		public IEnumerable<IUser> GetUsers()
		{
			// Results are copied into a list under the read lock, so the caller enumerates them
			// after the lock is released.
			var result = new List<IUser>();

			_locker.EnterReadLock();
			try
			{
				foreach (var u in _users.Values)
				{
					ActualUser(u);
					result.Add(u);
				}
			}
			finally
			{
				_locker.ExitReadLock();
			}

			return result;
		}

		private void ActualUser(User user)
		{
			// Recomputes only when flagged. SetGroups returns early while the user's group
			// property has never arrived, which leaves the flag set so the next read tries again.
			if (user.NeedSetGroups)
			{
				user.SetGroups(_groups.Values);
			}
		}

		/// <see cref="ISecurityProvider.GetUser(String)"/>
		public IUser GetUser(string login)
		{
			if (string.IsNullOrEmpty(login))
				return null;

			_locker.EnterReadLock();
			try
			{
				// Matching ignores case because both sides are lowered; users with an empty login
				// never match, and the first match wins.
				string toLower = login.ToLower();
				var result = _users.Values.FirstOrDefault(u => !string.IsNullOrEmpty(u.Login) && u.Login.ToLower() == toLower);

				// Group recalculation reads the groups, so it runs under the lock too.
				if (result != null)
					ActualUser(result);

				return result;
			}
			finally
			{
				_locker.ExitReadLock();
			}
		}

		/// <see cref="ISecurityProvider.GetUser(Guid)"/>
		public IUser GetUser(Guid userId)
		{
			_locker.EnterReadLock();
			try
			{
				// Unknown ids give null, and no group recalculation happens.
				var result = _users.GetValueOrDefault(userId);

				if (result != null)
					ActualUser(result);

				return result;
			}
			finally
			{
				_locker.ExitReadLock();
			}
		}

		/// <see cref="ISecurityProvider.ContainsUser"/>
		public bool ContainsUser(Guid userId)
		{
			_locker.EnterReadLock();
			var result = _users.ContainsKey(userId);
			_locker.ExitReadLock();

			return result;
		}

		/// <see cref="ISecurityProvider.GetUserGroups"/>
		public IEnumerable<IUserGroup> GetUserGroups()
		{
			_locker.EnterReadLock();
			// ToList copies the values under the lock; group objects are shared, not copied.
			var result = _groups.Values.ToList();
			_locker.ExitReadLock();

			return result;
		}

		/// <see cref="ISecurityProvider.GetUserGroup"/>
		public IUserGroup GetUserGroup(Guid groupId)
		{
			_locker.EnterReadLock();
			var result = _groups.GetValueOrDefault(groupId);
			_locker.ExitReadLock();

			return result;
		}

		/// <see cref="ISecurityProvider.UserBlocked"/>
		public event EventHandler UserBlocked;

		/// <see cref="ISecurityProvider.UserRemoved"/>
		public event EventHandler UserRemoved;

		/// <see cref="ISecurityProvider.UserLoaded"/>
		public event EventHandler UserLoaded;

		/// <summary>
		/// Вызвать событие загрузки пользователей.
		/// </summary>
		protected virtual void RaiseUserLoaded()
		{
			// Called once the initial load and branch subscriptions are done, including when the
			// folders were not found.
			UserLoaded?.Invoke(this, EventArgs.Empty);
		}
		#endregion
	}
}
