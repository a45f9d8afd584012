using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Value;
using MinoVel.Suppliers.Core;
using MinoVel.Templates;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;
using static MinoVel.Tests.Wait;

namespace MinoVel.Tests
{
    /// <summary>
    /// The web server (028) as the node starts it on the initial tree: REST calls and the push hub
    /// over real HTTP on 127.0.0.1.
    /// </summary>
    [Collection(nameof(ArchiveTests))]
    public class WebServiceTests : IClassFixture<WebServiceTests.WebNode>
    {
        private const string WebServiceNodeId = "14179a00-18f6-40ba-a652-6756d867533c";
        private const string TimeoutPropId = "661fb825-0b82-421a-bb43-37931e3d6b13";
        private const string ObjectFolderId = "3c1d0a30-9e88-4ab2-bac1-fcec31444a11";
        private const string ObjectTemplateId = "52d8010d-81cd-4256-97c9-a1c16115dfbf";
        private const string AdministratorId = "26eb14be-23f7-44c8-8aab-ea3844af0095";
        private readonly WebNode _node;

        public WebServiceTests(WebNode node)
        {
            _node = node;
        }

        /// <summary>
        /// The node with the web server on a free port; the supplier and tree ids of the initial tree.
        /// </summary>
        public sealed class WebNode : IDisposable
        {
            private readonly SupplierCoreBase _supplier = new SupplierCoreBase();
            public readonly Uri Url;

