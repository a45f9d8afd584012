using System;
using System.ServiceProcess;
using Beldeno.Tools;

namespace MinoVel.WinService.Helper
{
  /// <summary>
  /// Запуск программы как службы Windows
  /// </summary>
  public static class ServiceStarter
  {
    /// <summary>
    /// Вне службы (интерактивный запуск) возвращает false, и программа работает как приложение.
    /// Службой запускает ServiceBase.Run: OnStart вызывает start, OnStop - stop; возвращает true,
    /// когда служба остановлена.
    /// </summary>
    public static bool StartService(string exePath, CommandLineParser clp, string workDir, Action start, Action stop)
    {
      if (Environment.UserInteractive)
        return false;

      Environment.CurrentDirectory = workDir;
      ServiceBase.Run(new ActionService(clp["name"], start, stop));
      return true;
    }

    /// <summary>
    /// Служба, которая передаёт запуск и остановку действиям программы
    /// </summary>
    private class ActionService : ServiceBase
    {
      private readonly Action _start;
      private readonly Action _stop;

      public ActionService(string name, Action start, Action stop)
      {
        ServiceName = name;
        _start = start;
        _stop = stop;
      }

      protected override void OnStart(string[] args)
      {
        _start();
      }

      protected override void OnStop()
      {
        _stop();
      }
    }
  }
}
