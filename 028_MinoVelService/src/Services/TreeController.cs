/*
 * Serves read-only views of the object tree to authorized web API callers and pushes tree changes
 * to connected users. The tree endpoints ask WebCache for nodes filtered by the current user's
 * access keys, turn each node into a ReadNodeViewModel and return JSON keyed by node id. On any
 * exception they log it and answer 500. Icon and presentation-template endpoints return raw
 * content or 404. Initialize attaches WebCacheOnNodesChanged; after that, each NodesChanged batch
 * is filtered for each connected user by read permission and sent through EventHub.
 */
using log4net;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Service.Authorization;
using MinoVel.Service.Models;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels.Read;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;

namespace MinoVel.Service.Services
{
    public class TreeController : BaseController
    {
        private static readonly ILog Logger = LogManager.GetLogger("TreeController");

        public static void Initialize()
        {
            WebCache.NodesChanged += WebCacheOnNodesChanged;
        }

        [HttpGet]
        [HttpPost]
        [AuthorizeWebApi]
        public IHttpActionResult GetObjectTree(SubscribeTreeArgs args)
        {
            // A missing request body is treated as default options, so OldClient is false and the
            // bare dictionary is returned.
            if (args == null) args = new SubscribeTreeArgs();
            try
            {
                var user = GetCurrentUser();
                var nodes = WebCache.GetObjects(user.AccessKeys, false)
                    .Select(n => ReadNodeViewModel.CreateModel(n, user, WebCache));
                var dic = new Dictionary<Guid, ReadNodeViewModel>();
                foreach (var item in nodes)
                {
                    // Nodes tagged $ObjectFolder are still returned, only marked invisible.
                    item.Invisible = item.Tags.Any(t => t == "$ObjectFolder");

                    // Dictionary.Add throws on a duplicate node id, which lands in the catch and
                    // yields 500.
                    dic.Add(item.Id, item);
                }

                // Older clients expect the dictionary wrapped in a DataEnvelope; newer ones get it
                // bare.
                if (args.OldClient)
                    return Json(new DataEnvelope<Dictionary<Guid, ReadNodeViewModel>>(dic));
                return Json(dic);
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка в методе GetObjectTree " + e.Message, e);
            }

            // Reached only after an exception has been logged.
            return InternalServerError();
        }

        /// <summary>
        /// Legacy route: same data as GetObjectTree, always wrapped in a DataEnvelope.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [AuthorizeWebApi]
        public IHttpActionResult GetObjectTreeObsolete()
            => GetObjectTree(new SubscribeTreeArgs {OldClient = true});


        [HttpPost]
        [AuthorizeWebApi]
        public IHttpActionResult GetFullTree(SubscribeTreeArgs args)
        {
            if (args == null) args = new SubscribeTreeArgs();
            try
            {
                var user = GetCurrentUser();
                // Same shape as GetObjectTree but built from GetFullTree, with no $ObjectFolder
                // marking and no envelope option.
                var nodes = WebCache.GetFullTree(user.AccessKeys, false)
                    .Select(n => ReadNodeViewModel.CreateModel(n, user, WebCache));
                var dic = new Dictionary<Guid, ReadNodeViewModel>();
                foreach (var item in nodes)
                {
                    dic.Add(item.Id, item);
                }

                return Json(dic);
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка в методе GetObjectTree " + e.Message, e);
            }

            return InternalServerError();
        }

        [HttpPost]
        [AuthorizeWebApi]
        public IHttpActionResult GetChannelTree(SubscribeTreeArgs args)
        {
            if (args == null) args = new SubscribeTreeArgs();
            try
            {
                var user = GetCurrentUser();
                // Channel nodes from GetChanels go through the same view-model conversion and
                // id-keyed dictionary; a duplicate id again ends in 500.
                var nodes = WebCache.GetChanels(user.AccessKeys).Select(n => ReadNodeViewModel.CreateModel(n, user, WebCache));
                var dic = new Dictionary<Guid, ReadNodeViewModel>();
                foreach (var item in nodes)
                {
                    dic.Add(item.Id, item);
                }

                return Json(dic);
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка в методе GetObjectTree " + e.Message, e);
            }

            return InternalServerError();
        }
        

