/*
 * Registers one BusManager as IBusManager; ContainerControlledLifetimeManager makes the container
 * return that same instance on every resolve.
 */
namespace MinoVel.Bus
{
	using MinoVel.Core.Bus.Common;
	using MinoVel.Infrastructure.Common;
	using MinoVel.Infrastructure.Interfaces;
	using Unity;
	using Unity.Lifetime;

	public class BusRegister : ISupplierCoreRegistrator
	{
		public void Register(DynamicData options, IUnityContainer container)
		{
			container.RegisterInstance<IBusManager>(new BusManager(), new ContainerControlledLifetimeManager());
		}
	}
}
