/*
 * Serves as the single factory for bus connectors: it owns six Common.Bus instances, each wrapping
 * one inner manager (a TreeBus, a DataBus or an EventBus). Every Create method builds a client or
 * server connector, attaches it to one of those buses with a delivery postman, and returns it.
 * Data, channel, state and command connectors are all DataClient or DataServer objects, and only
 * the bus they are attached to keeps them apart. Dispose releases all six buses, so connectors
 * handed out earlier are left attached to disposed buses.
 */
namespace MinoVel.Bus
{
	using MinoVel.Bus.Common;
	using MinoVel.Bus.Data;
	using MinoVel.Bus.Event;
	using MinoVel.Bus.Tree;
	using MinoVel.Core.Bus.Common;
	using MinoVel.Core.Bus.Data;
	using MinoVel.Core.Bus.Event;
	using MinoVel.Core.Bus.Tree;
	using System;

	public sealed class BusManager : IBusManager
	{
		/// <summary>
		/// There is one bus per kind of traffic, and a connector only ever joins the bus its Create
		/// method names, so a state client and a command server never share a bus.
		/// </summary>
		private readonly Common.Bus _treeBus;
		private readonly Common.Bus _dataBus;
		private readonly Common.Bus _stateBus;
		private readonly Common.Bus _commandBus;

		private readonly Common.Bus _channelBus;

		private readonly Common.Bus _eventBus;

		public BusManager()
		{
			// The tree bus runs in SingleServer mode, so TreeBus routes every ChangeNodesRequest
			// and DataRequest to the first connector that sends Publish.
			_treeBus = new Common.Bus("Tree Bus", new TreeBus("Inner", EBusMode.SingleServer));
			_dataBus = new Common.Bus("Data Bus", new DataBus("Inner Data", EBusMode.SingleServer, false));
			// Only the channel bus is MultiServer; the other data-style buses are SingleServer.
			// The channel and event buses pass true as the last argument where the others pass
			// false.
			_channelBus = new Common.Bus("Channel Bus", new DataBus("Inner Channel Data", EBusMode.MultiServer, true));
			_stateBus = new Common.Bus("State Bus", new DataBus("State", EBusMode.SingleServer, false));
			_commandBus = new Common.Bus("Command Bus", new DataBus("Command", EBusMode.SingleServer, false));
			_eventBus = new Common.Bus("Event Bus", new EventBus("Event", EBusMode.SingleServer, true));
		}

		/// <summary>
		/// Releases all six buses in a fixed order: data, tree, state, channel, command, event.
		/// </summary>
		public void Dispose()
		{
			if (_dataBus != null)
			{
				_dataBus.Dispose();
			}

			if (_treeBus != null)
			{
				_treeBus.Dispose();
			}

			if (_stateBus != null)
			{
				_stateBus.Dispose();
			}

			if (_channelBus != null)
			{
				_channelBus.Dispose();
			}

			if (_commandBus != null)
			{
				_commandBus.Dispose();
			}

			if (_eventBus != null)
			{
				_eventBus.Dispose();
			}
		}

		/// <summary>
		/// SeparateThread gives the connector its own ThreadPostman named after it, so the name
		/// shows up per thread; any other strategy delivers through SimplePostman.
		/// </summary>
		private IPostman GetConnectionTransport(bool separateThread, string name)
		{
			return !separateThread ? (IPostman)new SimplePostman() : new ThreadPostman(name);
		}

		public ITreeClient CreateTreeClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var treeClient = new TreeClient(name);
			// The thread name "TreeClient [name]" is only used when the strategy is
			// SeparateThread; each call creates a new connector, so calling twice with one name
			// attaches two connectors.
			_treeBus.AddConnection(treeClient, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("TreeClient [{0}]", name)));
			return treeClient;
		}

		public ITreeServer CreateTreeServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var treeServer = new TreeServer(name, null);
			_treeBus.AddConnection(treeServer, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("TreeServer [{0}]", name)));
			return treeServer;
		}

		public IDataClient CreateDataClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var dataClient = new DataClient(name);
			_dataBus.AddConnection(dataClient, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("DataClient [{0}]", name)));
			return dataClient;
		}

		public IDataServer CreateDataServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var dataServer = new DataServer(name);
			_dataBus.AddConnection(dataServer, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("DataServer [{0}]", name)));
			return dataServer;
		}

		/// <summary>
		/// Uses the same connector classes as CreateDataClient; attaching to _channelBus instead of
		/// _dataBus is the only difference.
		/// </summary>
		public IDataClient CreateChannelClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var dataClient = new DataClient(name);
			_channelBus.AddConnection(dataClient, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, string.Format("ChannelClient [{0}]", name)));
			return dataClient;
		}

		public IDataServer CreateChannelServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var dataServer = new DataServer(name);
			_channelBus.AddConnection(dataServer, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("ChannelServer [{0}]", name)));
			return dataServer;
		}

		public IDataClient CreateStateClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var dataClient = new DataClient(name);
			_stateBus.AddConnection(dataClient, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("StateClient [{0}]", name)));
			return dataClient;
		}

		public IDataServer CreateStateServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var dataServer = new DataServer(name);
			_stateBus.AddConnection(dataServer, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("StateServer [{0}]", name)));
			return dataServer;
		}

		public IDataClient CreateCommandClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var dataClient = new DataClient(name);
			_commandBus.AddConnection(dataClient, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("CommandClient [{0}]", name)));
			return dataClient;
		}

		public IDataServer CreateCommandServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var dataServer = new DataServer(name);
			_commandBus.AddConnection(dataServer, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, String.Format("CommandServer [{0}]", name)));
			return dataServer;
		}

		public IEventServer CreateEventServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var eventServer = new EventServer(name);
			// String concatenation yields the same "EventServer [name]" form that the other
			// methods build with String.Format.
			_eventBus.AddConnection(eventServer, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, "EventServer [" + name + "]"));
			return eventServer;
		}

		public IEventClient CreateEventClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread)
		{
			var eventClient = new EventClient(name);
			_eventBus.AddConnection(eventClient, GetConnectionTransport(threading == ConnectorHandleMessageStrategy.SeparateThread, "EventClient [" + name + "]"));
			return eventClient;
		}
	}
}
