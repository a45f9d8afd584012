using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;

namespace MinoVel.Suppliers.Core.Security
{
	/// <summary>
	/// Класс для хранения пользователя, реализует IUser
	/// </summary>
	internal class User : NodeModel, IUser
    {
		private Guid[] _groups;
		private readonly List<Guid> _accessKeys = new List<Guid>(); 

		/// <summary>
		/// Конструктор.
		/// </summary>
		public User()
		{
			// Starts as true, but SetGroups does nothing until the group property has arrived at
			// least once.
			NeedSetGroups = true;
		}

		/// <see cref="NodeModel.MapActions"/>
		protected override IReadOnlyDictionary<string[], Action<PropertyValue>> MapActions()
		{
			return new Dictionary<string[], Action<PropertyValue>>
			{
				{new[] {"GroupProp" }, OnGroupsChanged}
			};
		}

		/// <summary>
		/// Выполняется при обновлении списка групп пользователя.
		/// </summary>
		/// <param name="pv"></param>
		protected void OnGroupsChanged(PropertyValue pv)
		{
			// The value is a semicolon-separated list of group ids. Empty or unparsable parts are
			// dropped, for example "a;<guid>;" yields one id.
			_groups = (pv.ValueContainer.GetString() ?? "")
				.Split(';')
				.Select(s => Guid.TryParse((s as string), out Guid guid) ? guid : (Guid?)null)
				.Where(g => g.HasValue)
				.Cast<Guid>()
				.ToArray();

			// Groups and access keys are rebuilt lazily on the next lookup, not here.
			NeedSetGroups = true;
		}

		/// <see cref="NodeModel.MapProps"/>
		protected override IReadOnlyDictionary<string, string[]> MapProps()
		{
			return new Dictionary<string, string[]>
			{
				{"Login", new []{"$Login"}},
				{"Password", new []{"$Password"}},
				{"Enable", new []{"Enable"}},
				{"FirstName", new []{"FirstName"}},
				{"Surname", new []{"$Surname"}},
				{"Patronymic", new []{"$Patronymic"}},
				{"Position", new []{"Position"}},
				{"Department", new []{"Department"}},
			};
		}

		#region Реализация IUser

		/// <see cref="IUser.Login"/>
		public string Login { get; set; }

		/// <see cref="IUser.Password"/>
		public string Password { get; set; }

		/// <see cref="IUser.Enable"/>
		public bool Enable { get; set; }

		/// <see cref="IUser.FirstName"/>
		public string FirstName { get; set; }

		/// <see cref="IUser.Surname"/>
		public string Surname { get; set; }

		/// <see cref="IUser.Patronymic"/>
		public string Patronymic { get; set; }

		/// <see cref="IUser.ShortName"/>
		public string ShortName
		{
			get
			{
				// Without a surname this falls back to the first name, then the login. With a
				// surname it gives "I. Surname", e.g. "ivan"/"Petrov" gives "I. Petrov".
				if (string.IsNullOrEmpty(Surname))
				{
					if (!string.IsNullOrEmpty(FirstName))
						return FirstName;
					return Login;
				}

				var sn = "";
				if (!string.IsNullOrEmpty(FirstName))
					sn = char.ToUpper(FirstName[0]) + ". ";
				sn += Surname.Trim();

				return sn;
			}
		}

		/// <see cref="IUser.Initials"/>
		public string Initials
		{
			get
			{
				// Gives "Surname F. P.", e.g. "Petrov", "ivan", "sergeevich" gives "Petrov I. S.";
				// each initial is added only when that name is present.
				if (string.IsNullOrEmpty(Surname))
					return Login;

				var init = Surname.Trim();
				if (!string.IsNullOrEmpty(FirstName))
					init += " " + char.ToUpper(FirstName[0]) + ".";
				if (!string.IsNullOrEmpty(Patronymic))
					init += " " + char.ToUpper(Patronymic[0]) + ".";

				return init;
			}
		}

		/// <see cref="IUser.Position"/>
		public string Position { get; set; }

		/// <see cref="IUser.Department"/>
		public string Department { get; set; }

		/// <see cref="IUser.Attributes"/>
		public IReadOnlyDictionary<string, string> Attributes { get; set; }

		/// <see cref="IUser.Groups"/>
		public IEnumerable<IUserGroup> Groups { get; private set; }

		/// <see cref="IUser.AccessKeys"/>
		public IEnumerable<Guid> AccessKeys => _accessKeys;

		/// <see cref="IUser.Id"/>
		Guid IUser.Id => base.Id;

		/// <see cref="IUser.DisplayName"/>
		string IUser.DisplayName => base.DisplayName;

		/// <see cref="IUser.Description"/>
		string IUser.Description => base.Description;
		#endregion

		#region Реализация внутренних методов
		/// <summary>
		/// Признак того, что группы изменились и их нужно обновить
		/// </summary>
		internal bool NeedSetGroups { get; set; }

		/// <summary>
		/// Установить список групп.
		/// </summary>
		/// <param name="groups"></param>
		internal void SetGroups(IEnumerable<UserGroup> groups)
		{
			// Until the group property has been received, Groups stays null and AccessKeys stays
			// empty.
			if (_groups == null)
				return;

			// Ids in the list that have no known group are left out of Groups but still become
			// access keys.
			Groups = groups.Where(g => _groups.Contains(g.Id)).ToArray();
			_accessKeys.Clear();
			_accessKeys.AddRange(_groups);
			// The access keys are the listed group ids, the user's own id and the common group, so
			// every user's access includes the common group.
			_accessKeys.Add(Id);
			_accessKeys.Add(SecurityConstants.CommonGroup);
			NeedSetGroups = false;
		}
		#endregion

		/// <summary>
		/// Задать строковое предпставление объекта.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Login;
		}
	}
}
