/*
 * Produces the read models for a node's presentation tabs. Create maps a cached presentation and
 * drops hidden ones by returning null. The other factories build fixed system tabs, each with a
 * constant template id, a static HTML template url and an Order used to place it. Reports carry
 * their entries in Values, while the alarm, event log and security tabs take their source id from
 * a NodeCache instead of a Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Service.Models.Cache;
using MinoVel.Infrastructure.Common;
using MinoVel.Entities;

namespace MinoVel.Service.Models.ViewModels.Read
{
    /// <summary>
    /// Отображения узла
    /// </summary>
    public class PresReadModel
    {
        /// <summary>
        /// Private constructor: instances come only from the static factories.
        /// </summary>
        private PresReadModel()
        {
        }

		public Guid Id { get; set; }
        public Guid SourceId { get; set; }
		public Guid? OriginalTemplateId { get; set; }
        public string DisplayName { get; set; }
        public string TemplateUrl { get; set; }
        public bool IsSystem { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Left null except in the reports tab, where it holds one anonymous entry per report.
        /// </summary>
        public object[] Values { get; set; }
        public string[] Tags { get; set; }
        /// <summary>
        /// Returns null for a hidden presentation, so callers must skip nulls. The url points at
        /// the original template when there is one, else at the presentation itself: with
        /// OriginalTemplateId null and Id X it becomes Tree/GetPresentationTemplate?templateId=X.
        /// </summary>
        internal static PresReadModel Create(PresCache model, Guid sourceId)
        {
            if (model.IsHidden)
            {
                return null;
            }

            return new PresReadModel()
            {
                Id = model.Id,
                DisplayName = model.DisplayName,
                TemplateUrl = $"Tree/GetPresentationTemplate?templateId={ model.OriginalTemplateId ?? model.Id}",
                SourceId = sourceId,
                OriginalTemplateId = model.OriginalTemplateId,
                Order = model.Order,
                Tags = model.Tags.ToArray()
            };
        }

        /// <summary>
        /// создает модель отображения отчетов
        /// </summary>
        internal static PresReadModel GetReportsPresentationViewModel(IEnumerable<PresCache> reports, Guid sourceId)
        {
            // A null list gives no reports tab at all; an empty list still gives the tab, with an
            // empty Values array.
            if (reports == null) return null;

            // Each entry has the report's name, id, an isDaily flag taken from the Daily tag, and
            // a template url chosen as in Create; entries are sorted by name with
            // NumberedStringComparer.
            return new PresReadModel
            {
                DisplayName = "Отчеты",
                Id = TemplateIds.REPORTS_TEMPLATE_ID,
                SourceId = sourceId,
                TemplateUrl = "/main/home/defaultPresentations/reports.html",
                IsSystem = true,
                Order = 1002,
                Values = reports
                            .Select(r => new { r.DisplayName, id = r.Id, isDaily = r.HasTag("Daily"), url = $"Tree/GetPresentationTemplate?templateId={r.OriginalTemplateId ?? r.Id}" })
                            .OrderBy(v => v.DisplayName, new NumberedStringComparer()).ToArray()
            };
        }

        /// <summary>
        /// создает модель представления маршрутов
        /// </summary>
        internal static PresReadModel GetRoutePresentationViewModel(Guid sourceId)
        {
            // No Order is set, so it stays 0, unlike the 1000 to 1004 given to the other system
            // tabs.
            return new PresReadModel
            {
                DisplayName = "Маршруты",
                Id = TemplateIds.RoutePresTemplId,
                TemplateUrl = "/main/home/defaultPresentations/route.html",
                SourceId = sourceId,
                IsSystem = true,
            };
        }

        /// <summary>
        /// создает модель отображения трендов
        /// </summary>
        internal static PresReadModel GetTrendPresentationViewModel(Guid sourceId)
        {
            return new PresReadModel
            {
                DisplayName = "Архив",
                Id = TemplateIds.TREND_TEMPLATE_ID,
                SourceId = sourceId,
                TemplateUrl = "/main/home/defaultPresentations/trends.html",
                IsSystem = true,
                Order = 1001,
            };
        }

        /// <summary>
        /// создает модель отображения OPC браузера
        /// </summary>
        internal static PresReadModel GetOpcBrowserPresentationViewModel(Guid sourceId)
        {
            // Order is not set here either and stays 0.
            return new PresReadModel
            {
                DisplayName = "OPC браузер",
                Id = TemplateIds.OPCBROWSER_TEMPLATE_ID,
                SourceId = sourceId,
                TemplateUrl = "/main/home/defaultPresentations/opcBrowser.html",
                IsSystem = true
            };
        }

        /// <summary>
        /// создает модель отображения журнала тревог
        /// </summary>
        internal static PresReadModel GetAlarmsArchiveModel(Cache.NodeCache n)
        {
            // The node's own id becomes the source id.
            return new PresReadModel
            {
                DisplayName = "Журнал тревог",
                Id = TemplateIds.ALARM_TEMPLATE_ID,
                SourceId = n.Id,
                TemplateUrl = "/main/home/defaultPresentations/alarms.html",
                IsSystem = true,
                Order = 1003,
            };
        }

        /// <summary>
        /// создает модель отображения журнала событий
        /// </summary>
        internal static PresReadModel GetEventLogModel(NodeCache n)
        {
            // A missing node gives no tab.
            if (n == null) return null;

            return new PresReadModel
            {
                DisplayName = "Журнал событий",
                Id = TemplateIds.EVENT_LOG_TEMPLATE_ID,
                SourceId = n.Id,
                TemplateUrl = "/main/home/defaultPresentations/eventLog.html",
                IsSystem = true,
                Order = 1004,
            };
        }


        /// <summary>
        /// создает модель представления безопасности
        /// </summary>
        internal static PresReadModel GetSecurityModel(NodeCache n)
        {
            // Returns null for a null node; it shares Order 1000 with the properties tab.
            if (n == null) return null;

            return new PresReadModel
            {
                DisplayName = "Пользователи и группы",
                Id = TemplateIds.SECURITY_TEMPLATE_ID,
                SourceId = n.Id,
                TemplateUrl = "/main/home/defaultPresentations/security.html",
                Order = 1000,
                IsSystem = true
            };
        }

        /// <summary>
        /// создает модель представления свойств
        /// </summary>
        public static PresReadModel GetPropsPresentationViewModel(Guid sourceId)
        {
            // The only public system-tab factory; its Order of 1000 matches the security tab.
            return new PresReadModel
            {
                DisplayName = "Свойства",
                Id = TemplateIds.PROPS_TEMPLATE_ID,
                TemplateUrl = "/main/home/defaultPresentations/properties.html",
                SourceId = sourceId,
                IsSystem = true,
                Order = 1000
            };
        }
    }
}
