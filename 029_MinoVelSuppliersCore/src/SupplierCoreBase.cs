/*
 * Starts a supplier process. It configures log4net with the supplier id and scans the assemblies
 * in the base path. Registrator types run first against one Unity container, then each component
 * type is created and initialized, and then post-initialization runs in priority order. Finally a
 * 5-second timer starts. Dispose disposes the collected components and the timer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Timers;
using log4net;
using log4net.Config;
using Unity;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;

// ReSharper disable StaticMemberInGenericType

namespace MinoVel.Suppliers.Core
{
	/// <summary>
	/// Ядро поставщика.
	/// Содержит минимальные механизмы для работы поставщика, все остальное регистрируется через MinoVel.Infrastructure.
	/// </summary>
	public class SupplierCoreBase : IDisposable
	{
		#region Fields

		private readonly ILog _logger = LogManager.GetLogger("SupplierCore");
		/// <summary>
		/// Ascending priority order; components with no priority are enumerated after all
		/// prioritized ones.
		/// </summary>
		private readonly PrioritedCollection<ISupplierComponent> _components =
			new PrioritedCollection<ISupplierComponent>(false);

		/// <summary>
		/// Объект синхронизации.
		/// </summary>
		protected readonly object SupPrefLocker = new object();

		private DynamicData _options;
		private Timer _stateTimer;
		#endregion

		/// <summary>
		/// Выполнить старт, загрузка объектов.
		/// </summary>
		/// <param name="options">настройки инстанса.</param>
		public void Start(DynamicData options)
		{
			try
			{
				// Set before Configure so that the XML configuration can use LogName when it is
				// applied.
				GlobalContext.Properties["LogName"] = string.Format("{0}", options.GetString("SupplierId"));
				XmlConfigurator.Configure();

				_logger.InfoFormat("Инициализация. Id {0}", options.GetString("SupplierId"));

				_options = options;
				var container = new UnityContainer();


				//Регистрация базовых классов: клиент шины, основные интерфейсы, идентификация унаследованных классов из всех
				// сборок и их регистрация
				_logger.InfoFormat($"Регистрируем компонентов ядра");
				// Every registrator runs before any component, so that services it registers can
				// be resolved in component Initialize.
				foreach (var t in AllClasses.FromAssembliesInBasePath()
					.Where(t => typeof(ISupplierCoreRegistrator).IsAssignableFrom(t)))
				{
					// A throwing registrator is not caught here: the outer catch ends Start, and
					// no component is initialized.
					var registrator = Activator.CreateInstance(t) as ISupplierCoreRegistrator;
					if (registrator != null)
					{
						registrator.Register(options, container);
						_logger.InfoFormat($"Регистрируем компонент " + registrator.GetType().Name);
					}
					else
						_logger.InfoFormat($"Не удалось зарегестрировать компонент " + t.Name);
				}
				_logger.InfoFormat($"Регистрация компонентов ядра завершена");

				//Инициализация компонентов поставщика
				_logger.InfoFormat($"Инициализация компонентов поставщика");
				foreach (
					Type t in
						AllClasses.FromAssembliesInBasePath().Where(t => typeof (ISupplierComponent).IsAssignableFrom(t)))
				{
					// A component that fails in its constructor or Initialize is logged and never
					// added, so it gets no post-initialization and no Dispose.
					try
					{
						var component = Activator.CreateInstance(t) as ISupplierComponent;
						if (component == null)
							continue;
						_logger.InfoFormat($"Инициализация компонента " + component.Name);
						component.Initialize(options, container);
						_components.Add(component.InitializePriority, component);
					}
					catch (Exception ex)
					{
						_logger.Fatal("Ошибка при инициализации компонента " + t.Name, ex);
					}
				}

				//Пост-инициализация компонентов
				foreach (ISupplierComponent component in _components)
				{
					try
					{
						// Runs for all components only after every Initialize has finished; a
						// failure is logged and the loop goes on.
						component.OnInitializeFinished(container);
					}
					catch (Exception ex)
					{
						_logger.Error("Ошибка постинициализации в компоненте " + component.Name, ex);
					}
				}
				_logger.InfoFormat($"Инициализация компонентов поставщика завершена");

				// Raises Elapsed every 5000 ms.
				_stateTimer = new Timer(5000);
				_stateTimer.Elapsed += StateTimerElapsed;
				_stateTimer.Start();
			}
			catch (Exception ex)
			{
				// Errors that escape the steps above end startup here; they are logged and not
				// rethrown.
				_logger.Error("Ошибка при старте приложения", ex);
			}
		}

		#region Внутренние методы

		[SuppressMessage("ReSharper", "UnusedParameter.Local")]
		private void StateTimerElapsed(object sender, ElapsedEventArgs e)
		{
		}

		#endregion

		#region Реализаци IDisposable

		/// <see cref="IDisposable"/>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Освобождение ресурсов.
		/// </summary>
		/// <param name="allResources">
		/// True- освободились и управл и неожданные ресурсы, иначе - только неожанные
		/// </param>
		protected virtual void Dispose(bool allResources)
		{
			// Components are disposed in enumeration order and then cleared, so a second Dispose
			// finds none.
			lock (_components)
			{
				foreach (ISupplierComponent component in _components)
					component.Dispose();
				_components.Clear();
			}

			// The timer is null when Start ended before reaching it.
			if (_stateTimer != null)
			{
				_stateTimer.Elapsed -= StateTimerElapsed;
				_stateTimer.Dispose();
			}
		}

		#endregion
	}
}