            public WebNode()
            {
                var port = TestNode.FreePort();
                var options = TestNode.Options();
                options.Add("ManagerId", "6f1c2a9e-3b7d-4c55-9a1e-0d2f4b8c7a10");
                options.Add("SupplierId", "0b9e4d2c-8a61-4f3e-b5c7-2e1a9d6f3c84");
                options.Add("HttpPort", port.ToString());
                options.Add("WebFolder", "web");
                TestNode.Start(_supplier, options);
                Url = new Uri("http://127.0.0.1:" + port + "/");
                // The server starts once the identity store has read its node from the tree; the
                // web cache answers once it has loaded the tree.
                using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }))
                    Assert.True(Eventually(() =>
                    {
                        try
                        {
                            return Post(client, "auth/Authenticate", "{\"user\":\"admin\",\"pass\":\"admin1\"}").Result.IsSuccessStatusCode
                                && Post(client, "tree/GetFullTree", "{}").Result.IsSuccessStatusCode;
                        }
                        catch (AggregateException) { return false; }
                    }), "the web server did not start");
            }

            public IBusManager Bus => StartProbe.Container.Resolve<IBusManager>();

            public Task<HttpResponseMessage> Post(HttpClient client, string path, string json)
            {
                return client.PostAsync(new Uri(Url, path), new StringContent(json, Encoding.UTF8, "application/json"));
            }

            public void Dispose()
            {
                _supplier.Dispose();
            }
        }

        private HttpClient Login(string user, string pass, out HttpResponseMessage answer)
        {
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            answer = _node.Post(client, "auth/Authenticate", new JObject { ["user"] = user, ["pass"] = pass }.ToString()).Result;
            return client;
        }

        private HttpResponseMessage WriteTimeout(HttpClient client, string value)
        {
            return _node.Post(client, "data/WriteNewPropertyValue", new JObject { ["PropertyId"] = TimeoutPropId, ["Value"] = value }.ToString()).Result;
        }

        [Fact]
        public void AdministratorLoginGivesCookieAndWrongPasswordIsRefused()
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            using (var client = new HttpClient(handler))
            {
                var ok = _node.Post(client, "auth/Authenticate", "{\"user\":\"admin\",\"pass\":\"admin1\"}").Result;
                Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
                Assert.True(Guid.TryParse(ok.Content.ReadAsStringAsync().Result, out _));
                Assert.NotNull(handler.CookieContainer.GetCookies(_node.Url)[".AspNet.Cookies"]);
            }

            Login("admin", "wrong", out var refused).Dispose();
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.False(refused.Headers.Contains("Set-Cookie"));
        }

        [Fact]
        public void DeletedUserNoLongerResolves()
        {
            var security = StartProbe.Container.Resolve<ISecurityProvider>();
            var templates = new NativeTemplates();
            var removed = false;
            security.UserRemoved += (s, e) => removed = true;
            using (var tree = _node.Bus.CreateTreeClient("web test"))
            {
                var user = TemplateUpdater.CreateNodes(templates.GetUserTempalte()).Data;
                user.ParentId = Await(tree.RequestNodes(ENodeContent.Map, false, "$UserFolder")).GetNodes().Single().Id;
                var login = user.DisplayName = "user " + user.Id;
                user.SetPropertyValue("$Login", login);
                var group = TemplateUpdater.CreateNodes(templates.GetUserGroupTemplate()).Data;
                group.DisplayName = "group " + group.Id;
                group.ParentId = Await(tree.RequestNodes(ENodeContent.Map, false, "$UserGroupFolder")).GetNodes().Single().Id;
                tree.SendChangeRequest(new[] { new NodeDomainOperation(DomainOperation.ParseAdd(group), group.Id), new NodeDomainOperation(DomainOperation.ParseAdd(user), user.Id) }, Guid.Empty);
                Assert.True(Eventually(() => security.GetUser(login) != null && security.GetUserGroup(group.Id) != null));

                // deleted in one request: the group, saved first, comes first in the pushed change
                tree.SendChangeRequest(new[] { new NodeDomainOperation(DomainOperation.CreateForDelete(group), group.Id), new NodeDomainOperation(DomainOperation.CreateForDelete(user), user.Id) }, Guid.Empty);
                Assert.True(Eventually(() => security.GetUserGroup(group.Id) == null && !security.ContainsUser(user.Id) && removed));
                Assert.Null(security.GetUser(login));
            }
        }

        [Fact]
        public void AuthenticatedCallReadsTheTreeAndANode()
        {
            using (var client = Login("admin", "admin1", out _))
            {
                var tree = JObject.Parse(_node.Post(client, "tree/GetFullTree", "{}").Result.Content.ReadAsStringAsync().Result);
                Assert.Contains("$WebService", tree[WebServiceNodeId]["Tags"].Values<string>());

                var props = JArray.Parse(_node.Post(client, "data/GetNodeProperties", "{\"NodeId\":\"" + WebServiceNodeId + "\"}").Result.Content.ReadAsStringAsync().Result);
                Assert.Contains(props, p => (string)p["Id"] == TimeoutPropId && p["Tags"].Values<string>().Contains("Timeout"));
            }
        }

        [Fact]
        public void WrittenValueReachesTheBusAndTheNodeKeepsIt()
        {
            var received = new ConcurrentQueue<PropertyValue>();
            using (var commands = _node.Bus.CreateCommandClient("web test"))
            using (var client = Login("admin", "admin1", out _))
            {
                commands.ValuesChanged += (s, e) => { foreach (var v in e.PropertyValues) received.Enqueue(v); };
                commands.SubscribeAll();

                Assert.Equal(HttpStatusCode.Accepted, WriteTimeout(client, "17").StatusCode);

                Assert.True(Eventually(() => received.Any(v => v.PropertyId == Guid.Parse(TimeoutPropId) && v.ValueContainer.GetInt32() == 17)));
                var value = received.First(v => v.PropertyId == Guid.Parse(TimeoutPropId));
                Assert.Equal(Quality.GOOD_LOCAL_OVERRIDE, value.Quality);
                Assert.NotNull(value.UserId);
                Assert.True(Eventually(() => JArray.Parse(_node.Post(client, "data/GetNodeProperties", "{\"NodeId\":\"" + WebServiceNodeId + "\"}").Result.Content.ReadAsStringAsync().Result)
                    .Any(p => (string)p["Id"] == TimeoutPropId && (string)p["Value"] == "17")));
            }
        }

        [Fact]
        public void ValueChangeIsPushedToSubscribedHubClient()
        {
            using (var client = Login("admin", "admin1", out _))
            {
                var connect = client.GetStringAsync(new Uri(_node.Url, "signalr/connect?connectionData=" + Uri.EscapeDataString("[{\"name\":\"eventHub\"}]"))).Result;
                var connectionId = (string)JObject.Parse(connect)["ConnectionId"];
                var subscribe = _node.Post(client, "data/SubscribeParams", new JObject { ["ConnectionId"] = connectionId, ["NodeId"] = WebServiceNodeId, ["Props"] = new JArray(TimeoutPropId) }.ToString()).Result;
                Assert.Equal(HttpStatusCode.OK, subscribe.StatusCode);
                // a node the tree does not hold has nothing to subscribe
                var unknown = _node.Post(client, "data/SubscribeParams", new JObject { ["ConnectionId"] = connectionId, ["NodeId"] = Guid.NewGuid(), ["Props"] = new JArray(TimeoutPropId) }.ToString()).Result;
                Assert.Equal("[]", unknown.Content.ReadAsStringAsync().Result);

                Assert.Equal(HttpStatusCode.Accepted, WriteTimeout(client, "23").StatusCode);

                JToken notify = null;
                Assert.True(Eventually(() =>
                {
                    var poll = JObject.Parse(client.GetStringAsync(new Uri(_node.Url, "signalr/poll?connectionToken=" + connectionId)).Result);
                    notify = poll["M"].FirstOrDefault(m => (string)m["M"] == "addNotify" && (string)m["A"][0]["PropertyId"] == TimeoutPropId && (string)m["A"][0]["Value"] == "23");
                    return notify != null;
                }));
                Assert.Equal("eventHub", (string)notify["H"]);

                // a value older than the kept one is not pushed, the newer one after it is
                var pushed = new List<string>();
                using (var data = _node.Bus.CreateDataClient("web test"))
                {
                    var old = DateTime.UtcNow.AddHours(-1);
                    data.SendPropertyChangedRequest(PropertyValue.Create(Guid.Parse(TimeoutPropId), ValueContainer.Create(29), old, updateTime: old));
                    data.SendPropertyChangedRequest(PropertyValue.Create(Guid.Parse(TimeoutPropId), ValueContainer.Create(31)));
                    Assert.True(Eventually(() =>
                    {
                        var poll = JObject.Parse(client.GetStringAsync(new Uri(_node.Url, "signalr/poll?connectionToken=" + connectionId)).Result);
                        pushed.AddRange(poll["M"].Where(m => (string)m["M"] == "addNotify" && (string)m["A"][0]["PropertyId"] == TimeoutPropId).Select(m => (string)m["A"][0]["Value"]));
                        return pushed.Contains("31");
                    }));
                }
                Assert.DoesNotContain("29", pushed);
            }
        }

        [Fact]
        public void RequestsWithoutAValidCookieAreRefused()
        {
            // A forged cookie is not read as a user: no write, no hub connection.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Cookie", ".AspNet.Cookies=AAAA" + new string('x', 40));
                Assert.Equal(HttpStatusCode.Unauthorized, WriteTimeout(client, "5").StatusCode);
                var hub = client.GetAsync(new Uri(_node.Url, "signalr/connect?connectionData=" + Uri.EscapeDataString("[{\"name\":\"eventHub\"}]"))).Result;
                Assert.Equal(HttpStatusCode.Unauthorized, hub.StatusCode);
            }

            // After logout the old cookie no longer opens the closed session.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            using (var client = new HttpClient(handler))
            {
                Assert.Equal(HttpStatusCode.OK, _node.Post(client, "auth/Authenticate", "{\"user\":\"admin\",\"pass\":\"admin1\"}").Result.StatusCode);
                var cookie = handler.CookieContainer.GetCookies(_node.Url)[".AspNet.Cookies"].Value;
                Assert.Equal(HttpStatusCode.OK, _node.Post(client, "auth/Deauthenticate", "{}").Result.StatusCode);
                using (var old = new HttpClient())
                {
                    old.DefaultRequestHeaders.Add("Cookie", ".AspNet.Cookies=" + cookie);
                    Assert.False(WriteTimeout(old, "6").IsSuccessStatusCode);
                }
            }
        }

        [Fact]
        public void PagesAreServedAndAPathOutOfTheWebFolderIsRefused()
        {
            using (var client = new HttpClient())
            {
                Assert.Contains("<title>MinoVel: home</title>", client.GetStringAsync(_node.Url).Result);
                Assert.Contains("<title>MinoVel: node editor</title>", client.GetStringAsync(new Uri(_node.Url, "editNode/any/path")).Result);
                Assert.Equal(HttpStatusCode.BadRequest, client.GetAsync(new Uri(_node.Url, "main/..%2f..%2fMinoVel.dll")).Result.StatusCode);
            }

            // A system tab of the tree (the web server node's properties) names a shipped template.
            using (var client = Login("admin", "admin1", out _))
            {
                var tree = JObject.Parse(_node.Post(client, "tree/GetFullTree", "{}").Result.Content.ReadAsStringAsync().Result);
                var tab = tree[WebServiceNodeId]["Presentations"].Single(p => (bool)p["IsSystem"] && (string)p["DisplayName"] == "Свойства");
                Assert.Equal(HttpStatusCode.OK, client.GetAsync(new Uri(_node.Url, (string)tab["TemplateUrl"])).Result.StatusCode);
            }
        }

        private static JObject NewProperty(string name, string type, string value)
        {
            var id = Guid.NewGuid();
            return new JObject { ["Id"] = id, ["TemplateId"] = id, ["IsNew"] = true, ["DisplayName"] = name, ["DataType"] = type, ["Value"] = value, ["TemplatedValue"] = value };
        }

        /// <summary>
        /// Saves through the editor a new object under the object folder, made from the native
        /// object template with a template of its own, and gives its id once the web cache has it.
        /// </summary>
        private string SaveNewObject(HttpClient client, JObject[] properties, JObject presentation = null)
        {
            var name = "Насос " + Guid.NewGuid();
            var model = new JObject
            {
                ["Id"] = Guid.NewGuid(), ["IsNew"] = true, ["IsEdited"] = true, ["IsTmplEdited"] = true,
                ["CreateNewTemplate"] = true, ["NewTemplateName"] = "Насос", ["DisplayName"] = name, ["ParentId"] = ObjectFolderId,
                ["OriginalTemplateId"] = ObjectTemplateId, ["TemplateId"] = ObjectTemplateId, ["Properties"] = new JArray(properties),
                ["Presentations"] = presentation == null ? new JArray() : new JArray(presentation)
            };
            Assert.Equal(HttpStatusCode.OK, _node.Post(client, "edit/SaveNode", model.ToString()).Result.StatusCode);
            JToken node = null;
            Assert.True(Eventually(() => (node = JObject.Parse(_node.Post(client, "tree/GetFullTree", "{}").Result.Content.ReadAsStringAsync().Result)
                .PropertyValues().FirstOrDefault(n => (string)n["DisplayName"] == name)) != null));
            return (string)node["Id"];
        }

        private JArray NodeProperties(HttpClient client, string nodeId) =>
            JArray.Parse(_node.Post(client, "data/GetNodeProperties", "{\"NodeId\":\"" + nodeId + "\"}").Result.Content.ReadAsStringAsync().Result);

        private static JObject AlarmAbove(string name, double limit)
        {
            var property = NewProperty(name, "Double", "20");
            property["IsAlarm"] = true;
            property["UpperAlarm"] = new JObject { ["Type"] = "CONSTANT", ["Const"] = limit, ["Message"] = "Перегрев", ["NeedAck"] = "AckWithComment" };
            return property;
        }

        [Fact]
        public void ObjectFromTheNativeObjectTemplateIsSavedWithItsNewProperties()
        {
            using (var client = Login("admin", "admin1", out _))
            {
                var id = SaveNewObject(client, new[] { NewProperty("Температура", "Double", "20"), NewProperty("Давление", "Int32", "3") });
                Assert.True(Eventually(() => NodeProperties(client, id).Count == 2));
            }
        }

        [Fact]
        public void EditModelOfANodeFromANativeTemplateWithoutTasksListsItsProperties()
        {
            // The administrator of the initial tree, made from the native user template; the
            // editor's new channel or user (CreateNodeByTemplate) builds the same model.
            using (var client = Login("admin", "admin1", out _))
            {
                var answer = client.GetAsync(new Uri(_node.Url, "edit/GetEditModel?nodeId=" + AdministratorId)).Result;
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Contains(JObject.Parse(answer.Content.ReadAsStringAsync().Result)[AdministratorId]["Properties"], p => (string)p["DisplayName"] == "Логин");
            }
        }

        [Fact]
        public void AlarmAboveItsLimitIsListedAndAcknowledged()
        {
            using (var client = Login("admin", "admin1", out _))
            {
                var id = SaveNewObject(client, new[] { AlarmAbove("Температура", 50) });
                string propertyId = null;
                Assert.True(Eventually(() => (propertyId = (string)NodeProperties(client, id).FirstOrDefault(p => (string)p["DisplayName"] == "Температура")?["Id"]) != null));
                Assert.Equal(HttpStatusCode.Accepted, _node.Post(client, "data/WriteNewPropertyValue", new JObject { ["PropertyId"] = propertyId, ["Value"] = "60" }.ToString()).Result.StatusCode);

                JToken alarm = null;
                Assert.True(Eventually(() => (alarm = JArray.Parse(client.GetStringAsync(new Uri(_node.Url, "alarm/GetAlarms")).Result)
                    .FirstOrDefault(a => a.HasValues && (string)a["NodeId"] == id && (bool)a["IsActive"])) != null));
                Assert.Equal("Перегрев", (string)alarm["Message"]);
                var ack = _node.Post(client, "alarm/AckAlarms", new JObject { ["AlarmId"] = alarm["Id"], ["Comment"] = "проверено" }.ToString()).Result;
                Assert.Equal(HttpStatusCode.OK, ack.StatusCode);
                Assert.True(Eventually(() => JArray.Parse(client.GetStringAsync(new Uri(_node.Url, "alarm/GetAlarms")).Result)
                    .Any(a => a.HasValues && (string)a["Id"] == (string)alarm["Id"] && (bool)a["IsAck"])));
            }
        }

        [Fact]
        public void EditModelOfAnObjectWithATaskShowsItsAlarm()
        {
            using (var client = Login("admin", "admin1", out _))
            {
                var id = SaveNewObject(client, new[] { AlarmAbove("Уровень", 80) });
                var answer = client.GetAsync(new Uri(_node.Url, "edit/GetEditModel?nodeId=" + id)).Result;
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                var level = JObject.Parse(answer.Content.ReadAsStringAsync().Result)[id]["Properties"].Single(p => (string)p["DisplayName"] == "Уровень");
                Assert.True((bool)level["IsAlarm"]);
                Assert.Equal(80, (double)level["UpperAlarm"]["Const"]);

                // an enable default of the template that is not a bool leaves the limit off
                using (var tree = _node.Bus.CreateTreeClient("web test"))
                {
                    var templateId = Await(tree.RequestEntities(new NodesById(ENodeContent.Map, Guid.Parse(id)))).GetNodes().Single().OriginalTemplateId.Value;
                    var template = Await(tree.RequestEntities(new NodeTmplRqst(templateId))).GetNodes().OfType<NodeTemplate>().Single();
                    var enable = template.TaskTemplates.SelectMany(t => t.Aliases).Single(a => a.NameInternal == "MaxAlarmEnable");
                    enable.DefaultValue = "да";
                    tree.SendChangeRequest(new NodeDomainOperation(DomainOperation.CreateForEdit(enable), template.Id), Guid.Empty);
                }
                Assert.True(Eventually(() =>
                {
                    answer = client.GetAsync(new Uri(_node.Url, "edit/GetEditModel?nodeId=" + id)).Result;
                    return answer.StatusCode == HttpStatusCode.OK && (int)JObject.Parse(answer.Content.ReadAsStringAsync().Result)[id]["Properties"]
                        .Single(p => (string)p["DisplayName"] == "Уровень")["UpperAlarm"]["Type"] == 0; // NO_BINDING
                }));
            }
        }

        [Fact]
        public void EditModelOfAnObjectWithoutTheTasksOfItsTemplateIsBuilt()
        {
            using (var client = Login("admin", "admin1", out _))
            {
                var flag = NewProperty("Авария", "Boolean", "false");
                flag["IsAlarm"] = true;
                flag["BoolAlarm"] = new JObject { ["Type"] = "CONSTANT", ["Const"] = true, ["Message"] = "Авария" };
                var flow = NewProperty("Расход", "Double", "1");
                flow["LinkRequared"] = true;
                var id = SaveNewObject(client, new[] { AlarmAbove("Уровень", 80), flag, flow });

                // the object loses its alarm and link tasks, which its template still holds
                using (var tree = _node.Bus.CreateTreeClient("web test"))
                {
                    var node = Await(tree.RequestEntities(new NodesById(ENodeContent.Map | ENodeContent.FunctionalBlock, Guid.Parse(id)))).GetNodes().Single();
                    tree.SendChangeRequest(new NodeDomainOperation(node.Tasks.Select(DomainOperation.CreateForDelete).ToArray(), node.Id), Guid.Empty);
                }
                Assert.True(Eventually(() =>
                {
                    var answer = client.GetAsync(new Uri(_node.Url, "edit/GetEditModel?nodeId=" + id)).Result;
                    var properties = answer.StatusCode == HttpStatusCode.OK ? JObject.Parse(answer.Content.ReadAsStringAsync().Result)[id]["Properties"] : null;
                    return properties != null && new[] { "Уровень", "Авария" }.All(n => !(bool)properties.Single(p => (string)p["DisplayName"] == n)["IsAlarm"])
                        && (bool)properties.Single(p => (string)p["DisplayName"] == "Расход")["LinkRequared"];
                }));
            }
        }

        [Fact]
        public void PresentationAddedToAnObjectGetsItsFieldBoundToTheObjectsProperty()
        {
            using (var client = Login("admin", "admin1", out _))
            {
                var name = "Схема " + Guid.NewGuid();
                var fieldId = Guid.NewGuid();
                var field = new JObject { ["Id"] = fieldId, ["Name"] = "level", ["PropType"] = "Static", ["IsNew"] = true };
                var pres = new JObject { ["CreateNewTemplate"] = true, ["UpdateTemplate"] = true, ["NewTemplateName"] = name, ["Content"] = "<div>{{level}}</div>", ["Properties"] = new JArray(field) };
                Assert.Equal(HttpStatusCode.OK, _node.Post(client, "edit/SavePres", pres.ToString()).Result.StatusCode);
                JToken template = null;
                Assert.True(Eventually(() => (template = JArray.Parse(client.GetStringAsync(new Uri(_node.Url, "edit/GetPresTemplates")).Result)
                    .FirstOrDefault(t => (string)t["DisplayName"] == name)) != null));

                var level = NewProperty("Уровень", "Double", "1.5");
                var binding = new JObject { ["TemplateId"] = fieldId, ["BindChanged"] = true, ["PropertyType"] = "Static", ["PropertyId"] = level["TemplateId"] };
                var id = SaveNewObject(client, new[] { level }, new JObject
                {
                    ["TemplateId"] = Guid.NewGuid(), ["IsNew"] = true, ["OriginalTemplateId"] = template["OriginalTemplateId"], ["DisplayName"] = "Схема", ["Properties"] = new JArray(binding)
                });

                var node = JObject.Parse(client.GetStringAsync(new Uri(_node.Url, "port/Export?id=" + id)).Result)["Nodes"]["$values"][0];
                var bound = node["Presentations"]["$values"][0]["Properties"]["$values"].Single();
                Assert.Equal("level", (string)bound["Name"]);
                Assert.Equal((string)node["Properties"]["$values"][0]["Id"], (string)bound["NodePropertyId"]);

                // the administrator may edit the object's template, so its view is not locked
                var model = JObject.Parse(client.GetStringAsync(new Uri(_node.Url, "edit/GetEditModel?nodeId=" + id)).Result)[id];
                Assert.True((bool)model["CanEditTemplate"]);
                Assert.False((bool)model["Presentations"].Single()["CantEditTemplate"]);
            }
        }

        [Fact]
        public void WriteRefusesUnknownPropertyAndUnparsableValue()
        {
            using (var client = Login("admin", "admin1", out _))
            {
                Assert.Equal(HttpStatusCode.BadRequest, WriteTimeout(client, "not a number").StatusCode);
                var unknown = _node.Post(client, "data/WriteNewPropertyValue", "{\"PropertyId\":\"" + Guid.NewGuid() + "\",\"Value\":\"1\"}").Result;
                Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            }
        }
    }
}
