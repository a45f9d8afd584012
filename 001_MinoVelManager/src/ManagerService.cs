/*
 * Wraps a single SupplierCoreBase as the manager's IService. Start optionally forwards the log
 * settings over the pipe server, sets the main view model's title to "Manager", and starts the
 * supplier with the given options. Dispose releases the supplier.
 */
using System;
using MinoVel.Agent;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Suppliers.Core;
using log4net;
using MinoVel.Agent.Config;
using MinoVel.Agent.Pipes;
using MinoVel.Agent.VMs;

namespace MinoVel.Manager
{
  class ManagerService: IService, IDisposable
  {
    private readonly bool _isService;
    private readonly ILog _logger = LogManager.GetLogger("ManagerService");
    private readonly SupplierCoreBase _supplier = new SupplierCoreBase();
    #region | Constructor |
    public ManagerService(bool isService)
    {
      _isService = isService;
    }
    #endregion
    /// <summary>
    /// The log settings are sent through PipeServer only in service mode, and they are sent before
    /// the supplier starts.
    /// </summary>
    public void Start(DynamicData options)
    {
      if (_isService)
      {
        PipeServer.Instance.SendSettings(LogPreference.Instance);
      }

      MainViewModel.Instance.Title = "Manager";
      _supplier.Start(options);
    }


    public void Dispose()
    {
      if (this._supplier != null)
      {
        this._supplier.Dispose();
      }
    }
  }
}
