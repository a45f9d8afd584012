using System;
using System.Collections.Generic;

using MinoVel.Entities;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Bus.Tree;
using MinoVel.Infrastructure.Common;


namespace MinoVel.Infrastructure.Driver
{
	/// <summary>
	/// Состояние канала.
	/// </summary>
	public enum EChannelState
	{
		/// <summary>
		/// Ошибка. Канал выдал ошибку.
		/// </summary>
		Error = 0,
		/// <summary>
		/// Предупреждение. Канал в хорошем состоянии, но что-то могло пойти не так.
		/// </summary>
		Warning = 1,
		/// <summary>
		/// Работа корректна. Состояние канала нормальное.
		/// </summary>
		Good = 2
	}

	/// <summary>
	/// Логика канала.
	/// </summary>
	public interface IChannelLogics : IDisposable
	{
		/// <summary>
		/// Инициализация.
		/// </summary>
		/// <param name="settings">Настройки.</param>
		void Initialize(NodeHierarchy settings);

		/// <summary>
		/// Установить источники данных.
		/// </summary>
		/// <param name="sources">Перечень источников.</param>
		void SetSources(NodeHierarchy sources);

		/// <summary>
		/// Задать список подписки.
		/// </summary>
		/// <param name="subscribedNetVars">Сетевые переменные.</param>
		void SetSubscription(IEnumerable<Guid> subscribedNetVars);

		/// <summary>
		/// Зарегистрировать статистику.
		/// </summary>
		/// <param name="dstat">Статистика.</param>
		[Obsolete("Нахрен не нужен ине используется. Теперь всё в Initialize происходит")]
		void RegisterStatistics(NodeHierarchy dstat);
		/// <summary>
		/// Изменить значения данных.
		/// </summary>
		/// <param name="settings">Настройки.</param>
		IEnumerable<PropertyValue> ChangeDataValues(IEnumerable<PropertyValue> settings);

		/// <summary>
		/// Событие обновления переменных.
		/// </summary>
		event EventHandler<ValuesEventArgs> VariablesChanged;
		/// <summary>
		/// Событие обновления статистики.
		/// </summary>
		event EventHandler<ValuesEventArgs> StatisticsChanged;
		/// <summary>
		/// Событие обновления источников.
		/// </summary>
		event EventHandler<NodesChangedEventArgs> SourcesChanged;
		/// <summary>
		/// Событие изменения состояния канала.
		/// </summary>
		event EventHandler<ChannelStateEventArgs> ChannelChanged;
	}
}
