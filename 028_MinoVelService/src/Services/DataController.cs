/*
 * Serves the Web API data endpoints over a cached tree of nodes, properties and presentations:
 * writing one property value, reading current properties, archive and report data, event logs, and
 * value subscriptions. Most actions follow one path: take the current user, look the node up in
 * WebCache with the user's access keys to get a node-level permission, check that flag, then
 * filter each property or presentation with its own IsAllowed check and drop properties tagged
 * "$Password". Reads go asynchronously to WebService.DataClient or EventClient, and writes go to
 * WebService.CommandServer. The GET archive overload parses query strings into an
 * ArchiveModelRequest and hands it to the POST overload, which returns JSON or an Excel workbook.
 * Subscription actions require a live EventHub connection for the user, register or remove
 * descriptors in SubscribeController, and log how long each call took.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Reflection;

using OfficeOpenXml;
using OfficeOpenXml.Style;
using log4net;

using Beldeno.Tools;

using MinoVel.Infrastructure.Value;
using MinoVel.Service.Authorization;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.ViewModels.Edit;
using MinoVel.Service.Models.Subscribe;
using MinoVel.Service.ViewModels.Read;
using MinoVel.Service.Tools;
using MinoVel.Core.Bus.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Service.Models.ViewModels.Read;
using MinoVel.Service.ViewModels;

namespace MinoVel.Service.Services
{
    /// <summary>
    /// Every public action except GetServerDate carries AuthorizeWebApi; the permission checks
    /// inside each action are applied on top of that attribute.
    /// </summary>
    public class DataController : BaseController
    {
        /// <summary>
        /// One static logger, named by a fixed string, is shared by all requests to this
        /// controller.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("DataController");

        [AuthorizeWebApi]
        public IHttpActionResult GetVersion()
        {
            // Reports the version of the process's entry assembly, not necessarily the assembly
            // this controller lives in.
            return Json(new Version { Number = Assembly.GetEntryAssembly().GetName().Version.ToString() });
        }

        [AuthorizeWebApi]
        public IHttpActionResult WriteNewPropertyValue(ValueEditModel value)
        {
            // A missing body is rejected with 400 before any cache lookup.
            if (value == null)
                return BadRequest();

            var user = GetCurrentUser();

            EPermissionType perm;
            // Permission is checked in two layers: first the node-level permission returned here
            // for the user's keys, then the property's own rules below.
            NodeCache node = WebCache.FindNodeByProperty(value.PropertyId, user.AccessKeys, out perm);
            if (node == null)
                return NotFound();
            if (!perm.HasFlag(EPermissionType.Edit))
                return StatusCode(HttpStatusCode.Forbidden);

            // GetValueOrDefault gives null for an unknown id, so a missing property becomes 404
            // rather than an exception.
            var dataObject = node.Properties.GetValueOrDefault(value.PropertyId);
            if (dataObject == null)
                return NotFound();

            // A ReadOnly property refuses the write even for a user who holds Edit on both the
            // node and the property.
            if (dataObject.ReadOnly || !dataObject.IsAllowed(EPermissionType.Edit, user.AccessKeys))
                return StatusCode(HttpStatusCode.Forbidden);

            // Null or empty text writes the data type's default instead of being parsed; a null
            // from Parse means the text did not fit the property's data type and is answered with
            // 400.
            var valueContainer = !string.IsNullOrEmpty(value.Value)
                ? ValueContainer.Parse(value.Value, dataObject.DataType, false)
                : ValueContainer.CreateDefault(dataObject.DataType, false);

            if (valueContainer == null)
                return StatusCode(HttpStatusCode.BadRequest);

            // The value is stamped with GOOD_LOCAL_OVERRIDE quality and the user's id, marking it
            // as a manual write by that user.
            var setValue =
                PropertyValue.Create(value.PropertyId, valueContainer, null, Quality.GOOD_LOCAL_OVERRIDE, null,
                    user.Id);

            // The new value goes out together with the property's current cached value; 202 is
            // returned once the send call completes, so the response does not confirm the value
            // was applied.
            WebService.CommandServer.SendProperties(new[] { setValue }, new[] { dataObject.Value });

            Logger.InfoFormat("WriteNewPropertyValue: name: {0}, {1}", dataObject.DisplayName, valueContainer);

            return StatusCode(HttpStatusCode.Accepted);
        }

        [HttpPost]
        [AuthorizeWebApi]
        public IHttpActionResult GetNodeProperties(PropArgs args)
        {
            // Stays null if anything below throws, so after a logged exception the caller receives
            // a JSON null with a success status.
            IEnumerable<FullValueReadModel> result = null;

            try
            {
                var user = GetCurrentUser();
                EPermissionType perm;
                NodeCache node = WebCache.FindNode(args.GetNodeId(), user.AccessKeys, out perm);

                if (node == null)
                    return NotFound();

                if (!perm.HasFlag(EPermissionType.Read))
                    return StatusCode(HttpStatusCode.Forbidden);

                // Only properties readable with the user's keys and not tagged "$Password" can be
                // returned.
                var props =
                    node.Properties.Values.Where(
                        p =>
                            p.IsAllowed(EPermissionType.Read, user.AccessKeys) &&
                            !p.HasTag("$Password"));
                // Each entry of Tags is a group of tags: a property is kept if it has all tags of
                // at least one group. For Tags [[A,B],[C]] a property with A and B passes, one
                // with only C passes, one with only A does not.
                if (args.Tags != null && args.Tags.Any())
                    props = props.Where(p => args.Tags.Any(at => p.HasAllTags(at.ToArray())));
                // The id filter narrows the tag-filtered set further; both filters must hold.
                if (args.Props != null && args.Props.Any())
                    props = props.Where(p => args.Props.Contains(p.Id));

                // ToList forces the lazy filters to run inside the try, so errors raised while
                // filtering are caught and logged here.
                result =
                    props.Select(p => new FullValueReadModel(p))
                        .OrderBy(p => p.DisplayName, new NumberedStringComparer(false))
                        .ToList();
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка при получении свойств нода", e);
            }

            return Json(result);
        }

        [HttpPost]
        [AuthorizeWebApi]
        public async Task<IHttpActionResult> GetReportData(ReportRequestArgs args, CancellationToken cancellationToken)
        {
            // Both the presentation id and the node id must be non-empty; otherwise 400.
            if (args == null || args.PresId == Guid.Empty || args.NodeId == Guid.Empty)
                return BadRequest();

            var user = GetCurrentUser();
            EPermissionType perm;
            NodeCache node = WebCache.FindNode(args.NodeId, user.AccessKeys, out perm);

            if (node == null)
                return NotFound();

            if (!perm.HasFlag(EPermissionType.Read))
                return StatusCode(HttpStatusCode.Forbidden);

            // The presentation must belong to the requested node; one from another node gives 404.
            var pres = node.Presentations.FirstOrDefault(p => p.Id == args.PresId);

            if (pres == null)
                return NotFound();

            if (!pres.IsAllowed(EPermissionType.Read, user.AccessKeys))
                return StatusCode(HttpStatusCode.Forbidden);

            // The branch under the node is built from the user's access keys, and the
            // presentation's properties are resolved against that branch.
            var branch = WebCache.CreateAllowedBranch(node.Id, user.AccessKeys);

            var resultPresentationMap = PresentationHelper.FindPresProps(pres, branch);

            // Only PresPropValue entries of the map produce archive requests, each with its own
            // archive type.
            var req = resultPresentationMap.Values.OfType<PresPropValue>().Select(p => new RequestArchiveItem(p.Id, p.ArchType)).ToArray();

            // Both bounds are converted to UTC before the archive call, and the request's
            // cancellation token is passed through.
            var vals =
                await
                    WebService.DataClient.RequestArchive(req, args.DateStart.ToUniversalTime(),
                        args.DateEnd.ToUniversalTime(), cancellationToken);

            // The return value of PrepareReportData is not used, so its effect is on the values
            // and entries passed to it; any exception is discarded and the map is returned as it
            // stands.
            try
            {
                PresentationHelper.PrepareReportData(vals, resultPresentationMap.Values.OfType<PresPropValue>(), args.DateStart.ToUniversalTime(), args.DateEnd.ToUniversalTime());
            }
            catch (Exception)
            {
            }

            return Json(resultPresentationMap);
        }

        [AuthorizeWebApi]
        [HttpGet]
        public async Task<IHttpActionResult> GetArchiveData(
            CancellationToken cancellationToken,
            EPropArchType archPropType = EPropArchType.Archive,
            string props = null,
            double discretePeriod = 0,
            string dateStart = null,
            string dateEnd = null,
            EArchiveOutputFormat outputFormat = EArchiveOutputFormat.Csv,
            string fileName = null,
            EDiscreteType discreteType = EDiscreteType.None,
            int timeZone = 0
        )
        {

            // Empty or unparseable dates stay null, which the POST overload treats as an open
            // bound.
            var start = new DateTime?();
            var end = new DateTime?();
            DateTime tmpTime;
            // DateTime.TryParse reads the text with the server thread's current culture.
            if (!string.IsNullOrEmpty(dateStart) && DateTime.TryParse(dateStart, out tmpTime))
                start = tmpTime;
            if (!string.IsNullOrEmpty(dateEnd) && DateTime.TryParse(dateEnd, out tmpTime))
                end = tmpTime;

            Guid[] resProps = null;
            if (!string.IsNullOrEmpty(props))
            {
                // Ids arrive comma-separated; entries that are not valid GUIDs are dropped. For
                // "x,{guid}" only the GUID remains, and if none parse the array is empty and the
                // POST overload exits early.
                resProps = props.Split(',')
                    .Select(s =>
                    {
                        Guid res;
                        return Guid.TryParse(s, out res) ? res : Guid.Empty;
                    })
                    .Where(g => g != Guid.Empty)
                    .ToArray();
            }

            // All parsed query values are packed into one model and the POST overload does the
            // work.
            return
                await
                    GetArchiveData(new ArchiveModelRequest
                    {
                        ArchPropType = archPropType,
                        DateStart = start,
                        DateEnd = end,
                        DiscretePeriod = discretePeriod,
                        OutputFormat = outputFormat,
                        DiscreteType = discreteType,
                        FileName = fileName,
                        Props = resProps,
                        TimeZone = timeZone
                    }, cancellationToken);
        }

        [AuthorizeWebApi]
        [HttpPost]
        public async Task<IHttpActionResult> GetArchiveData(ArchiveModelRequest model, CancellationToken cancellationToken)
        {
            // Without any property ids nothing is requested and null is returned instead of a
            // status result.
            if (model == null || model.Props == null || !model.Props.Any())
                return null;

            // A missing bound becomes MinValue or MaxValue; only supplied bounds are converted to
            // UTC.
            var start = DateTime.MinValue;
            var end = DateTime.MaxValue;

            if (model.DateStart != null)
                start = model.DateStart.Value.ToUniversalTime();

            if (model.DateEnd != null)
                end = model.DateEnd.Value.ToUniversalTime();

            var user = GetCurrentUser();

            // The checks run in sequence, so one request can be coarsened several steps. Minute
            // over 45 days: more than 30 minutes gives Hour, more than one day gives Day, more
            // than 30 days gives Month. With an open bound the span is huge, so any requested step
            // ends as Month.
            if (model.DiscreteType != EDiscreteType.None)
            {
                if (model.DiscreteType == EDiscreteType.Minute)
                {
                    var toalTime = end.Subtract(start);
                    if (toalTime.TotalMinutes > 30)
                        model.DiscreteType = EDiscreteType.Hour;
                }

                if (model.DiscreteType == EDiscreteType.Hour)
                {
                    var toalTime = end.Subtract(start);
                    if (toalTime.TotalDays > 1)
                        model.DiscreteType = EDiscreteType.Day;
                }

                if (model.DiscreteType == EDiscreteType.Day)
                {
                    var toalTime = end.Subtract(start);
                    if (toalTime.TotalDays > 30)
                        model.DiscreteType = EDiscreteType.Month;
                }
            }

            // The node, and so the node-level permission, comes from the first id alone; the other
            // ids are kept only if they are properties of that same node.
            var firstProp = model.Props.FirstOrDefault();
            EPermissionType perm;
            var node = WebCache.FindNodeByProperty(firstProp, user.AccessKeys, out perm);

            if (node == null)
                return NotFound();

            if (!perm.HasFlag(EPermissionType.Read))
                return StatusCode(HttpStatusCode.Forbidden);

            List<PropCache> allowedProps = new List<PropCache>();

            // Each id is checked on its own, and ids that are unknown, unreadable or tagged
            // "$Password" are left out without an error.
            foreach (var id in model.Props)
            {
                var pr = node.Properties.GetValueOrDefault(id);
                if (pr != null && pr.IsAllowed(EPermissionType.Read, user.AccessKeys) && !pr.HasTag("$Password"))
                    allowedProps.Add(pr);
            }

            // Every request item carries the same archive type, discrete type and period from the
            // model.
            var req = allowedProps.Select(pr => new RequestArchiveItem(pr.Id, model.ArchPropType, model.DiscreteType, model.DiscretePeriod)).ToArray();

            var vals = await WebService.DataClient.RequestArchive(req, start, end, cancellationToken);

            // A null answer from the data client becomes 500.
            if (vals == null)
                return InternalServerError();

            // The query is lazy and runs when the JSON or Excel output enumerates it. Values for
            // properties not on the node are dropped, the rest are shaped with the property's data
            // type and format, grouped per property, and named from allowedProps; groups left
            // without values are removed.
            var result =
                vals.Select(
                        p =>
                        {
                            var prop = node.Properties.GetValueOrDefault(p.PropertyId);
                            if (prop == null)
                                return null;

                            return new ValueReadModel(p, prop.DataType, prop.Format);
                        })
                    .Where(p => p != null)
                    .GroupBy(d => d.PropertyId)
                    .Select(
                        pr =>
                            new ArchivePropViewModel
                            {
                                Id = pr.Key,
                                Name = allowedProps.FirstOrDefault(p => p.Id == pr.Key)?.DisplayName,
                                Values = pr.ToList()
                            })
                    .Where(pr => pr.Values.Any());

            if (model.OutputFormat == EArchiveOutputFormat.Excel)
                return ArchExcelRes(result, model);
            else
                return Json(result);
        }

        /// <summary>
        /// Builds a one-sheet workbook with a header row and then one row per value, property after
        /// property, in the order the groups arrive.
        /// </summary>
        private IHttpActionResult ArchExcelRes(IEnumerable<ArchivePropViewModel> vmodels, ArchiveModelRequest args)
        {

            // The stream is filled from the package's bytes inside the using block so the data
            // outlives the package's disposal; the stream is then handed to the response content.
            MemoryStream ms = null;
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet workSheet = package.Workbook.Worksheets.Add("Архив");
                workSheet.TabColor = Color.Black;
                workSheet.DefaultRowHeight = 12;
                workSheet.Row(1).Height = 20;
                workSheet.Row(1).Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                workSheet.Row(1).Style.Font.Bold = true;

                workSheet.Cells[1, 1].Value = "Свойство";
                workSheet.Cells[1, 2].Value = "Значение";
                workSheet.Cells[1, 3].Value = "Качество";
                workSheet.Cells[1, 4].Value = "Дата создания";
                ExcelRange col = workSheet.Cells["A1:D1"];
                col.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                col.Style.Fill.PatternType = ExcelFillStyle.Solid;
                col.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(240, 240, 240));
                // Data rows start at row 2, right under the header.
                int rowStart = 2;

                foreach (var item in vmodels)
                {
                    foreach (var v in item.Values)
                    {
                        workSheet.Cells[rowStart, 1].Value = item.Name;
                        workSheet.Cells[rowStart, 2].Value = v.Value;
                        workSheet.Cells[rowStart, 3].Value = v.QualityDesc;
                        // CreationTime is converted to the server's local time; the request's
                        // TimeZone value is not used here.
                        workSheet.Cells[rowStart, 4].Value = Convert.ToDateTime(v.CreationTime).ToLocalTime();
                        workSheet.Cells[rowStart, 4].Style.Numberformat.Format = "dd/MM/yyyy HH:mm:ss";
                        workSheet.Row(rowStart).Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        rowStart++;
                    }
                }
                // Columns are sized after all rows are written, so the widths fit the longest
                // values.
                for (int i = 1; i <= 4; i++)
                    workSheet.Column(i).AutoFit();

                ms = new MemoryStream(package.GetAsByteArray());
            }

            HttpResponseMessage result = Request.CreateResponse(HttpStatusCode.OK);
            result.Content = new StreamContent(ms);

            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            // The file name shows DateStart and DateEnd when supplied, leaving a missing bound
            // blank; the times shown are as received, not converted to
            // UTC.
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = "Архив с " + args.DateStart?.ToString("dd-MM-yyyy HH:mm:ss") + " по " + args.DateEnd?.ToString("dd-MM-yyyy HH:mm:ss") + ".xlsx"
            };

            return ResponseMessage(result);
        }

        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult GetArchProps(PropArgs args)
        {
            // A null body gives 400.
            if (args == null)
                return BadRequest();

            var user = GetCurrentUser();
            EPermissionType perm;
            var node = WebCache.FindNode(args.NodeId, user.AccessKeys, out perm);

            if (node == null)
                return NotFound();

            if (!perm.HasFlag(EPermissionType.Read))
                return StatusCode(HttpStatusCode.Forbidden);

            // Unlike GetNodeProperties, only archived properties (IsArchive) are listed.
            var props =
                node.Properties.Values.Where(
                    p =>
                        p.IsAllowed(EPermissionType.Read, user.AccessKeys) && p.IsArchive &&
                        !p.HasTag("$Password"));

            if (args.Tags != null && args.Tags.Any())
                props = props.Where(p => args.Tags.Any(at => p.HasAllTags(at.ToArray())));
            if (args.Props != null && args.Props.Any())
                props = props.Where(p => args.Props.Contains(p.Id));

            // WithoutAlarms also removes properties tagged "$AlarmInstance".
            if (args.WithoutAlarms)
                props = props.Where(p => !p.HasTag("$AlarmInstance"));

            // An anonymous projection limits the response to the listed fields, wrapped in an
            // object under the key "props" and sorted by display name.
            var result = new
            {
                props = props.Select(p => new
                {
                    DisplayName = p.DisplayName,
                    Id = p.Id,
                    DataType = p.DataType,
                    IsDefault = p.IsDefault,
                    Color = p.Color,
                    Tags = p.Tags,
                    MeasUnit = p.MeasUnit,
                    ScaleLower = p.ScaleLower,
                    ScaleUpper = p.ScaleUpper
                }).OrderBy(p => p.DisplayName, new NumberedStringComparer(false)).ToArray()
            };

            return Json(result);
        }

        [AuthorizeWebApi]
        [HttpPost]
        public async Task<IHttpActionResult> GetEventLog(EventLogArchsRqst args, CancellationToken token)
        {
            IHttpActionResult res;

            try
            {
                // Bad arguments are thrown rather than returned so the catch below maps them to
                // 400; any other exception becomes 500.
                if (args == null || args.NodeId == Guid.Empty)
                    throw new ArgumentException();

                var user = GetCurrentUser();
                EPermissionType perm;
                var node = WebCache.FindNode(args.NodeId, user.AccessKeys, out perm);

                if (node == null)
                    return NotFound();

                if (!perm.HasFlag(EPermissionType.Read))
                    return StatusCode(HttpStatusCode.Forbidden);

                // The node itself is always included; with WithNestedItems every node of the
                // branch allowed to the user is added.
                List<Guid> nodesIds = new List<Guid> { node.Id };

                if (args.WithNestedItems)
                {
                    var branch = WebCache.CreateAllowedBranch(node.Id, user.AccessKeys);
                    nodesIds.AddRange(branch.GetCollectionData().Select(n => n.Id));
                }

                // Dates are passed as received, unlike the archive actions, which convert them to
                // UTC.
                var events = await WebService.EventClient.RequireEvents(nodesIds, args.DateStart, args.DateEnd, token);
                // A null answer is logged at debug level, and the action returns null instead of a
                // status result.
                if(events == null)
                {
                    Logger.Debug("Ответ на запрос событий не получен");
                    return null;
                }

                // Models are built with the cache, the user and the security provider.
                res = Json(EventLogReadModel.CreateModels(events, WebCache, user, SecurityProvider));
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка при получении событий", e);
                res = e is ArgumentException ? (IHttpActionResult)BadRequest() : InternalServerError();
            }

            return res;
        }

        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult SubscribeParams(PropArgs args)
        {
            // The stopwatch is stopped and logged in finally, so the time is recorded on early
            // returns and exceptions as well.
            Stopwatch timeTrace = new Stopwatch();
            timeTrace.Start();

            try
            {
                var user = GetCurrentUser();

                // Only this action falls back to ClientId when ConnectionId is null; the other
                // subscription actions use ConnectionId alone.
                if (!EventHub.IsConnected(args.ConnectionId ?? args.ClientId, user))
                    return StatusCode(HttpStatusCode.Unauthorized);

                var subscr = new ParamSubscribeDesc(args);
                // The list returned by the subscription registry is sent back as JSON.
                var list = SubscribeController.AddToSubscribeInfo<ValueSubscribe>(args.ConnectionId ?? args.ClientId, user, subscr);

                return Json(list);
            }
            finally
            {
                timeTrace.Stop();
                Logger.DebugFormat("Подписка на параметры завешена, время: {0:0.00}", timeTrace.ElapsedMilliseconds / 1000.0);
            }
        }

        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult UnsubscribeParams(PropArgs args)
        {
            Stopwatch timeTrace = new Stopwatch();
            timeTrace.Start();

            try
            {
                var user = GetCurrentUser();

                // A connection that EventHub does not report for this user gives 401 and nothing
                // is removed.
                if (!EventHub.IsConnected(args.ConnectionId, user))
                    return StatusCode(HttpStatusCode.Unauthorized);

                var subscr = new ParamSubscribeDesc(args);
                SubscribeController.RemoveFromSubscibeInfo<ValueSubscribe>(args.ConnectionId, subscr);

                return Ok();
            }
            finally
            {
                timeTrace.Stop();
                Logger.DebugFormat("Отписка от параметров завешена, время: {0:0.00}", timeTrace.ElapsedMilliseconds / 1000.0);
            }
        }

        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult SubscribeGeoData(GeoArgs args)
        {
            Stopwatch timeTrace = new Stopwatch();
            timeTrace.Start();

            try
            {
                var user = GetCurrentUser();

                if (!EventHub.IsConnected(args.ConnectionId, user))
                    return StatusCode(HttpStatusCode.Unauthorized);
                // Geo subscriptions use a descriptor built with null, so nothing but the
                // connection id comes from the request.
                var list = SubscribeController.AddToSubscribeInfo<ValueSubscribe>(args.ConnectionId, user, new GeoDataSubscribeDesc(null));

                return Json(list);
            }
            finally
            {
                timeTrace.Stop();
                Logger.DebugFormat("Подписка на параметры завешена, время: {0:0.00}", timeTrace.ElapsedMilliseconds / 1000.0);
            }
        }

        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult UnsubscribeGeoData(GeoArgs args)
        {
            Stopwatch timeTrace = new Stopwatch();
            timeTrace.Start();

            try
            {
                var user = GetCurrentUser();

                if (!EventHub.IsConnected(args.ConnectionId, user))
                    return StatusCode(HttpStatusCode.Unauthorized);
                // Removal uses the same kind of descriptor, built with null, as the geo
                // subscription above.
                SubscribeController.RemoveFromSubscibeInfo<ValueSubscribe>(args.ConnectionId, new GeoDataSubscribeDesc(null));

                return Ok();
            }
            finally
            {
                timeTrace.Stop();
                Logger.DebugFormat("Подписка на параметры завешена, время: {0:0.00}", timeTrace.ElapsedMilliseconds / 1000.0);
            }
        }

        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult SubscribePresentation(PresArgs args)
        {
            Stopwatch timeTrace = new Stopwatch();
            timeTrace.Start();

            try
            {
                var user = GetCurrentUser();

                // Unlike the other subscription actions, a missing connection here gives 500
                // rather than 401.
                if (!EventHub.IsConnected(args.ConnectionId, user))
                    return InternalServerError();

                var subscr = new PresSubscribeDesc(args.PresId, args.NodeId);
                var list = SubscribeController.AddToSubscribeInfo<ValueSubscribe>(args.ConnectionId, user, subscr);

                return Json(list);
            }
            finally
            {
                timeTrace.Stop();
                Logger.DebugFormat("Подписка на презентацию завешена, время: {0:0.00}", timeTrace.ElapsedMilliseconds / 1000.0);
            }
        }

        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult UnsubscribePresentation(PresArgs args)
        {
            Stopwatch timeTrace = new Stopwatch();
            timeTrace.Start();
            try
            {
                var user = GetCurrentUser();

                if (!EventHub.IsConnected(args.ConnectionId, user))
                    return StatusCode(HttpStatusCode.Unauthorized);

                // The descriptor uses Guid.Empty as its node id; only PresId is taken from the
                // request.
                var subscr = new PresSubscribeDesc(args.PresId, Guid.Empty);
                SubscribeController.RemoveFromSubscibeInfo<ValueSubscribe>(args.ConnectionId, subscr);

                return Ok();
            }
            finally
            {
                timeTrace.Stop();
                Logger.DebugFormat("Отписка от презентации завешена, время: {0:0.00}", timeTrace.ElapsedMilliseconds / 1000.0);
            }
        }

        /// <summary>
        /// Has no AuthorizeWebApi attribute and returns the server's local clock time.
        /// </summary>
        public DateTime GetServerDate()
        {
            return DateTime.Now;
        }
    }
}
