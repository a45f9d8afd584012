/*
 * Serves alarm data over Web API. It acknowledges an alarm, builds an alarm journal from archived
 * values, returns current alarms and manages alarm subscriptions for hub connections. Each action
 * resolves the caller through GetCurrentUser and checks the node permissions that WebCache reports
 * for the user's access keys before touching data. In the journal path, GetAlarmArchs gathers the
 * alarm-instance properties the user may read, requests their archive from DataClient, and pairs
 * the archived states into records in CollectAlarmArchs. The records are then returned as JSON or
 * written to an Excel workbook by AlarmArchsExcelRes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using log4net;
using MinoVel.Core.Bus.Data;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Value;
using MinoVel.Service.Authorization;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.Subscribe;
using MinoVel.Service.ViewModels;
using MinoVel.Service.ViewModels.Read;
using Beldeno.Tools;

namespace MinoVel.Service.Services
{
    public class AlarmController : BaseController
    {
        private static readonly ILog Logger = LogManager.GetLogger("AlarmController");

        [AuthorizeWebApi]
        [HttpPost]
        public IHttpActionResult AckAlarms(AckAlarmArgs args)
        {
			try
			{
                var user = GetCurrentUser();
				EPermissionType perms;
				// The node is looked up by the alarm property id, so a property that is absent or
				// hidden from these access keys yields 404 before any permission check.
				var node = WebCache.FindNodeByProperty(args.AlarmId, user.AccessKeys, out perms);
				if (node == null)
					return NotFound();

				if (!perms.HasFlag(EPermissionType.Ack))
					return StatusCode(HttpStatusCode.Forbidden);

				var pcache = node.Properties.GetValueOrDefault(args.AlarmId);
				if (pcache == null || pcache.Value == null)
					return NotFound();

				// A property whose value holds no alarm ends the action with a null result instead
				// of an HTTP status.
				var alarm = pcache.Value.ValueContainer.GetAlarm();
				if (alarm == null)
					return null;

                // The acknowledgement fields are set on the clone returned by CloneInstance, not
                // on the cached alarm, and the change reaches the server only through
                // SendProperties below.
                var newAlarm = alarm.CloneInstance();
			    newAlarm.UserId = user.Id;
			    newAlarm.AckTime = DateTime.UtcNow;
                newAlarm.AckComment = args.Comment;
					
				// The acknowledged alarm is sent as a new GOOD-quality value of the same property,
				// stamped with the acknowledging user's id.
				var propVal = PropertyValue.Create(pcache.Id, ValueContainer.Create(newAlarm, false), null, Quality.GOOD, null, user.Id);
				WebService.CommandServer.SendProperties(new[] { propVal }, null);
			}
			catch (Exception ex)
			{
                Logger.Error("Ошибка при квитировании", ex);
                return InternalServerError();
			}
			return Ok();
		}

	    [AuthorizeWebApi]
        [HttpGet]
        public async Task<IHttpActionResult> GetAlarmArchs(string nodeId, string dateStart, string dateEnd, bool withNestedItems, CancellationToken token, EArchiveOutputFormat format = EArchiveOutputFormat.Excel)
        {
            // A node id that is not a GUID is rejected here, before any cache or archive access.
            Guid parsedNodeId;
            if (!Guid.TryParse(nodeId, out parsedNodeId))
            {
                return StatusCode(HttpStatusCode.BadRequest);
            }

            var parsedDateStart = DateTime.MinValue;
            var parsedDateEnd = DateTime.MaxValue;
            // When parsing fails, TryParse leaves DateTime.MinValue, so an unreadable start means
            // no lower bound.
            DateTime.TryParse(dateStart, out parsedDateStart);
            // A failed parse would also leave MinValue, which would empty the range, so the end is
            // reset to MaxValue to mean no upper bound.
            if (!DateTime.TryParse(dateEnd, out parsedDateEnd))
                parsedDateEnd = DateTime.MaxValue;

            var args = new AlarmArchsRqst()
            {
                NodeId = parsedNodeId,
                DateStart = parsedDateStart,
                DateEnd = parsedDateEnd,
                WithNestedItems = withNestedItems,
                OutputFormat = format
            };

            return await GetAlarmArchs(args, token);
        }

        [AuthorizeWebApi]
		[HttpPost]
		public async Task<IHttpActionResult> GetAlarmArchs(AlarmArchsRqst args, CancellationToken token)
        {
            try
            {
                // The ArgumentException thrown here is caught below and turned into 400 Bad
                // Request rather than 500.
                if (args == null || args.NodeId == Guid.Empty)
                {
                    throw new ArgumentException();
                }

                var user = GetCurrentUser();
                EPermissionType perms;
                var node = WebCache.FindNode(args.NodeId, user.AccessKeys, out perms);
                if (node == null)
                    return NotFound();

                if (!perms.HasFlag(EPermissionType.Read))
                    return StatusCode(HttpStatusCode.Forbidden);

                // получение архивов
                var allowedProps = new Dictionary<Guid, object>();
                // With nested items, every node in the branch the user is allowed to see is
                // scanned; otherwise only the requested node's own properties are scanned.
                if (args.WithNestedItems)
                {
                    var allowedBranchItems = HierarchyHelper.GetCollectionData(WebCache.CreateAllowedBranch(node.Id, user.AccessKeys));
                    foreach (var branchItem in allowedBranchItems)
                    {
                        foreach (var propCache in branchItem.Properties)
                        {
                            if (propCache.Value.HasTag("$AlarmInstance"))
                            {
                                // Each entry pairs the property with its owning node in an
                                // anonymous object; CollectAlarmArchs reads it back through
                                // dynamic by the member names prop and node, so those names must
                                // stay the same. Dictionary.Add throws if a property id repeats.
                                allowedProps.Add(propCache.Key, new
                                {
                                    prop = propCache.Value,
                                    node = branchItem
                                });
                            }
                        }
                    }
                }
                else 
                { 
                    foreach (var propCache in node.Properties)
                    {
                        if (propCache.Value.HasTag("$AlarmInstance"))
                        {
                            allowedProps.Add(propCache.Key, new
                            {
                                prop = propCache.Value,
                                node = node
                            });
                        }
                    }
                }


                var dataClient = WebService.DataClient;
                var rqstArchItems = allowedProps.Keys.Select(p => new RequestArchiveItem(p, EPropArchType.Archive, EDiscreteType.None, 0)).ToList();
                // Null range bounds from a POST body are widened to the full DateTime range.
                var rqstTask = dataClient.RequestArchive(rqstArchItems, args.DateStart ?? DateTime.MinValue, args.DateEnd ?? DateTime.MaxValue, token);
                var rawValues = await rqstTask;
                // A missing archive reply also ends with a null result, not an error status.
                if (rawValues == null)
                {
                    Logger.Debug("Ответ на запрос архивов не получен");
                    return null;
                }

                var vmodels = CollectAlarmArchs(allowedProps, rawValues);

                Logger.DebugFormat("Ответ на запрос архивов получен, количество записей: {0}, обработанных записей: {1}",
                    rawValues.Count(), vmodels.Count());

                // Excel is the default format of the GET overload; any other format falls through
                // to JSON.
                if (args.OutputFormat == EArchiveOutputFormat.Excel)
                {
                    return AlarmArchsExcelRes(vmodels, args);
                }

                return Json(vmodels);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Ошибка при получении тревог: {0}", ex);
                // Only ArgumentException and its subclasses map to 400; every other failure maps
                // to 500.
                return ex is ArgumentException ? (IHttpActionResult)BadRequest() : InternalServerError();
            }
        }

        private IEnumerable<AlarmArchReadModel> CollectAlarmArchs(Dictionary<Guid, object> props, IEnumerable<PropertyValue> rawValues)
        {
            // Archived values that cannot yield an alarm, or whose quality is bad, are dropped
            // once here, before the per-property grouping.
            var filteredValues = rawValues
                .Where(v => v.ValueContainer.CanGetAlarm()
                         && !QualityConverter.IsBad(v.Quality))
                .ToList();


            var result = new List<AlarmArchReadModel>();

            foreach (var pid in props.Keys)
            {
                // The entries were stored as anonymous objects, so dynamic is used to reach their
                // node and prop members.
                dynamic propInfo = props.GetValueOrDefault(pid);
                if (propInfo == null)
                {
                    continue;
                }

                dynamic valForAlarm = propInfo;
                NodeCache node = valForAlarm.node;
                PropCache prop = valForAlarm.prop;

                // The PropertyLink attribute points to a sibling property of the same node that is
                // passed into every record. A malformed value makes Guid.Parse throw, and the
                // caller turns that into an error response. A link to a property missing from the
                // node skips this alarm property.
                var sibPropId = Guid.Parse(prop.GetAttributeStringValue("PropertyLink"));
                var sibPropValue = node.Properties.GetValueOrDefault(sibPropId);
                if (sibPropValue == null)
                {
                    continue;
                }

                // The property's alarms are ordered by creation time and collected under their
                // AlarmTime key in a SortedDictionary, so the Values collection below runs from
                // the earliest alarm time to the latest.
                var alarms = filteredValues
                    .Where(av => av.PropertyId == pid).OrderBy(av => av.CreationTime)
                    .Aggregate(new SortedDictionary<DateTime, List<AlarmInstance>>(), (acc, cur) =>
                    {
                        var alarm = cur.ValueContainer.GetAlarm();
                        acc.AddOrUpdateCollection(alarm.AlarmTime, alarm);
                        return acc;
                    }).Values;

                var len = alarms.Count;
                // Adjacent time groups are paired: j always trails i by one. A record is made only
                // when the earlier group holds an active alarm, which becomes the start, and the
                // first alarm of the later group becomes the end. For example, with groups at
                // 10:00 (active), 10:05 (inactive) and 10:07 (active), one record spans
                // 10:00–10:05. The 10:05–10:07 pair is skipped because 10:05 has no active alarm.
                if (len >= 2)
                {
                    var j = 0;
                    for (var i = 1; i < len; i++)
                    {
                        var lastActiveAlarms = alarms.ElementAt(j);
                        var activeAlarm = lastActiveAlarms.FirstOrDefault(ai => ai.IsActive);
                        if (activeAlarm != null)
                        {
                            var currentAlarms = alarms.ElementAt(i);
                            var currentAlarm = currentAlarms.ElementAt(0);
                            // If the end alarm is itself active, the acknowledgement is looked for
                            // only in the start group. If it is inactive, it is looked for in both
                            // groups, so an acknowledgement carried by the clearing state still
                            // counts.
                            var vmodel = currentAlarm.IsActive
                                ? AlarmArchReadModel.CreateModel(node, prop, sibPropValue, activeAlarm,
                                    currentAlarm,
                                    lastActiveAlarms.FirstOrDefault(ai => ai.IsAck), SecurityProvider)
                                : AlarmArchReadModel.CreateModel(node, prop, sibPropValue, activeAlarm,
                                    currentAlarm,
                                    lastActiveAlarms.Concat(currentAlarms).FirstOrDefault(ai => ai.IsAck), SecurityProvider);
                            result.Add(vmodel);
                        }

                        j++;
                    }
                }

                // If the latest group's first alarm is active, it is still open and gets a record
                // with a null end. In the example above, this adds a second record starting at
                // 10:07.
                if (len > 0)
                {
                    var lastAlarms = alarms.ElementAt(len - 1);
                    var lastAlarm = lastAlarms.ElementAt(0);
                    if (lastAlarm.IsActive)
                    {
                        result.Add(AlarmArchReadModel.CreateModel(node, prop, sibPropValue,
                            lastAlarm, null, lastAlarms.FirstOrDefault(ai => ai.IsAck), SecurityProvider));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes one sheet with a header row and one row per record from row 2 onward. Column 1
        /// holds the start time and column 2 the end time. Column 3 holds the acknowledgement time,
        /// columns 4–7 the object, property, value and message, and columns 8–9 the acknowledging
        /// user and comment.
        /// </summary>
        private IHttpActionResult AlarmArchsExcelRes(IEnumerable<AlarmArchReadModel> vmodels, AlarmArchsRqst args)
        {
            MemoryStream excelMemStream = null;
            using (var excelPackage = new OfficeOpenXml.ExcelPackage())
            {
                var worksheet = excelPackage.Workbook.Worksheets.Add("Журнал тревог");
                worksheet.TabColor = System.Drawing.Color.Black;
                worksheet.DefaultRowHeight = 12;
                worksheet.Row(1).Height = 20;
                worksheet.Row(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                worksheet.Row(1).Style.Font.Bold = true;

                worksheet.Cells[1, 1].Value = "Время возникновения";
                worksheet.Cells[1, 2].Value = "Время окончания";
                worksheet.Cells[1, 3].Value = "Время квитирования";
                worksheet.Cells[1, 4].Value = "Объект";
                worksheet.Cells[1, 5].Value = "Свойство";
                worksheet.Cells[1, 6].Value = "Значение";
                worksheet.Cells[1, 7].Value = "Сообщение";
                worksheet.Cells[1, 8].Value = "Пользователь";
                worksheet.Cells[1, 9].Value = "Комментарий";

                var rng = worksheet.Cells["A1:I1"];
                rng.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                rng.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                rng.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(240, 240, 240));

                var i = 2;
                foreach (var item in vmodels)
                {
					worksheet.Cells[i, 1].Value = item.StartAlarm.AlarmTime;
					worksheet.Cells[i, 1].Style.Numberformat.Format = "dd/MM/yyyy HH:mm:ss";
					worksheet.Cells[i, 4].Value = item.ObjectName;
					worksheet.Cells[i, 5].Value = item.PropertyName;
					worksheet.Cells[i, 6].Value = item.StartAlarm.Value;
					worksheet.Cells[i, 7].Value = item.StartAlarm.Message;
					// An open alarm has no end alarm, so its end cell shows a dash instead of a
					// time.
					if (item.EndAlarm != null)
					{
						worksheet.Cells[i, 2].Value = item.EndAlarm.AlarmTime;
						worksheet.Cells[i, 2].Style.Numberformat.Format = "dd/MM/yyyy HH:mm:ss";
					}
					else
					{
						worksheet.Cells[i, 2].Value = "---";
					}

					// The user and comment cells are filled only for acknowledged records and stay
					// empty otherwise.
					if (item.AckAlarm != null)
					{
						worksheet.Cells[i, 3].Value = item.AckAlarm.AckTime;
						worksheet.Cells[i, 3].Style.Numberformat.Format = "dd/MM/yyyy HH:mm:ss";
						worksheet.Cells[i, 8].Value = item.AckUserName;
						worksheet.Cells[i, 9].Value = item.AckAlarm.AckComment;
					}
					else
					{
						worksheet.Cells[i, 3].Value = "---";
					}

					worksheet.Row(i).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                    i++;
                }

                // Auto-fit runs after all rows are written so that the widths take the data into
                // account, not just the headers.
                for (var colI = 1; colI <= 9; colI++)
                {
                    worksheet.Column(colI).AutoFit();
                }

                // The workbook is copied into a byte array before the package is disposed at the
                // end of the using block, so the stream stays readable after that.
                excelMemStream = new MemoryStream(excelPackage.GetAsByteArray());
            }

            var res = Request.CreateResponse(HttpStatusCode.OK);
            res.Content = new StreamContent(excelMemStream);
            res.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            // The file name embeds the requested range; an absent bound appears as
            // DateTime.MinValue or MaxValue.
            res.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
            {
                FileName = "Тревоги с " + (args.DateStart ?? DateTime.MinValue).ToString("dd-MM-yyyy HH:mm:ss") + " по " + (args.DateEnd ?? DateTime.MaxValue).ToString("dd-MM-yyyy HH:mm:ss") + ".xlsx"
            };
            return ResponseMessage(res);
        }

        [AuthorizeWebApi]
		[HttpGet]
		public IHttpActionResult GetAlarms()
		{
			try
			{
				object data;
			    // Uses the shared empty alarm subscription description to build the current alarm
			    // snapshot for this user without registering a subscription.
			    AlarmSubscribeDesc.Empty.PrepareSubscribes(WebCache, SecurityProvider, GetCurrentUser(), "empty", out data);
				return Json(data);
			}
			catch (Exception ex)
			{
                Logger.ErrorFormat("Ошибка при получении тревог: {0}", ex);
			}
			// Reached only after an exception has been logged; the action then returns null
			// instead of an error status.
			return null;
		}

		[AuthorizeSignalR]
		[HttpPost]
		public IHttpActionResult SubscribeAlarms(string connectionId)
		{
			var sw = new Stopwatch();
			sw.Start();
			
			try
			{
			    var user = GetCurrentUser();
				// The hub connection must be open and belong to the calling user; otherwise 401 is
				// returned and nothing is registered.
				if (!EventHub.IsConnected(connectionId, user))
					return StatusCode(HttpStatusCode.Unauthorized);

			    var data = SubscribeController.AddToSubscribeInfo<AlarmSubscribe>(connectionId, user, AlarmSubscribeDesc.Empty);
			    return Json(data);
			}
			finally
			{
				sw.Stop();
				// The elapsed milliseconds are divided by 1000, so the logged time is in seconds,
				// e.g. 1530 ms logs as 1.53. The finally block logs this on success and on failure
				// alike.
				Logger.DebugFormat("Подписка на тревоги завешена, время: {0:0.00}", sw.ElapsedMilliseconds / 1000.0);
			}
		}
		
		[AuthorizeSignalR]
		[HttpPost]
		public void UnsubscribeAlarms(string connectionId)
		{
			var sw = new Stopwatch();
			sw.Start();

			try
			{
                // Removes this connection's alarm subscription registered by SubscribeAlarms; the
                // same empty description is passed so that it matches that subscription.
                SubscribeController.RemoveFromSubscibeInfo<AlarmSubscribe>(connectionId, AlarmSubscribeDesc.Empty);
			}
			finally
			{
				sw.Stop();
				Logger.DebugFormat("Отписка от тревоги завешена, время: {0:0.00}", sw.ElapsedMilliseconds / 1000.0);
			}
		}
	}
}
