using System;

using MinoVel.Infrastructure.Bus.Data;
using MinoVel.Infrastructure.Bus.State;
using MinoVel.Infrastructure.Bus.Tree;


namespace MinoVel.Infrastructure.Bus.Common
{
	/// <summary>
	/// Режим работы в многопоточности.
	/// </summary>
	public enum ThreadingStrategy
	{
		/// <summary>
		/// Говорит о том, что обработчик сообщений будет вызван в том же потоке, в котором было получено сообщение.
		/// </summary>
		CallerThread,

		/// <summary>
		/// Обработчик сообщений будет создан в отдельном потоке.
		/// </summary>
		SeparateThread
	}

	/// <summary>
	/// Менеджер шины.
	/// </summary>
	public interface IBusManager : IDisposable
	{
		/// <summary>
		/// Создать клиента состояния.
		/// </summary>
		/// <param name="name">Имя.</param>
		/// <param name="threading">Режим работы в многопоточности.</param>
		/// <returns>Клиент состояний.</returns>
		IStateClient CreateStateClient(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread);
		/// <summary>
		/// Создать сервер состояния.
		/// </summary>
		/// <param name="name">Имя.</param>
		/// <param name="threading">Режим работы в многопоточности.</param>
		/// <returns>Сервер состояний.</returns>
		IStateServer CreateStateServer(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread);


		/// <summary>
		/// Создать клиента дерева.
		/// </summary>
		/// <param name="name">Имя.</param>
		/// <param name="threading">Режим работы в многопоточности.</param>
		/// <returns> Хост клиента дерева.</returns>
		ITreeClient CreateTreeClient(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread);
		/// <summary>
		/// Создать хост сервера дерева.
		/// </summary>
		/// <param name="name">Имя.</param>
		/// <param name="threading">Режим работы в многопоточности.</param>
		/// <returns>Хост сервера дерева.</returns>
		ITreeServer CreateTreeServer(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread);


		/// <summary>
		/// Создать клиента датчиков.
		/// </summary>
		/// <param name="name">Имя.</param>
		/// <param name="threading">Режим работы в многопоточности.</param>
		/// <returns>Клиент датчиков.</returns>
		IDataClient CreateDataClient(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread);
		/// <summary>
		/// Создать хост сервера датчиков.
		/// </summary>
		/// <param name="name">Имя.</param>
		/// <param name="threading">Режим работы в многопоточности.</param>
		/// <returns> Хост сервера датчиков.</returns>
		IDataServer CreateDataServer(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread);


		/// <summary>
		/// Создать клиента драйвера.
		/// </summary>
		/// <param name="name">Имя.</param>
		/// <param name="threading">Режим работы в многопоточности.</param>
		/// <returns>Хост клиента драйвера.</returns>
		IDataClient CreateChannelClient(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread);
		/// <summary>
		/// Создать хост сервера драйвера.
		/// </summary>
		/// <param name="name">Имя.</param>
		/// <param name="threading">Режим работы в многопоточности.</param>
		/// <returns>Хост сервера драйвера.</returns>
		IDataServer CreateChannelServer(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread);
	}

	/// <summary>
	/// Менеджер шины данных.
	/// </summary>
	public interface IOuterDataBusManager
	{
		/// <summary>
		/// Получить клиента данных.
		/// </summary>
		/// <returns>Хост клиента данных.</returns>
		/// <remarks>
		/// Клиент данных.
		/// </remarks>
		IDataClient GetClient();

		/// <summary>
		/// Получить сервер данных.
		/// </summary>
		/// <returns>Хост сервера данных.</returns>
		/// <remarks>
		/// Сервер данных.
		/// </remarks>
		IDataServer GetServer();
	}

	/// <summary>
	/// Менеджер шины состояний.
	/// </summary>
	public interface IOuterStateBusManager
	{
		/// <summary>
		/// Получить клиента состояний.
		/// </summary>
		/// <returns>Хост клиента состояний.</returns>
		IStateClient CreateClient();

		/// <summary>
		/// Получить сервер состояний.
		/// </summary>
		/// <returns>Хост сервера состояний.</returns>
		IStateServer CreateServer();
	}

	/// <summary>
	/// Менеджер шины дерева.
	/// </summary>
	public interface IOuterTreeBusManager
	{
		/// <summary>
		/// Получить клиента дерева.
		/// </summary>
		/// <returns>Хост клиента дерева.</returns>
		ITreeClient GetClient();

		/// <summary>
		/// Получить хост сервера дерева.
		/// </summary>
		/// <returns>Хост сервера дерева.</returns>
		ITreeServer GetServer();
	}
}
