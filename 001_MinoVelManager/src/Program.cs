using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MinoVel.Agent.Pipes;
using MinoVel.Agent.Windows;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Tools;
using MinoVel.WinService.Helper;
using Beldeno.Tools;
using log4net;
using log4net.Config;
using Environment = System.Environment;

namespace MinoVel.Manager
{
  class Program
  {
    /// <summary>
    /// Служит для инициализации сконфигурированных компонентов системы
    /// </summary>
    private static readonly List<IService> _services = new List<IService>();
    /// <summary>
    /// Логер для работы
    /// </summary>
    private static ILog _logger = LogManager.GetLogger("Manager.EntryPoint");
    /// <summary>
    /// Опции запуска менеджера
    /// </summary>
    private static DynamicData _options;
    /// <summary>
    /// Сервисная программа, если запущенно как службв
    /// </summary>
    private static ManagerService _service;
    private static CommandLineParser _args;
    /// <summary>
    /// Начинать как сервис?
    /// </summary>
    private static bool _startAsService = true;

    /// <summary>
    /// Defines the entry point of the application.
    /// </summary>
    /// <param name="args">The arguments.</param>
    [STAThread]
    static void Main(string[] args)
    {
      try
      {
        var fi = new FileInfo(Assembly.GetEntryAssembly().Location);
        // Working directory is moved to the executable's folder so the log4net config and relative
        // paths resolve the same under the service host and when started by hand.
        Environment.CurrentDirectory = fi.DirectoryName;
        // Set before XmlConfigurator.Configure so a log file pattern using LogName has a value
        // from the first message.
        GlobalContext.Properties["LogName"] = "not initiazied";
        XmlConfigurator.Configure();

        try
        {
          var clp = new CommandLineParser(args, null);
          clp.SetIfNo("name", "minovel.Manager");
          clp.SetIfNo("caption", "Узел Мега-Веб");
          clp.SetIfNo("description", "Менеджер Узла системы Мега-Веб");
          _args = clp;
          // StartService returns false when the process is not running as a service; in service
          // mode StartAsService and Stop are handed over as callbacks.
          var isService = ServiceStarter.StartService(fi.FullName, clp, fi.DirectoryName,
            StartAsService, Stop);

          if (isService == false) // Запустить как приложение
          {
            RunWindow(clp);
          }
        }
        catch (Exception ex)
        {
          try
          {
            _logger.Fatal("Необработанное исключение", ex);
          }
          catch (Exception)
          { }
        }
        finally
        {
          // Runs after Run returns and also after a startup failure, so Stop must cope with
          // nothing having been started.
          Stop();
        }
      }
      catch (Exception ex)
      {
        _logger.Fatal("Ошибка при инициализации", ex);
      }
    }

    /// <summary>
    /// Запуск компонента системы Мегаве6.
    /// Служит для запуска компонентов системы, 
    /// а также является входной точкой для запуска службы.
    /// </summary>
    /// <param name="isService">Является ли виндовой службой или приложением</param>
    /// <param name="clp"></param>
    private static void Start(bool isService, CommandLineParser clp)
    {
      // First throws InvalidOperationException when the Main, Arch or Event connection string is
      // missing, which aborts the whole start.
      var settings = ConfigurationManager.ConnectionStrings;
      _options = new DynamicData
      {
        {"TreeConnectionString", settings.OfType<ConnectionStringSettings>().First(x=>x.Name == "Main")},
        {"DataConnectionString", settings.OfType<ConnectionStringSettings>().First(x=>x.Name == "Arch")},
        {"EventLoggerConnectionString", settings.OfType<ConnectionStringSettings>().First(x=>x.Name == "Event")}
      };
      // Command-line values are added after app settings, so the order decides which source wins
      // on a duplicate key, depending on DynamicData.AddRange.
      _options.AddRange(ReadAllSettings());
      _options.AddRange(clp.ToDynamicData());
      // Must be set before ManagerService.Start, which may send settings through the pipe server.
      PipeServer.ComponentId = _options.GetGuidOrDefault("ManagerId");

      _service = new ManagerService(isService);
      _service.Start(_options);
      _services.Add(_service);
    }

