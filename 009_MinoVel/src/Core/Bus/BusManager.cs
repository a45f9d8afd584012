/*
 * Builds and owns four message buses (tree, data, channel and state), each a Bus wrapping its own
 * inner bus. Every Create method follows the same path. It builds the endpoint under the given
 * name, gets a postman from GetConnectionTransport or a SimplePostman, registers the pair with the
 * matching bus through AddConnection, and returns the endpoint. Dispose releases all four buses.
 * Data and channel endpoints use the same client and server types but are registered on separate
 * bus instances.
 */
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.State;
using MinoVel.Core.Bus.Tree;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Bus.Data;
using MinoVel.Infrastructure.Bus.State;
using MinoVel.Infrastructure.Bus.Tree;

namespace MinoVel.Core.Bus
{
	/// <summary>
	/// Менеджер управления шинами сообщений
	/// </summary>
	/// <remarks>Ключевой компонент.
	/// Создает и управляет шинами и подключениями.</remarks>
	public sealed class BusManager : IBusManager
	{
		/// <summary>
		/// Each bus field is set once in the constructor and never replaced, so every connection
		/// made through this manager joins one of these four buses.
		/// </summary>
		private readonly Common.Bus _treeBus;
		private readonly Common.Bus _dataBus;
		private readonly Common.Bus _stateBus;
		private readonly Common.Bus _channelBus;
		public BusManager()
		{
			_treeBus = new Bus.Common.Bus("Tree Bus", new TreeBus("Inner"));
			_dataBus = new Bus.Common.Bus("Data Bus", new DataBus("Inner Data"));
			// A second Bus over its own DataBus, so channel connections are registered apart from
			// those made by CreateDataClient and CreateDataServer.
			_channelBus = new Bus.Common.Bus("Channel Bus", new DataBus("Inner Channel Data"));
			_stateBus = new Bus.Common.Bus("State Bus", new StateBus("Inner"));
		}

		#region Реализация IBusManager

		/// <summary>
		/// Освобождение ресурсов
		/// </summary>
		public void Dispose()
		{
			// Disposes the data, tree, state and channel buses in that order; these four fields
			// are the only state the manager holds.
			if (_dataBus != null)
				_dataBus.Dispose();

			if (_treeBus != null)
				_treeBus.Dispose();

			if (_stateBus != null)
				_stateBus.Dispose();

			if (_channelBus!=null)
				_channelBus.Dispose();
		}

		#region Common
		/// <summary>
		/// With separateThread set, returns a ThreadPostman that starts a background thread named
		/// after name and passes queued messages on from there; otherwise returns a SimplePostman
		/// that delivers on the caller's thread. For example, CreateTreeClient("View") gets a
		/// thread named "TreeClient [View]".
		/// </summary>
		private IPostman GetConnectionTransport(bool separateThread, string name)
		{
			IPostman result;
			if (separateThread)
			{
					var thread = new ThreadPostman(name);
					result = thread;
			}
			else
				result = new SimplePostman();
			return result;
		}
		#endregion

		#region TreeBus

		/// <summary>
		/// Создать клиента дерева
		/// </summary>
		/// <param name="name"> Название подключения </param>
		/// <param name="threading"> Стратегия запуска в потоке: из текущего потока, в отдельном </param>
		/// <returns></returns>
		public ITreeClient CreateTreeClient(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread)
		{
			var client = new TreeClient(name, null);
		
			_treeBus.AddConnection(client, GetConnectionTransport(threading==ThreadingStrategy.SeparateThread,string.Format("TreeClient [{0}]", name)));

			return client;
		}

		public ITreeServer CreateTreeServer(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread)
		{
			var server = new TreeServer(name, null);
			_treeBus.AddConnection(server, GetConnectionTransport(threading == ThreadingStrategy.SeparateThread,string.Format("TreeServer [{0}]", name)));

			return server;
		}
		#endregion

		#region DataBus
		public IDataClient CreateDataClient(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread)
		{
			var client = new DataClient(name);
					_dataBus.AddConnection(client, GetConnectionTransport(threading == ThreadingStrategy.SeparateThread,string.Format("DataClient [{0}]", name)));

			return client;
		}

		public IDataServer CreateDataServer(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread)
		{
			var server = new DataServer(name);
				_dataBus.AddConnection(server,GetConnectionTransport(threading == ThreadingStrategy.SeparateThread, string.Format("DataServer [{0}]", name)));

			return server;
		}

		public IDataClient CreateChannelClient(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread)
		{
			var client = new DataClient(name);
			_channelBus.AddConnection(client, GetConnectionTransport(threading == ThreadingStrategy.SeparateThread, string.Format("ChannelClient [{0}]", name)));

			return client;
		}

		public IDataServer CreateChannelServer(string name, ThreadingStrategy threading =
		                                                    ThreadingStrategy.SeparateThread)
		{
			var server = new DataServer(name);
			_channelBus.AddConnection(server,  GetConnectionTransport(threading == ThreadingStrategy.SeparateThread, string.Format("ChannelServer [{0}]", name)));

			return server;
		}
		#endregion

		#region StateBus
		public IStateClient CreateStateClient(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread)
		{
			var client = new StateClient(name);
			// The state client always gets a SimplePostman, whatever threading says, so its
			// messages are delivered synchronously; among the state methods only CreateStateServer
			// passes threading on.
			var postman = new SimplePostman();
			_stateBus.AddConnection(client, postman);

			return client;
		}

		public IStateServer CreateStateServer(string name, ThreadingStrategy threading = ThreadingStrategy.SeparateThread)
		{
			var server = new StateServer(name);
			var postman = GetConnectionTransport(threading == ThreadingStrategy.SeparateThread, string.Format("StateServer [{0}]", name));
			_stateBus.AddConnection(server, postman);

			return server;
		}
		#endregion
		#endregion
	}
}