        [AuthorizeWebApi]
        public HttpResponseMessage GetTreeNodeIcon(Guid id)
        {
            try
            {
                // Icons are stored as base64 text, optionally as a data URI; null or empty content
                // answers 404.
                var content = WebCache.GetIcon(id);
                if (string.IsNullOrEmpty(content))
                    return Request.CreateResponse(HttpStatusCode.NotFound);
                var response = Request.CreateResponse(HttpStatusCode.OK);
                string mimeType;
                // GetIcon strips a data-URI prefix and takes its MIME type.
                // Convert.FromBase64String throws FormatException on malformed text, which the
                // catch turns into 404.
                content = GetIcon(content, out mimeType);
                var imageData = Convert.FromBase64String(content);
                response.Content = new StreamContent(new System.IO.MemoryStream(imageData));
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                return response;
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка в методе GetTreeNodeIcon", e);
            }

            // Any failure, including bad base64, answers 404 rather than 500.
            return Request.CreateResponse(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Example: 'data:image/svg+xml;base64,AAAA' gives mimeType image/svg+xml and returns
        /// 'AAAA'. Text without the prefix is returned unchanged and keeps the image/png default.
        /// </summary>
        private string GetIcon(string content, out string mimeType)
        {
            mimeType = "image/png";
            var match = Regex.Match(content, @"^data:(.+);base64,(.+)");
            if (match.Success)
            {
                mimeType = match.Groups[1].Value;
                content = match.Groups[2].Value;
            }

            return content;
        }

        private static void WebCacheOnNodesChanged(object sender, NodesChangedArgs nodesChangedArgs)
        {
            OnTreeChanged(nodesChangedArgs.Data);
        }

        private static void OnTreeChanged(NodeChange[] data)
        {
            // Changes are rebuilt separately for each connected user because what is visible
            // depends on that user's access keys.
            var usersData = EventHub.GetConnectedUsers();
            foreach (var userLink in usersData)
            {
                var nodeChanges = new List<NodeChangeInfo>();
                var user = SecurityProvider.GetUser(userLink.Key);
                foreach (var nodeChange in data)
                {
                    // Deletions go to every connected user as a bare id, with no lookup or
                    // permission check.
                    if (nodeChange.NodeChangeType == EChangeType.Delete)
                    {
                        nodeChanges.Add(new NodeChangeInfo
                        {
                            NodeId = nodeChange.Node.Id,
                            Type = EChangeType.Delete
                        });
                    }
                    else
                    {
                        // Other changes are looked up again with the user's keys. The node is sent
                        // only when the resulting permissions include Read; otherwise the user
                        // gets no entry for it.
                        var node = WebCache.FindNode(nodeChange.Node.Id, user.AccessKeys, out var resPt);
                        if (resPt.HasFlag(Entities.Common.EPermissionType.Read))
                        {
                            var model = ReadNodeViewModel.CreateModel(node, user, WebCache);
                            nodeChanges.Add(new NodeChangeInfo
                            {
                                Node = model,
                                NodeId = node.Id,
                                Type = nodeChange.NodeChangeType
                            });
                        }
                    }
                }

                // Each connected user is sent a list, even when filtering left it empty.
                EventHub.OnNodeUpdated(nodeChanges, userLink.Value);
            }
        }
        
        [AuthorizeWebApi]
        public object GetAllUserGroups()
        {
            return null;
        }

        [AuthorizeWebApi]
        public HttpResponseMessage GetPresentationTemplate(Guid templateId)
        {
            try
            {
                // Found template content is sent as UTF-8 HTML; a null result answers 404.
                var res = WebCache.GetPresContent(templateId);
                
                if (res != null)
                {
                    var response = Request.CreateResponse(HttpStatusCode.OK);
                    response.Content = new StringContent(res, Encoding.UTF8, "text/html");

                    return response;
                }

                return Request.CreateResponse(HttpStatusCode.NotFound);
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка в методе GetPresentationTemplate", e);
            }

            // Exceptions also answer 404, not 500.
            return Request.CreateResponse(HttpStatusCode.NotFound);
        }
    }
}