    /// <summary>
    /// Запуск в режиме службы
    /// Запускаем без показа главного окна
    /// </summary>
    private static void StartAsService()
    {
      Start(true, _args);
    }

    /// <summary>
    /// Выход из приложения
    /// </summary>
    private static void Stop()
    {
      // _service is also in _services, so it is disposed twice: here and again below.
      foreach (var service in _services)
      {
        if(service == null) continue;
        if (service is IDisposable)
          ((IDisposable)service).Dispose();
      }

      _services.Clear();

      // Если службу еще не останавливали 
      if(_service!=null)
        _service.Dispose();

      // Called whether or not Start ever ran.
      PipeServer.Instance.Dispose();

      // Оконное приложение завершаем
      if (_startAsService == false)
      {
        StopWindow();
      }

    }

    /// <summary>
    /// Считывание настроек в конфигурации
    /// </summary>
    /// <returns>Настройки приложения.</returns>
    private static DynamicData ReadAllSettings()
    {
      // Always returns a collection, empty when there are no settings or reading fails; errors are
      // logged, not rethrown.
      var res = new DynamicData();
      try
      {
        var appSettings = ConfigurationManager.AppSettings;

        if (appSettings.Count == 0)
        {
          _logger.Info("Настройки не найдены");
        }
        else
        {
          foreach (var key in appSettings.AllKeys)
          {
            res.Add(key, appSettings[key]);
          }
        }
      }
      catch (Exception ex)
      {
        _logger.Error("Ошибка при чтении настроек", ex);
      }
      return res;
    }

    // The window mode is reached only through these two methods, which are compiled only when
    // called, so the service path never loads WindowMode and its WPF fields.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunWindow(CommandLineParser clp)
    {
      WindowMode.Run(clp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StopWindow()
    {
      WindowMode.Stop();
    }

    /// <summary>
    /// Оконный режим (WPF): окно и значок в трее. Только этот путь касается типов WPF, поэтому под
    /// Mono, где их нет, служба загружает класс Program без них.
    /// </summary>
    private static class WindowMode
    {
      /// <summary>
      /// Главное окно
      /// </summary>
      private static MainWindow _wnd;
      private static Application _app;

      public static void Run(CommandLineParser clp)
      {
        _app = new Application();
        _startAsService = false; // Не запускаем как службу

        // Иначе запускаем как оконное приложение и разворачиваем его в трее
        TrayIconHelper.CreateTrayIcon(ShowWindow, HideWindow, _startAsService, (a, b) =>
        {
          _app.Shutdown();
        });

        _app.Startup += (s, e) =>
        {
          // Start runs off the UI thread so reading config and starting the supplier do not
          // block the window; as a background thread it cannot keep the process alive.
          var thread = new Thread(() =>
          {
            try
            {
              Start(_startAsService, clp);
              TrayIconHelper.InitializeComponents(null);
            }
            catch (Exception ex)
            {
              // An exception here is only logged; the window keeps running without a started
              // service.
              _logger.Fatal("Необработанное исключение", ex);
            }
          })
          {
            IsBackground = true,
            Name = "InitializeThread"
          };
          thread.Start();
        };

        _app.DispatcherUnhandledException += (s, e) =>
          _logger.Error("Необработанное исключение в приложении", e.Exception);

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
          if (e.IsTerminating)
          {
            _logger.Fatal("Необработанное критическое исключение в приложении",
              (Exception)e.ExceptionObject);
          }
          else
          {
            _logger.Error("Необработанное исключение в приложении",
              (Exception)e.ExceptionObject);
          }
        };
        // Blocks until the application shuts down; the finally block then calls Stop.
        _app.Run(_wnd = new MainWindow(false,null,null));
      }

      public static void Stop()
      {
        // Удаляем значок с трея
        TrayIconHelper.Dispose();

        _app.Shutdown();
      }

      /// <summary>
      /// _wnd is assigned only when Run starts, so a tray click before that would meet a null window.
      /// </summary>
      private static void ShowWindow(object sender, EventArgs e)
      {
        _wnd.ShowInTaskbar = true;
        _wnd.Visibility = Visibility.Visible;
      }

      private static void HideWindow(object sender, EventArgs e)
      {
        _wnd.ShowInTaskbar = false;
        _wnd.Visibility = Visibility.Hidden;
      }
    }
  }
}
