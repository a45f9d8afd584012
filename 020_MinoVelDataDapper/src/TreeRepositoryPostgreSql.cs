/*
 * Stores and loads a node tree and its templates in PostgreSQL through Dapper, over one
 * IDbConnection shared by every method. Writes enter through DoOperation or DoEntityOperations and
 * reach SaveEntity and DeleteEntity, which build upsert and delete statements from an entity's
 * reflected property names. Node saves also keep each node's HierarchyPath equal to its parent's
 * path plus its own HierId and a slash. Reads first find a set of node ids, either directly, by
 * path prefix, by tags or through template links. LoadNodes or one of the template loaders then
 * runs one query per related table under the same id condition, groups the rows into dictionaries
 * keyed by owner id, and attaches them to the loaded objects in memory.
 */
using Dapper;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.Data;
using MinoVel.Data.Dapper.Models;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using systems = MinoVel.Infrastructure.Common;
using Beldeno;
using Beldeno.Tools;
using log4net;
using System.Data.SqlTypes;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// Keeps no cached data between calls. Every load queries the database again and returns newly
    /// built objects, so changes made to them are not written back unless they are passed to one of
    /// the save methods.
    /// </summary>
    public sealed class TreeRepositoryPostgreSql : ITreeRepository, IDisposable
    {
        /// <summary>
        /// The only database handle. It is set once in the constructor and used by every query,
        /// command and transaction in the class.
        /// </summary>
        private readonly IDbConnection _connection;
        /// <summary>
        /// Exposes the same connection, so callers can run their own commands on it next to the
        /// repository's.
        /// </summary>
        public IDbConnection Connection => _connection;
        /// <summary>
        /// Starts the transaction on the shared connection, which must already be open for the
        /// provider to begin one.
        /// </summary>
        public IDbTransaction BeginTransaction()
        {
            return _connection.BeginTransaction();
        }
        /// <summary>
        /// A log4net logger with a fixed name. SaveValues writes its error and timing messages
        /// here.
        /// </summary>
        private readonly ILog _logger = LogManager.GetLogger("TreeRepository");

        /// <summary>
        /// Only stores the connection. Nothing is opened or queried until a method runs.
        /// </summary>
        public TreeRepositoryPostgreSql(IDbConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Upserts one entity row by Id into the table named after type. Types marked TablePerType
        /// first save their base type's row through recursion, so a derived entity ends up with one
        /// row per class level, each sharing the same Id. Node rows also get their HierarchyPath
        /// recomputed from the parent row as it stands at that moment.
        /// </summary>
        private void SaveEntity(IHasId entity, Guid nodeId, Type type, IDbTransaction transaction = null)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            // The ancestor row goes first, so the base table already holds the Id when the derived
            // table's row is written under it.
            if (IsInherit(type))
                SaveEntity(entity, nodeId, GetAncestor(type));

            // Property templates are written in their archive form. props is still taken from type
            // below, so both forms must expose the same mapped property names.
            if (type == typeof(NodePropertyTemplate))
                entity = NodePropertyTemplateArch.Create(entity as NodePropertyTemplate);

            // The table name is the plain class name, without namespace, so every mapped class
            // needs a table of exactly that name.
            string table = type.Name;

            // получим свойства объекта, кроме связанных (read only) и отмеченных как not mapped
            string[] props = GetPropertyNames(type);

            // исключим те свойства, которые идут в INSERT
            string[] updateOnly = props.Except(new[] { "Id", "CreationTime", "NodeId" }).ToArray();
            // отконвертируем свойста типа DateTime, которые выставлены в DateTime.MinValue, в SqlDateTime.MinValue.
            NormalizeModel(entity, entity.GetType());
            // The SQL uses string.Format placeholders: {0} table, {1} column list, {2} matching
            // @parameters, {3} the SET list for conflicts. The Node text names its table directly
            // and leaves {0} unused.
            string sql;
            // For a Node, the upsert is followed by a path update in the same command. A parent
            // path of "3/7/" and a HierId of 12 give "3/7/12/". With no ParentId, or a parent row
            // without a path, the CASE gives just "12/".
            if (type == typeof(Node))
            {
                var node = entity as Node;
                if (node == null)
                    throw new ArgumentException();

                //Пересчет пути для вложенных нод 
                sql = @"
                INSERT INTO Node({1})  
	                VALUES ({2})
	                ON CONFLICT (Id) DO UPDATE 
	                  SET {3};

                WITH hid AS (
                    SELECT
                      HierId
                    FROM Node
                    WHERE Id=@Id
                ), parentHid AS (
                    SELECT 
                    HierarchyPath 
                    FROM Node 
                    WHERE Id=" + (node.ParentId.HasValue ? $"'{node.ParentId.ToString()}'"
                : "NULL") + @"
                )
                UPDATE Node 
                    SET HierarchyPath=CASE
                        WHEN (SELECT * FROM parentHid) IS NULL  THEN CAST((SELECT HierId FROM hid) as text) || '/'
		                ELSE (SELECT HierarchyPath FROM parentHid) || CAST((SELECT HierId FROM hid) as text) || '/'
                    END
                WHERE Id=@Id;
                ";
            }
            else
            {
                // Types with their own NodeId property, and Node subclasses, take no extra NodeId
                // column. Every other type gets NodeId filled from the nodeId argument.
                var insertId = props.Contains("NodeId") || type.IsSubclassOf(typeof(Node))
                ? String.Empty
                : ", NodeId";
                // The nodeId value is written into the SQL text as a quoted literal, matching the
                // extra column added just above.
                var id = props.Contains("NodeId") || type.IsSubclassOf(typeof(Node))
                ? String.Empty
                : $", '{nodeId}'";

                // Example for a type Foo with props [Id, Name] and no NodeId: INSERT INTO Foo(Id,
                // Name, NodeId) VALUES(@Id, @Name, '<nodeId>') ON CONFLICT (Id) DO UPDATE SET
                // Name=@Name. An existing row therefore keeps its Id, CreationTime and NodeId.
                sql = @"
                    INSERT INTO {0}({1}" + insertId + @") 
	                VALUES({2}" + id + @")
	                ON CONFLICT (Id) DO UPDATE 
	                  SET {3};";
            }
            // The SET list comes from updateOnly, so a conflict never rewrites Id, CreationTime or
            // NodeId. If props held only those names, the SET list would be empty.
            sql = string.Format(sql, table,
                string.Join(", ", props),
                string.Join(", ", props.Select(p => "@" + p)), string.Join(", ", updateOnly.Select(p => p + "=@" + p)));

            // Dapper binds each @name from the entity's property of the same name. This is why
            // props may contain only readable properties that actually exist on the entity.
            int result = _connection.Execute(sql, entity);
        }

        /// <summary>
        /// Rewrites, in place, every DateTime property that holds DateTime.MinValue to
        /// SqlDateTime.MinValue. Only properties typed exactly DateTime are touched; nullable
        /// DateTime properties are skipped. The caller passes entity.GetType(), so inherited
        /// properties of the runtime type are included.
        /// </summary>
        private void NormalizeModel(IHasId entity, Type type)
        {
            // отконвертируем свойста типа DateTime, которые выставлены в DateTime.MinValue, в SqlDateTime.MinValue.
            // т. к. мы данные всегда храним в полной дате, а на клиенте в memcache выставляем подменяем дату.
            // кстати контракт это предусматривает.
            foreach (var propertyInfo in type.GetProperties().Where(p => p.PropertyType == typeof(System.DateTime)))
            {
                // The value is unboxed from reflection, which works because the filter admits only
                // non-nullable DateTime properties.
                System.DateTime dt = (System.DateTime)propertyInfo.GetValue(entity);
                if (dt == DateTime.MinValue)
                {
                    // The explicit SqlDateTime-to-DateTime conversion gives the DateTime equal to
                    // SqlDateTime's lower bound, which is then set back on the entity.
                    dt = (DateTime)SqlDateTime.MinValue;
                    propertyInfo.SetValue(entity, dt);
                }
            }
        }

        /// <summary>
        /// Builds the column list for one table level. A TablePerType type contributes only the
        /// public instance properties it declares itself, plus Id; any other type contributes all
        /// of its public properties, inherited ones included. The order follows reflection and is
        /// used for both the column list and the parameter list, so those two stay aligned.
        /// </summary>
        private string[] GetPropertyNames(Type type)
        {
            var result = new List<string>();
            PropertyInfo[] props;

            // The flag is reused after the loop to decide whether Id must be appended.
            var inherit = IsInherit(type);
            if (inherit)
                props = type.GetProperties((BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            else
                props = type.GetProperties();

            // Each property must pass every filter to become a column. Read-only or write-only
            // properties, and any marked NotMapped, DbReadOnly or DomainEntity, are skipped.
            foreach (var propertyInfo in props)
            {
                if (!propertyInfo.CanRead || !propertyInfo.CanWrite)
                    continue;
                if (propertyInfo.GetCustomAttributes(typeof(NotMappedAttribute)).Any())
                    continue;
                if (propertyInfo.GetCustomAttributes(typeof(DbReadOnlyAttribute)).Any())
                    continue;
                if (propertyInfo.GetCustomAttributes(typeof(DomainEntityAttribute)).Any())
                    continue;
                result.Add(propertyInfo.Name);
            }

            // добавим Id для наследников от класса, котрые сохраняются в таблице предка.
            if (inherit)
                result.Add("Id");

            // Example: class B : A, with B marked TablePerType and declaring only Code, gives
            // ["Code", "Id"]. Saving A itself gives all of A's mapped properties.
            return result.ToArray();
        }

        /// <summary>
        /// Deletes one row by the entity's Id. The table name defaults to the runtime class name,
        /// so only that single table is targeted, not the tables of any base classes.
        /// </summary>
        private void DeleteEntity(IHasId entity, string table = null, IDbTransaction transaction = null)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            // Passing table overrides the default name. DoOperation never passes it.
            if (table == null) table = entity.GetType().Name;

            string sql = @"DELETE FROM {0} WHERE Id=@Id";
            sql = string.Format(sql, table);

            int result = _connection.Execute(sql, entity);
        }

        /// <summary>
        /// Applies one change from a domain operation. Entities that do not implement IHasId are
        /// ignored with no error. For the others, Add and Edit are the same upsert, and the table
        /// is chosen from the entity's runtime type.
        /// </summary>
        public void DoOperation(DomainOperation domainOperation, Guid nodeId, IDbTransaction transaction = null)
        {
            if (domainOperation.DomainEntity is IHasId)
            {
                switch (domainOperation.OperationType)
                {
                    // Add and Edit fall through to one path, because SaveEntity's ON CONFLICT
                    // branch covers both a new row and an existing one.
                    case EChangeType.Add:
                    case EChangeType.Edit:
                        this.SaveEntity(domainOperation.DomainEntity as IHasId, nodeId,
                            domainOperation.DomainEntity.GetType());
                        break;
                    case EChangeType.Delete:
                        this.DeleteEntity(domainOperation.DomainEntity as IHasId);
                        break;
                    // Any other change type stops with an exception that contains the unknown
                    // value.
                    default:
                        throw new Exception("Не поддерживаемый тип операции: " + domainOperation.OperationType.ToString());
                }
            }
        }

        /// <summary>
        /// Writes the node's attributes one command per item with a 600 second timeout. UpdateTime
        /// is converted to UTC before binding.
        /// </summary>
        public void AddAttributes(IEnumerable<AttributeItem> attributes, Guid nodeId, IDbTransaction transaction = null)
        {
            // A null sequence is rejected up front. An empty sequence runs no commands.
            if (attributes == null) throw new ArgumentNullException(nameof(attributes));

            // Each attribute is projected into an anonymous parameter object that carries the
            // shared nodeId. Dapper executes the command once per element of that sequence. Per
            // item, a row already matching SourceId and Name has only StringVal and UpdateTime
            // changed; an insert happens only when that update touched no row.
            foreach (
                var arg in
                    attributes.Select(a => new { a.Id, a.CreationTime, NodeId = nodeId, a.SourceId, a.Name, a.StringVal, UpdateTime = a.UpdateTime.ToUniversalTime() }))
                _connection.Execute($@"
    WITH upd AS (
        UPDATE AttributeItem SET StringVal=@StringVal, UpdateTime = @UpdateTime
        WHERE SourceId = @SourceId AND Name = @Name
        RETURNING 1
    )
    INSERT INTO AttributeItem(Id, CreationTime, SourceId, NodeId, Name, UpdateTime, StringVal) 
    SELECT @Id, @CreationTime, @SourceId, @NodeId, @Name, @UpdateTime, @StringVal
    WHERE NOT EXISTS (SELECT 1 FROM upd)
    ", arg, transaction, commandTimeout: 600);
        }

        /// <summary>
        /// Upserts the current value of each property, one command per value, because Dapper runs a
        /// command once per element when given a sequence. A value is written only if a
        /// NodeProperty with that Id exists; values for unknown properties are dropped without an
        /// error. An existing value row is fully replaced from the incoming one.
        /// </summary>
        public void SaveValues(IEnumerable<PropertyValue> values, IDbTransaction transaction = null)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));

            // Times the whole batch for the debug message logged after success.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // The Source CTE holds one row per execution, so the EXISTS subquery's scalar
                // SELECT returns exactly that value's PropertyId.
                _connection.Execute($@"
WITH Source(PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue) as (
    VALUES (@PropertyId, @CreationTime, @Quality, @UpdateTime, @UserId, @DataType, @DataValue)
)
INSERT INTO PropertyValue(PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue)
    (SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue FROM Source
    WHERE EXISTS (SELECT * FROM NodeProperty WHERE Id = (SELECT PropertyId FROM Source)))
ON CONFLICT(PropertyId)
DO UPDATE SET
    CreationTime = Excluded.CreationTime,
    Quality = Excluded.Quality,
    UpdateTime = Excluded.UpdateTime,
    UserId = Excluded.UserId,
    DataType = Excluded.DataType,
    DataValue = Excluded.DataValue
;
        ", values.Select(v => ArchiveValue.Create(v)));
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, as in the SQL Server repository, so the caller
                // rolls back. Note that the values sequence is enumerated again for the count.
                _logger.Error("Ошибка при сохранении значений, колличество " + values.Count().ToString(), ex);
                throw;
            }
            // The stopwatch is stopped only on success. The error path rethrows before reaching
            // this.
            sw.Stop();

            // The logged count comes from enumerating values a further time.
            _logger.Debug(string.Format("Сохранено значение в колличестве {0}, за {1} мс...", values.Count(), sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Updates only DataValue and DataType of existing NodePropertyTemplate rows, matched by
        /// Id. Templates with no row are not created. A null sequence throws from Select before any
        /// command runs.
        /// </summary>
        public void SaveTemplatedValues(IEnumerable<NodePropertyTemplate> propTemplates, IDbTransaction transaction = null)
        {
            // Each template is converted to its archive form first, which is the same form
            // SaveEntity writes, so the updated columns are bound from that shape.
            foreach (var pt in propTemplates.Select(pt => NodePropertyTemplateArch.Create(pt)))
            {
                // One UPDATE is sent per template. The other columns of the row are left
                // untouched.
                _connection.Execute("UPDATE NodePropertyTemplate Set DataValue = @DataValue, DataType = @DataType WHERE Id = @Id", pt);
            }
        }


        /// <summary>
        /// Loads nodes, optionally limited to ids, and attaches their related data. Properties,
        /// tags and attributes are always loaded. Tasks, presentations and access records are
        /// loaded only when their flag is set in subscribeType, and otherwise replaced by empty
        /// collections. Every related list ends up non-null.
        /// </summary>
        public IEnumerable<Node> LoadNodes(ENodeContent subscribeType, IEnumerable<Guid> ids = null, IDbTransaction transaction = null)
        {
            // Returns null rather than an empty sequence for None, so callers that expect a
            // sequence must check for this case.
            if (subscribeType == ENodeContent.None)
                return null;

            // One condition object is built from ids and reused by every query below, so all of
            // them filter on the same node set.
            var condition = WhereInCondition.Create(ids);
            // The three LEFT JOINs set a bit flag for each template table that has a row with the
            // node's Id. A node present in none of them gets all three flags as 0.
            var sql = $@"
                SELECT n.*, cast((CASE WHEN nt.Id IS NULL THEN 0 ELSE 1 END) as bit) AS IsNodeTemplate, 
                            cast((CASE WHEN ft.Id IS NULL THEN 0 ELSE 1 END) as bit) AS IsFbTemplate, 
                            cast((CASE WHEN pt.Id IS NULL THEN 0 ELSE 1 END) as bit) AS IsPresTemplate
                FROM Node n
                LEFT JOIN NodeTemplate nt ON nt.Id=n.Id
                LEFT JOIN FbTemplate ft ON ft.Id=n.Id
                LEFT JOIN PresentationTemplate pt ON pt.Id=n.Id
            {condition.GetWhereCondition("n.Id")}";

            // Dapper buffers the rows into a list by default. The loop below therefore changes the
            // same objects that are returned.
            var nodes = _connection.Query<Node>(sql);

            // все свойства
            var props = LoadProps(condition);

            // Without the FunctionalBlock flag, an empty dictionary stands in, so the lookups
            // below return null and fall back to empty lists.
            Dictionary<Guid, List<NodeTask>> tasks;
            if (subscribeType.HasFlag(ENodeContent.FunctionalBlock))
                tasks = LoadTasks(condition);
            else
                tasks = new Dictionary<Guid, List<NodeTask>>();

            Dictionary<Guid, List<NodePresentation>> presentations;
            if (subscribeType.HasFlag(ENodeContent.Presentations))
                presentations = LoadPresentations(condition);
            else
                presentations = new Dictionary<Guid, List<NodePresentation>>();

            // загрузим теги на узел
            var tags = LoadTags(condition);

            // атрибуты
            var attributes = LoadAttributes(condition);

            // acl
            var acls = subscribeType.HasFlag(ENodeContent.Security) ? LoadAcls(condition) : new Dictionary<Guid, List<AccessControlRecord>>();

            // Tags, attributes and access records are keyed by SourceId. One dictionary therefore
            // serves the node, its properties, presentations, tasks and presentation properties
            // alike, each looked up by its own Id.
            foreach (var node in nodes)
            {
                // свойства
                node.Properties = props.GetValueOrDefault(node.Id) ?? new List<NodeProperty>();
                // The preceding line always assigns a list, so this check never skips the loop.
                if (node.Properties != null)
                    foreach (var nodeProperty in node.Properties)
                    {
                        // теги
                        nodeProperty.Tags = tags.GetValueOrDefault(nodeProperty.Id) ?? new List<Tag>();
                        // атрибуты
                        nodeProperty.Attributes = attributes.GetValueOrDefault(nodeProperty.Id) ?? new List<AttributeItem>();
                        // acl
                        nodeProperty.AccessControlList = acls.GetValueOrDefault(nodeProperty.Id) ?? new List<AccessControlRecord>();
                    }

                // теги
                node.Tags = tags.GetValueOrDefault(node.Id) ?? new List<Tag>();
                // атрибуты
                node.Attributes = attributes.GetValueOrDefault(node.Id) ?? new List<AttributeItem>();
                // acl
                node.AccessControlList = acls.GetValueOrDefault(node.Id) ?? new List<AccessControlRecord>();

                // представления
                node.Presentations = presentations.GetValueOrDefault(node.Id) ?? new List<NodePresentation>();
                // и присвоим все их свойства

                if (node.Presentations != null)
                    foreach (var nodePresentation in node.Presentations)
                    {
                        // теги
                        nodePresentation.Tags = tags.GetValueOrDefault(nodePresentation.Id) ?? new List<Tag>();
                        // атрибуты
                        nodePresentation.Attributes = attributes.GetValueOrDefault(nodePresentation.Id) ?? new List<AttributeItem>();
                        // acl
                        nodePresentation.AccessControlList = acls.GetValueOrDefault(nodePresentation.Id) ?? new List<AccessControlRecord>();

                        // Presentation properties receive attributes only. Tags and access records
                        // are not attached at that level.
                        if (nodePresentation.Properties != null)
                            foreach (var presentationProperty in nodePresentation.Properties)
                            {
                                // атрибуты
                                presentationProperty.Attributes = attributes.GetValueOrDefault(presentationProperty.Id) ??
                                                                  new List<AttributeItem>();
                            }
                    }


                // задачи
                node.Tasks = tasks.GetValueOrDefault(node.Id) ?? new List<NodeTask>();
                // и присвоим все их свойства

                if (node.Tasks != null)
                    foreach (var nodeTask in node.Tasks)
                    {
                        // атрибуты
                        nodeTask.Attributes = attributes.GetValueOrDefault(nodeTask.Id) ?? new List<AttributeItem>();
                    }
            }

            // Returns the buffered list with everything attached. An id that matches no node
            // simply produces no entry.
            return nodes;
        }

        // более оптимальный вариант загрузки с детьми.
        public IEnumerable<Node> LoadBranch(ENodeContent subscribeType, string hierarchyPath, IDbTransaction transaction = null)
        {
            // A null or empty path would turn the LIKE pattern into "%" and select every node, so
            // it is rejected.
            if (string.IsNullOrEmpty(hierarchyPath))
                throw new ArgumentNullException(nameof(hierarchyPath));

            // выбираем Id ветви
            var qs = "SELECT Id From Node WHERE HierarchyPath LIKE @Path";
            // A prefix match on the slash-terminated path returns the node itself and all of its
            // descendants. "3/7/" matches "3/7/12/" but not "3/70/", because of the trailing
            // slash.
            var ids = _connection.Query<Guid>(qs, new { Path = hierarchyPath + "%" });

            // The ids are handed to LoadNodes, which runs the same set of related loads as a plain
            // id lookup.
            return LoadNodes(subscribeType, ids);
        }

        /// <summary>
        /// Finds nodes carrying every tag name in nbt.Tags. With Branch set, the result also
        /// includes all descendants of those nodes. Returns an empty array when Branch finds
        /// nothing.
        /// </summary>
        public IEnumerable<Node> LoadNodeByTags(NodeByTags nbt, IDbTransaction transaction = null)
        {
            string query;
            var parameters = new DynamicParameters();
            // The tag match groups distinct (SourceId, name) pairs and keeps sources whose pair
            // count equals the number of requested names. For Tags [a, b]: X with a, a and b gives
            // pairs (X,a) and (X,b), count 2, so X is kept; Y with only a gives count 1 and is
            // dropped. A name repeated in Tags raises the required count above what any source can
            // reach.
            if (nbt.Branch)
            {
                var q1 =
                    $@"
                    SELECT DISTINCT n.HierarchyPath FROM Node n
                    INNER JOIN (
                        SELECT r.SourceId FROM 
                        (
                            SELECT SourceId FROM Tag 
                            WHERE Name = ANY(@Tags)
                            GROUP BY SourceId, name
                        ) r
                        GROUP BY r.SourceId
                        HAVING COUNT(r.SourceId) = {nbt.Tags.Count()}
                    ) t ON t.SourceId=n.Id
                    ";
                // The tag array is bound to @Tags for ANY, so names are never spliced into the SQL
                // text. Only the count is.
                var hierarchyPaths = _connection.Query<string>(q1, new { Tags = nbt.Tags.ToArray() });

                // An empty match returns early. Without it, BuildPathCondition would give an empty
                // string and leave a dangling WHERE.
                if (!hierarchyPaths.Any())
                    return new Node[0];

                // Each found node's path becomes one LIKE prefix, so its whole subtree is
                // selected.
                query = "SELECT Id FROM Node WHERE " + BuildPathCondition(hierarchyPaths, parameters);
            }
            else
            {
                // Without Branch, the ids of the matching sources are used directly.
                query =
                    $@"
                    SELECT DISTINCT r.SourceId FROM 
                    (
                    	SELECT SourceId FROM Tag 
                    	WHERE Name = ANY(@Tags)
                    	GROUP BY SourceId, name
                    ) r
                    GROUP BY r.SourceId
                    HAVING COUNT(r.SourceId) = {nbt.Tags.Count()}";
                parameters.Add("Tags", nbt.Tags.ToArray());
            }

            // In both branches, parameters holds every value the query needs.
            var ids = _connection.Query<Guid>(query, parameters);

            // выбираем.
            return LoadNodes(nbt.NodeContent, ids);
        }


        /// <summary>
        /// Loads the subtrees of nodes created from templateId and keeps, for each root whose
        /// OriginalTemplateId equals templateId, the root itself plus the nodes below it whose
        /// TemplateId and OriginalTemplateId are both set and differ. Returns null when no node has
        /// that TemplateId.
        /// </summary>
        public IEnumerable<Node> LoadBranchesByTemplateId(ENodeContent subscribeType, Guid templateId, IDbTransaction transaction = null)
        {
            // Only the paths are fetched first. The full node data is loaded once for the union of
            // all subtrees.
            var queryPath = $"SELECT HierarchyPath FROM Node n WHERE TemplateId='{templateId}'";
            var paths = _connection.Query<string>(queryPath);
            if (!paths.Any())
                return null;

            // One LIKE parameter per path. Nested paths overlap, but the OR condition returns each
            // Id only once.
            var pathParameters = new DynamicParameters();
            var qs = "SELECT Id FROM Node WHERE " + BuildPathCondition(paths, pathParameters);
            var ids = _connection.Query<Guid>(qs, pathParameters);

            // Every node of the subtrees is loaded together, so each hierarchy built below can
            // find its descendants in this single set.
            var nodes = this.LoadNodes(subscribeType, ids);

            // A hierarchy is built around each node whose OriginalTemplateId matches, taking its
            // members from the loaded set.
            var roots = nodes.Where(n => n.OriginalTemplateId == templateId)
                .Select(n => NodeHierarchy.CreateHierarchy(nodes, n));
            List<Node> resultNodes = new List<Node>();

            foreach (var root in roots)
            {
                foreach (var hierarchyWrapper in root.GetCollectionWrapper())
                {
                    // A node is kept when it is the root, or when its template differs from its
                    // original template.
                    if (hierarchyWrapper.Source.Data.Id == root.Id
                        || (hierarchyWrapper.Source.Data.TemplateId != null
                        && hierarchyWrapper.Source.Data.OriginalTemplateId != null
                        && hierarchyWrapper.Source.Data.TemplateId != hierarchyWrapper.Source.Data.OriginalTemplateId))
                    {
                        resultNodes.Add(hierarchyWrapper.Source.Data);
                        continue;
                    }
                    // Any other node is left out, and EnumerateChildren is cleared on its wrapper.
                    hierarchyWrapper.EnumerateChildren = false;
                }
            }

            // Nodes are listed root by root, in the order the wrappers are enumerated.
            return resultNodes;
        }

        private static string BuildPathCondition(IEnumerable<string> paths, DynamicParameters parameters)
        {
            var conditions = new List<string>();
            int index = 0;
            foreach (var path in paths)
            {
                // Numbering from zero keeps each parameter name unique within one
                // DynamicParameters instance.
                var name = "Path" + index++;
                parameters.Add(name, path + "%");
                conditions.Add("HierarchyPath LIKE @" + name);
            }
            return string.Join(" OR ", conditions);
        }

        /// <summary>
        /// Gathers the Ids of the given objects together with the Ids of their nested items into
        /// one condition: aliases of tasks and task templates, and properties of presentations and
        /// presentation templates. Each object is tested against the types in order and takes the
        /// first branch it matches.
        /// </summary>
        private WhereInCondition AggregateIds(IEnumerable<IHasId> objs)
        {
            var ids = new List<Guid>();

            foreach (var obj in objs)
            {
                ids.Add(obj.Id);

                if (obj is NodeTask)
                {
                    var task = obj as NodeTask;

                    if (task.Aliases != null)
                        foreach (var ta in task.Aliases)
                            ids.Add(ta.Id);
                }
                else if (obj is NodePresentation)
                {
                    var p = obj as NodePresentation;

                    if (p.Properties != null)
                        foreach (var pp in p.Properties)
                            ids.Add(pp.Id);
                }
                else if (obj is NodeTaskTemplate)
                {
                    var task = obj as NodeTaskTemplate;

                    if (task.Aliases != null)
                        foreach (var ta in task.Aliases)
                            ids.Add(ta.Id);
                }
                else if (obj is NodePresentationTemplate)
                {
                    var p = obj as NodePresentationTemplate;

                    if (p.PresentationProperties != null)
                        foreach (var pp in p.PresentationProperties)
                            ids.Add(pp.Id);
                }
            }

            // Duplicates are not removed from the list before the condition is built.
            return WhereInCondition.Create(ids);
        }

        /// <summary>
        /// Loads object templates, which are Node rows that also have a NodeTemplate row. Each gets
        /// its instance-level content and its template-level content, and its child instances are
        /// assembled into a tree. Returns null when no template matches.
        /// </summary>
        public IEnumerable<NodeTemplate> LoadObjTemplate(IEnumerable<Guid> ids = null, IDbTransaction transaction = null)
        {
            var condition = WhereInCondition.Create(ids);
            // The inner join limits the result to nodes that have a NodeTemplate row, and adds
            // that table's icon and hidden columns.
            var sql = $"SELECT n.*, nt.TemplatedIconContent, nt.IsHidden FROM NodeTemplate nt INNER JOIN Node n ON nt.Id=n.Id{condition.GetWhereCondition("nt.Id")}";
            var nodes = _connection.Query<NodeTemplate>(sql);

            // Returns null here, so the many queries below run only when templates exist.
            if (!nodes.Any())
                return null;

            // Unlike LoadNodes, there is no content flag: tasks, presentations and access records
            // are always loaded.
            var props = LoadProps(condition);

            var tasks = LoadTasks(condition);

            var presentations = LoadPresentations(condition);

            // загрузим теги на узел
            var tags = LoadTags(condition);

            // acl
            var acls = LoadAcls(condition);

            // дочерние шаблоны
            var children =
                _connection.Query<NodeTemplateInstance>($"SELECT * FROM NodeTemplateInstance{condition.GetWhereCondition("NodeId")}");

            // шаблоны свойств
            var propTemplates = LoadTmplProps(condition);

            // шаблоны задач и псевдонимы
            var taskTemplates = LoadNodeTmplTasks(condition);

            // шаблоны представлений
            var presTemplates = LoadTmplPresentations(condition);

            // загрузим теги
            var tagsTemplates = LoadTmplTags(condition);

            // acl
            var aclsTemplates = LoadTmplAcls(condition);

            // Attributes
            var attributes = LoadTmplAttributes(condition);

            // attribute
            var attributeItems = LoadAttributes(condition);

            // The first pass fills the instance-style collections, as in LoadNodes, but attributes
            // come from attributeItems.
            foreach (var node in nodes)
            {
                // The flag is set in memory because this query does not select it the way
                // LoadNodes does.
                node.IsNodeTemplate = true;

                // свойства
                node.Properties = props.GetValueOrDefault(node.Id) ?? new List<NodeProperty>();
                // The assignment above always yields a list, so this check never skips.
                if (node.Properties != null)
                    foreach (var nodeProperty in node.Properties)
                    {
                        // теги
                        nodeProperty.Tags = tags.GetValueOrDefault(nodeProperty.Id) ?? new List<Tag>();
                        // атрибуты
                        nodeProperty.Attributes = attributeItems.GetValueOrDefault(nodeProperty.Id) ??
                                                  new List<AttributeItem>();
                        // acl
                        nodeProperty.AccessControlList = acls.GetValueOrDefault(nodeProperty.Id) ??
                                                         new List<AccessControlRecord>();
                    }

                // теги
                node.Tags = tags.GetValueOrDefault(node.Id) ?? new List<Tag>();
                // атрибуты
                node.Attributes = attributeItems.GetValueOrDefault(node.Id) ?? new List<AttributeItem>();
                // acl
                node.AccessControlList = acls.GetValueOrDefault(node.Id) ?? new List<AccessControlRecord>();

                // представления
                node.Presentations = presentations.GetValueOrDefault(node.Id) ?? new List<NodePresentation>();
                // и присвоим все их свойства
                if (node.Presentations != null)
                    foreach (var nodePresentation in node.Presentations)
                    {
                        // теги
                        nodePresentation.Tags = tags.GetValueOrDefault(nodePresentation.Id) ?? new List<Tag>();
                        // атрибуты
                        nodePresentation.Attributes = attributeItems.GetValueOrDefault(nodePresentation.Id) ??
                                                      new List<AttributeItem>();
                        // acl
                        nodePresentation.AccessControlList = acls.GetValueOrDefault(nodePresentation.Id) ??
                                                             new List<AccessControlRecord>();

                        // Unlike the other lookups in this method, this one has no empty-list
                        // fallback, so a presentation property with no attributes gets null.
                        if (nodePresentation.Properties != null)
                            foreach (var presentationProperty in nodePresentation.Properties)
                            {
                                // атрибуты
                                presentationProperty.Attributes = attributeItems.GetValueOrDefault(presentationProperty.Id);
                            }
                    }

                // задачи
                node.Tasks = tasks.GetValueOrDefault(node.Id) ?? new List<NodeTask>();
                // и присвоим все их свойства
                if (node.Tasks != null)
                    foreach (var nodeTask in node.Tasks)
                    {
                        // атрибуты
                        nodeTask.Attributes = attributeItems.GetValueOrDefault(nodeTask.Id) ?? new List<AttributeItem>();
                    }
            }

            // расширения
            foreach (var node in nodes.Cast<INodeTemplate>().Concat(children))
            {
                // теги на шаблоне
                node.TagTemplates = tagsTemplates.GetValueOrDefault(node.Id) ?? new List<TagTemplate>();

                // атриибуты на шаблононе
                node.Attributes = attributeItems.GetValueOrDefault(node.Id) ?? new List<AttributeItem>();
                node.AttributeTemplates = attributes.GetValueOrDefault(node.Id) ?? new List<AttributeTemplate>();

                // The second pass covers templates and their child instances together, filling the
                // template-level collections. Only instances receive AccessListTemplate.
                if (node is NodeTemplateInstance)
                {
                    //  атрибуты шаблону
                    var child = node as NodeTemplateInstance;
                    child.AccessListTemplate = aclsTemplates.GetValueOrDefault(node.Id) ?? new List<AccessControlRecordTemplate>();
                    // Children come from the flat children list by ParentId. Each instance
                    // collects its own children the same way, so nesting of any depth is rebuilt
                    // from a single query.
                    child.Children = children.Where(c => c.ParentId == node.Id).ToList();
                }
                else (node as NodeTemplate).Children = children.Where(c => c.ParentId == node.Id).ToList();

                // свойства шаблоны
                node.PropertyTemplates = propTemplates.GetValueOrDefault(node.Id) ?? new List<NodePropertyTemplate>();
                // и присвоим все их свойства
                if (node.PropertyTemplates != null)
                    foreach (var nodeProp in node.PropertyTemplates)
                    {
                        // теги
                        nodeProp.TagTemplates = tagsTemplates.GetValueOrDefault(nodeProp.Id) ?? new List<TagTemplate>();
                        nodeProp.AccessListTemplate = aclsTemplates.GetValueOrDefault(nodeProp.Id) ??
                                                      new List<AccessControlRecordTemplate>();

                        // атриибуты
                        nodeProp.AttributeTemplates = attributes.GetValueOrDefault(nodeProp.Id) ?? new List<AttributeTemplate>();
                        nodeProp.Attributes = attributeItems.GetValueOrDefault(nodeProp.Id) ?? new List<AttributeItem>();
                    }

                // загрузка шаблонов presentations
                node.PresentationTemplates = presTemplates.GetValueOrDefault(node.Id) ?? new List<NodePresentationTemplate>();
                if (node.PresentationTemplates != null)
                    foreach (var nodePres in node.PresentationTemplates)
                    {
                        //  атрибуты на свойситво
                        nodePres.TagTemplates = tagsTemplates.GetValueOrDefault(nodePres.Id) ?? new List<TagTemplate>();

                        nodePres.AccessListTemplate = aclsTemplates.GetValueOrDefault(nodePres.Id) ??
                                                      new List<AccessControlRecordTemplate>();

                        nodePres.Attributes = attributeItems.GetValueOrDefault(nodePres.Id) ?? new List<AttributeItem>();
                        nodePres.AttributeTemplates = attributes.GetValueOrDefault(nodePres.Id) ?? new List<AttributeTemplate>();

                        // атрибуты на свойства
                        if (nodePres.PresentationProperties != null)
                            foreach (var pres in nodePres.PresentationProperties)
                            {
                                // atributes
                                pres.AttributeTemplates = attributes.GetValueOrDefault(pres.Id) ??
                                                          new List<AttributeTemplate>();
                                pres.Attributes = attributeItems.GetValueOrDefault(pres.Id) ?? new List<AttributeItem>();
                            }
                    }

                // шаблоны задач
                node.TaskTemplates = taskTemplates.GetValueOrDefault(node.Id) ?? new List<NodeTaskTemplate>();
                // и присвоим все их свойства
                if (node.TaskTemplates != null)
                    foreach (var nodeTaskTmpl in node.TaskTemplates)
                    {
                        // атрибуты
                        nodeTaskTmpl.Attributes = attributeItems.GetValueOrDefault(nodeTaskTmpl.Id) ?? new List<AttributeItem>();
                        nodeTaskTmpl.AttributeTemplates = attributes.GetValueOrDefault(nodeTaskTmpl.Id) ?? new List<AttributeTemplate>();

                        // псевдонимы
                        if (nodeTaskTmpl.Aliases != null)
                            foreach (var alias in nodeTaskTmpl.Aliases)
                            {
                                // atributes
                                alias.Attributes = attributeItems.GetValueOrDefault(alias.Id) ?? new List<AttributeItem>();
                            }
                    }
            }
            return nodes;
        }

        /// <summary>
        /// Finds object templates that own a NodeTemplateInstance created from tmplInstanceId, and
        /// loads them in full. Returns null when there are none.
        /// </summary>
        public IEnumerable<NodeTemplate> LoadObjTmplsByInstance(Guid tmplInstanceId, IDbTransaction transaction = null)
        {
            // DISTINCT collapses templates that hold several such instances into one id.
            var query = $@"
            SELECT DISTINCT nt.Id FROM NodeTemplateInstance nti
                INNER JOIN NodeTemplate nt ON nti.ParentId=nt.Id
            WHERE nti.OriginalTemplateId='{tmplInstanceId}'
            ";
            var ids = _connection.Query<Guid>(query);
            if (ids.Any())
                return this.LoadObjTemplate(ids);
            return null;
        }

        /// <summary>
        /// Same pattern as the previous lookup, for task templates: owners of a NodeTaskTemplate
        /// with OriginalTemplateId equal to fbId.
        /// </summary>
        public IEnumerable<NodeTemplate> LoadObjTmplsByTask(Guid fbId, IDbTransaction transaction = null)
        {
            var query = $@"
            SELECT DISTINCT nt.Id FROM NodeTaskTemplate ntt
                INNER JOIN NodeTemplate nt ON ntt.ParentId=nt.Id
            WHERE ntt.OriginalTemplateId='{fbId}'
            ";
            var ids = _connection.Query<Guid>(query);
            if (ids.Any())
                return this.LoadObjTemplate(ids);
            return null;
        }

        /// <summary>
        /// Finds functional block templates containing an FbTemplateInstance that originates from
        /// fbId, and loads them with LoadFbTemplates. Returns null when there are none.
        /// </summary>
        public IEnumerable<FbTemplate> LoadFbTmplsByInstance(Guid fbId, IDbTransaction transaction = null)
        {
            // Here the owner comes from the instance's NodeId column, not from a join on ParentId
            // as in the object template lookups.
            var query = $@"
SELECT DISTINCT NodeId FROM FbTemplateInstance
WHERE OriginalTemplateId='{fbId}'
";
            var ids = _connection.Query<Guid>(query);
            if (ids.Any())
                return this.LoadFbTemplates(ids);
            return null;
        }

        /// <summary>
        /// Owners of a NodePresentationTemplate with OriginalTemplateId equal to presId, loaded
        /// through LoadObjTemplate. Returns null when there are none.
        /// </summary>
        public IEnumerable<NodeTemplate> LoadObjTmplsByPres(Guid presId, IDbTransaction transaction = null)
        {
            var query = $@"
SELECT DISTINCT nt.Id FROM NodePresentationTemplate npt
    INNER JOIN NodeTemplate nt ON npt.ParentId=nt.Id
WHERE npt.OriginalTemplateId='{presId}'
";
            var ids = _connection.Query<Guid>(query);
            if (ids.Any())
                return this.LoadObjTemplate(ids);
            return null;
        }

        /// <summary>
        /// Loads functional block templates, which are Node rows with an FbTemplate row. They get
        /// node-style content, their instances, alias templates, and attribute and tag templates.
        /// Returns null when none match.
        /// </summary>
        public IEnumerable<FbTemplate> LoadFbTemplates(IEnumerable<Guid> ids = null, IDbTransaction transaction = null)
        {
            var condition = WhereInCondition.Create(ids);
            // The join adds SourceCode to the node columns.
            var sql = $"SELECT n.*, ft.SourceCode FROM FbTemplate ft INNER JOIN Node n ON ft.Id=n.Id{condition.GetWhereCondition("ft.Id")}";
            var nodes = _connection.Query<FbTemplate>(sql);

            if (!nodes.Any())
                return null;

            // дочерние шаблоны
            var children =
                _connection.Query<FbTemplateInstance>($"SELECT * FROM FbTemplateInstance{condition.GetWhereCondition("NodeId")}");

            // Alias templates are filtered by NodeId but keyed by ParentId, so a template or an
            // instance finds the aliases that hang directly under it.
            var aliases = LoadTmplFbAlias(condition);
            // загрузим теги
            var tags = LoadTags(condition);

            // acl
            var acls = LoadAcls(condition);

            // attributes
            var attributes = LoadTmplAttributes(condition);

            // теги
            var tagTemplates = LoadTmplTags(condition);

            // attribute
            var attributeItems = LoadAttributes(condition);


            var props = LoadProps(condition);

            var tasks = LoadTasks(condition);

            var presentations = LoadPresentations(condition);


            // The first pass mirrors LoadNodes for the templates themselves and sets IsFbTemplate
            // in memory.
            foreach (var fbTemplate in nodes)
            {
                fbTemplate.IsFbTemplate = true;

                // свойства
                fbTemplate.Properties = props.GetValueOrDefault(fbTemplate.Id) ?? new List<NodeProperty>();
                if (fbTemplate.Properties != null)
                    foreach (var nodeProperty in fbTemplate.Properties)
                    {
                        // теги
                        nodeProperty.Tags = tags.GetValueOrDefault(nodeProperty.Id) ?? new List<Tag>();
                        // атрибуты
                        nodeProperty.Attributes = attributeItems.GetValueOrDefault(nodeProperty.Id) ??
                                                  new List<AttributeItem>();
                        // acl
                        nodeProperty.AccessControlList = acls.GetValueOrDefault(nodeProperty.Id) ??
                                                         new List<AccessControlRecord>();
                    }

                // теги
                fbTemplate.Tags = tags.GetValueOrDefault(fbTemplate.Id) ?? new List<Tag>();
                // атрибуты
                fbTemplate.Attributes = attributeItems.GetValueOrDefault(fbTemplate.Id) ??
                                        new List<AttributeItem>();
                // acl
                fbTemplate.AccessControlList = acls.GetValueOrDefault(fbTemplate.Id) ?? new List<AccessControlRecord>();

                // представления
                fbTemplate.Presentations = presentations.GetValueOrDefault(fbTemplate.Id) ?? new List<NodePresentation>();
                // и присвоим все их свойства
                if (fbTemplate.Presentations != null)
                    foreach (var nodePresentation in fbTemplate.Presentations)
                    {
                        // теги
                        nodePresentation.Tags = tags.GetValueOrDefault(nodePresentation.Id) ?? new List<Tag>();
                        // атрибуты
                        nodePresentation.Attributes = attributeItems.GetValueOrDefault(nodePresentation.Id) ??
                                                      new List<AttributeItem>();
                        // acl
                        nodePresentation.AccessControlList = acls.GetValueOrDefault(nodePresentation.Id) ??
                                                             new List<AccessControlRecord>();

                        if (nodePresentation.Properties != null)
                            foreach (var presentationProperty in nodePresentation.Properties)
                            {
                                // атрибуты
                                presentationProperty.Attributes = attributeItems.GetValueOrDefault(presentationProperty.Id) ??
                                                                  new List<AttributeItem>();
                            }
                    }

                // задачи
                fbTemplate.Tasks = tasks.GetValueOrDefault(fbTemplate.Id);
                // и присвоим все их свойства
                if (fbTemplate.Tasks != null)
                    foreach (var nodeTask in fbTemplate.Tasks)
                    {
                        // атрибуты
                        nodeTask.Attributes = attributeItems.GetValueOrDefault(nodeTask.Id) ?? new List<AttributeItem>();
                    }


                // шаблоны атрибутов
                fbTemplate.AttributeTemplates = attributes.GetValueOrDefault(fbTemplate.Id) ?? new List<AttributeTemplate>();

                // шаблоны тегов
                fbTemplate.TagTemplates = tagTemplates.GetValueOrDefault(fbTemplate.Id) ?? new List<TagTemplate>();
            }



            // The second pass covers templates and instances together, linking inner blocks and
            // aliases. Only instances get AttributeTemplates here, because templates received
            // theirs in the first pass.
            foreach (var fbTemplate in nodes.Cast<IFbTemplate>().Concat(children))
            {
                // атрибуты
                fbTemplate.Attributes = attributeItems.GetValueOrDefault(fbTemplate.Id) ?? new List<AttributeItem>();

                // Inner blocks are picked from the flat instance list by ParentId, which rebuilds
                // nested blocks from a single query.
                fbTemplate.InnerBlocks =
                    children.Where(c => c.ParentId == fbTemplate.Id).ToList();
                // атрибуты
                fbTemplate.Attributes = attributeItems.GetValueOrDefault(fbTemplate.Id) ?? new List<AttributeItem>();

                // The type test limits this assignment to instances.
                if (fbTemplate is FbTemplateInstance)
                    (fbTemplate as FbTemplateInstance).AttributeTemplates = attributes.GetValueOrDefault(fbTemplate.Id) ?? new List<AttributeTemplate>();

                // шаблоны алиасов
                fbTemplate.Aliases = aliases.GetValueOrDefault(fbTemplate.Id) ?? new List<FbAliasTemplate>();

                // атрибуты алиасов
                if (fbTemplate.Aliases != null)
                    foreach (var alias in fbTemplate.Aliases)
                        alias.Attributes = attributeItems.GetValueOrDefault(alias.Id) ?? new List<AttributeItem>();
            }

            return nodes;
        }

        /// <summary>
        /// Reads FbAliasTemplate rows under the node condition and groups them by ParentId into
        /// lists.
        /// </summary>
        private Dictionary<Guid, List<FbAliasTemplate>> LoadTmplFbAlias(WhereInCondition whereCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM FbAliasTemplate {whereCondition.GetWhereCondition("NodeId")}";
            var result = new Dictionary<Guid, List<FbAliasTemplate>>();
            foreach (var tmplFbAServer in _connection.Query<FbAliasTemplate>(sql))
            {
                // The key is ParentId, while the query filters on NodeId.
                result.AddOrUpdateCollection(tmplFbAServer.ParentId, tmplFbAServer);
            }

            return result;
        }

        /// <summary>
        /// Loads presentation templates with their content, node-style data and presentation
        /// property templates. Returns null when none match. The attribute template and attribute
        /// item loads use a wider condition: the template ids plus the ids of their presentation
        /// property templates, so attributes stored under a property template's id are found too.
        /// </summary>
        public IEnumerable<PresentationTemplate> LoadPresTemplates(IEnumerable<Guid> ids = null, IDbTransaction transaction = null)
        {
            var condition = WhereInCondition.Create(ids);
            // The join adds the Content column to the node columns.
            var sql = $"SELECT n.*, ft.Content FROM PresentationTemplate ft INNER JOIN Node n ON ft.Id=n.Id{condition.GetWhereCondition("ft.Id")}";
            var nodes = _connection.Query<PresentationTemplate>(sql);

            if (!nodes.Any())
                return null;

            // шаблоны свойств представлений
            var presProps = LoadTmplPresProps(condition);
            // условие на атрибуты
            var condAttempt = WhereInCondition.Create(nodes.Select(t => t.Id)
                .Concat(presProps.Values.SelectMany(v => v).Select(v => v.Id)));

            var props = LoadProps(condition);

            var tags = LoadTags(condition);

            // теги
            var tagsTemplates = LoadTmplTags(condition);

            // acl
            var acls = LoadAcls(condition);

            // attribute
            var attributes = LoadTmplAttributes(condAttempt);

            // attribute
            var attributeItems = LoadAttributes(condAttempt);

            var tasks = LoadTasks(condition);

            var presentations = LoadPresentations(condition);

            // Each template is flagged in memory. Its collections come from the shared
            // dictionaries, with empty-list fallbacks.
            foreach (var fbTemplate in nodes)
            {
                fbTemplate.IsPresTemplate = true;

                fbTemplate.Tags = tags.GetValueOrDefault(fbTemplate.Id) ?? new List<Tag>();

                // атрибуты
                fbTemplate.Attributes = attributeItems.GetValueOrDefault(fbTemplate.Id) ??
                                        new List<AttributeItem>();
                // acl
                fbTemplate.AccessControlList = acls.GetValueOrDefault(fbTemplate.Id) ?? new List<AccessControlRecord>();

                // представления
                fbTemplate.Presentations = presentations.GetValueOrDefault(fbTemplate.Id) ?? new List<NodePresentation>();

                // задачи
                fbTemplate.Tasks = tasks.GetValueOrDefault(fbTemplate.Id) ?? new List<NodeTask>();

                // шаблоны атрибутов и тегов
                fbTemplate.AttributeTemplates = attributes.GetValueOrDefault(fbTemplate.Id) ?? new List<AttributeTemplate>();
                fbTemplate.TagTemplates = tagsTemplates.GetValueOrDefault(fbTemplate.Id) ?? new List<TagTemplate>();

                // Plain node properties are attached, but no tags or attributes are set on them
                // here.
                fbTemplate.Properties = props.GetValueOrDefault(fbTemplate.Id) ?? new List<NodeProperty>();
                // Presentation property templates are keyed by ParentId, the owning template.
                fbTemplate.PresentationProperties = presProps.GetValueOrDefault(fbTemplate.Id) ?? new List<PresentationPropertyTemplate>();
                // The fallback above always yields a list, so this check never skips.
                if (fbTemplate.PresentationProperties != null)
                    foreach (var presProp in fbTemplate.PresentationProperties)
                    {
                        //  атрибуты на свойство
                        presProp.AttributeTemplates = attributes.GetValueOrDefault(presProp.Id) ?? new List<AttributeTemplate>();
                        presProp.Attributes = attributeItems.GetValueOrDefault(presProp.Id) ?? new List<AttributeItem>();
                    }
            }

            // Returns the buffered list of templates with everything attached.
            return nodes;
        }


        /// <summary>
        /// As in TreeRepository: removals run before saves. Each save is an upsert by Id; for
        /// nodes the paths of those whose parent is saved in the same batch are then rebuilt from
        /// the parents outside it.
        /// </summary>
        public void DoEntityOperations(Type entity,
            IEnumerable<Tuple<Guid, DomainOperation>> operations,
            IDbTransaction transaction = null)
        {
            // Every Delete whose entity implements IHasId goes into a single DELETE using = ANY on
            // an Id array.
            var deletions = operations.Where(op => op.Item2.OperationType == EChangeType.Delete && op.Item2.DomainEntity is IHasId)
                .Select(op => ((IHasId)op.Item2.DomainEntity).Id).ToArray();

            // Distinct compares the tuples' components by their Equals, so repeated operations for
            // the same nodeId and equal entity are saved once.
            var saveOperations = operations.Where(op => (op.Item2.OperationType == EChangeType.Edit || op.Item2.OperationType == EChangeType.Add) && op.Item2.DomainEntity is IHasId)
                .Select(op => new Tuple<Guid, IHasId>(op.Item1, op.Item2.DomainEntity as IHasId)).Distinct().ToList();

            // No DELETE is sent when nothing is removed.
            if (deletions.Length > 0)
                _connection.Execute($"DELETE FROM {entity.Name} WHERE Id = ANY(@Ids)", new { Ids = deletions }, transaction);

            // Each entity is upserted in list order. A node's path is computed from its parent's
            // stored path at the moment of its own save.
            foreach (var op in saveOperations)
                SaveEntity(op.Item2, op.Item1, entity, transaction);

            // A saved child may have been written before its parent within the batch, so its path
            // came from the parent's old path. The paths are rebuilt after all saves. The cast
            // assumes every saved entity is a Node when entity is Node.
            if (entity == typeof(Node) && saveOperations.Count > 0)
            {
                // Nodes without a parent are excluded; their paths are already final after
                // SaveEntity.
                var nonRootNodes = saveOperations.Select(op => (Node)op.Item2).Where(n => n.ParentId.HasValue).ToList();
                // Starting points are parents not among the saved non-root nodes. For a batch with
                // A (parent P) and B (parent A), the result is [P], and the walk fixes A from P,
                // then B from A.
                var parents = nonRootNodes.Select(n => n.ParentId.Value).Where(pid => nonRootNodes.All(n => n.Id != pid)).Distinct().ToList();
                // The saved non-root nodes limit which rows the walk updates.
                UpdateNodePathForRoots(parents, nonRootNodes, transaction);
            }
        }

        /// <summary>
        /// Reads presentation property templates filtered by ParentId and groups them by ParentId.
        /// </summary>
        private Dictionary<Guid, List<PresentationPropertyTemplate>> LoadTmplPresProps(WhereInCondition whereCondition,
            IDbTransaction transaction = null)
        {
            // The condition here applies to ParentId, not NodeId as in the other loaders.
            var sql = $"SELECT * FROM PresentationPropertyTemplate {whereCondition.GetWhereCondition("ParentId")}";
            var result = new Dictionary<Guid, List<PresentationPropertyTemplate>>();
            foreach (var tmplFbAServer in _connection.Query<PresentationPropertyTemplate>(sql))
            {
                result.AddOrUpdateCollection(tmplFbAServer.ParentId, tmplFbAServer);
            }

            return result;
        }


        /// <summary>
        /// Loads properties under the condition, each with its current value when one exists,
        /// grouped by NodeId.
        /// </summary>
        private Dictionary<Guid, List<NodeProperty>> LoadProps(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            // Dapper's multi-mapping splits at a column named Id by default. The repeated np.Id
            // placed just before pv.* marks where the ArchiveValue part starts.
            var sql =
                $@"SELECT np.*, np.Id, pv.* FROM NodeProperty np 
                                    LEFT JOIN PropertyValue pv ON np.Id=pv.PropertyId {nodeIdCondition.GetWhereCondition("np.NodeId")}";
            // Because np.Id opens the second part and is never null, an ArchiveValue can be built
            // even when the LEFT JOIN found no value row.
            var result = _connection.Query<NodeProperty, ArchiveValue, NodeProperty>(sql, (np, pv) =>
            {
                // An empty PropertyId marks such a missing value row. Only a real row sets
                // np.Value.
                if (pv != null && pv.PropertyId != Guid.Empty)
                {
                    np.Value = pv.ToPropertyValue();
                }
                return np;
            })
                           .GroupBy(np => np.NodeId)
                           .ToDictionary(g => g.Key, g => g.ToList());
            return result;
        }

        /// <summary>
        /// Loads tasks grouped by NodeId, each with its aliases attached.
        /// </summary>
        private Dictionary<Guid, List<NodeTask>> LoadTasks(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM NodeTask nt {nodeIdCondition.GetWhereCondition("NodeId")}";

            // Without a condition, every TaskAlias row is read. With one, aliases are limited to
            // tasks of the selected nodes through the join.
            var aliasesSql = "SELECT ta.* FROM TaskAlias ta ";
            if (nodeIdCondition.HasCondition)
                aliasesSql += $"INNER JOIN NodeTask nt ON ta.NodeTaskId=nt.Id {nodeIdCondition.GetWhereCondition("nt.NodeId")}";


            // Aliases are keyed by NodeTaskId for the lookup in the loop.
            var aliases = _connection.Query<TaskAlias>(aliasesSql).GroupBy(ta => ta.NodeTaskId).ToDictionary(g => g.Key, g => g.ToList());
            var result = new Dictionary<Guid, List<NodeTask>>();
            foreach (var nodeTask in _connection.Query<NodeTask>(sql))
            {
                nodeTask.Aliases = aliases.GetValueOrDefault(nodeTask.Id) ?? new List<TaskAlias>();
                result.AddOrUpdateCollection(nodeTask.NodeId, nodeTask);
            }
            return result;
        }

        /// <summary>
        /// Loads presentations grouped by NodeId, each with its properties attached.
        /// </summary>
        private Dictionary<Guid, List<NodePresentation>> LoadPresentations(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM NodePresentation {nodeIdCondition.GetWhereCondition("NodeId")}";
            var result = new Dictionary<Guid, List<NodePresentation>>();
            var nodes = _connection.Query<NodePresentation>(sql);
            // Property rows are queried only when some presentation exists. They are filtered by
            // the same node condition, not by presentation id.
            var presentationProperties = nodes.Any() ? this.LoadPresentationProperties(nodeIdCondition) : new Dictionary<Guid, List<PresentationProperty>>();

            foreach (var nodePresentation in nodes)
            {
                nodePresentation.Properties = presentationProperties.GetValueOrDefault(nodePresentation.Id) ??
                                              new List<PresentationProperty>();

                result.AddOrUpdateCollection(nodePresentation.NodeId, nodePresentation);
            }
            return result;
        }

        /// <summary>
        /// Despite its parameter name, the condition is applied to NodeId. The results are keyed by
        /// PresentationId.
        /// </summary>
        private Dictionary<Guid, List<PresentationProperty>> LoadPresentationProperties(WhereInCondition presIdCondition,
            IDbTransaction transaction = null)
        {
            var result = new Dictionary<Guid, List<PresentationProperty>>();
            var sql = $"SELECT * FROM PresentationProperty {presIdCondition.GetWhereCondition("NodeId")}";
            foreach (var nodeTask in _connection.Query<PresentationProperty>(sql))
            {
                result.AddOrUpdateCollection(nodeTask.PresentationId, nodeTask);
            }
            return result;
        }

        /// <summary>
        /// Reads access records for the selected nodes and keys them by SourceId, so a record can
        /// be found under the node, property or presentation it belongs to.
        /// </summary>
        private Dictionary<Guid, List<AccessControlRecord>> LoadAcls(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM AccessControlRecord{nodeIdCondition.GetWhereCondition("NodeId")}";
            return _connection.Query<AccessControlRecord>(sql)
                .GroupBy(t => t.SourceId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Tags are filtered by NodeId and keyed by SourceId, the same scheme as access records.
        /// </summary>
        private Dictionary<Guid, List<Tag>> LoadTags(WhereInCondition idCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM Tag tag{idCondition.GetWhereCondition("NodeId")}";
            return _connection.Query<Tag>(sql)
                .GroupBy(t => t.SourceId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Attribute items use the same scheme: filtered by NodeId and keyed by SourceId.
        /// </summary>
        private Dictionary<Guid, List<AttributeItem>> LoadAttributes(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM AttributeItem{nodeIdCondition.GetWhereCondition("NodeId")}";
            return _connection.Query<AttributeItem>(sql)
                .GroupBy(t => t.SourceId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Reads property templates in their archive form and converts each back to the model. This
        /// reverses the conversion SaveEntity applies when writing them.
        /// </summary>
        private Dictionary<Guid, List<NodePropertyTemplate>> LoadTmplProps(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM NodePropertyTemplate {nodeIdCondition.GetWhereCondition("NodeId")}";
            var result = new Dictionary<Guid, List<NodePropertyTemplate>>();
            foreach (var nodeTmplDb in _connection.Query<NodePropertyTemplateArch>(sql))
            {
                // Templates are keyed by ParentId.
                result.AddOrUpdateCollection(nodeTmplDb.ParentId, nodeTmplDb.ToModel());
            }
            return result;
        }

        /// <summary>
        /// Loads task templates keyed by ParentId, each with its alias templates.
        /// </summary>
        private Dictionary<Guid, List<NodeTaskTemplate>> LoadNodeTmplTasks(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM NodeTaskTemplate nt {nodeIdCondition.GetWhereCondition("NodeId")}";
            // Alias templates come from the same node condition and are keyed by NodeTaskId.
            var aliases = LoadNodeTmplTasksAlias(nodeIdCondition);
            var result = new Dictionary<Guid, List<NodeTaskTemplate>>();
            foreach (var tmplTask in _connection.Query<NodeTaskTemplate>(sql))
            {
                tmplTask.Aliases = aliases.GetValueOrDefault(tmplTask.Id) ?? new List<NodeTaskAliasTemplate>();
                result.AddOrUpdateCollection(tmplTask.ParentId, tmplTask);
            }
            return result;
        }

        /// <summary>
        /// Reads alias templates filtered by NodeId and keyed by the task template they belong to.
        /// </summary>
        private Dictionary<Guid, List<NodeTaskAliasTemplate>> LoadNodeTmplTasksAlias(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM NodeTaskAliasTemplate {nodeIdCondition.GetWhereCondition("NodeId")}";
            var result = new Dictionary<Guid, List<NodeTaskAliasTemplate>>();
            foreach (var tmplTaskAlias in _connection.Query<NodeTaskAliasTemplate>(sql))
            {
                result.AddOrUpdateCollection(tmplTaskAlias.NodeTaskId, tmplTaskAlias);
            }
            return result;
        }

        /// <summary>
        /// Loads presentation templates keyed by ParentId, each with its property templates
        /// attached.
        /// </summary>
        private Dictionary<Guid, List<NodePresentationTemplate>> LoadTmplPresentations(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM NodePresentationTemplate {nodeIdCondition.GetWhereCondition("NodeId")}";
            var result = new Dictionary<Guid, List<NodePresentationTemplate>>();

            // Property templates come from the same node condition and are keyed by
            // NodePresentationTemplateId.
            var presentationProperties = LoadTmplNodePresProps(nodeIdCondition);

            foreach (var tmplPresentation in _connection.Query<NodePresentationTemplate>(sql))
            {
                tmplPresentation.PresentationProperties = presentationProperties.GetValueOrDefault(tmplPresentation.Id) ??
                                                        new List<NodePresentationPropertyTemplate>();

                result.AddOrUpdateCollection(tmplPresentation.ParentId, tmplPresentation);
            }
            return result;
        }

        /// <summary>
        /// Reads presentation property templates filtered by NodeId and keyed by the presentation
        /// template they belong to.
        /// </summary>
        private Dictionary<Guid, List<NodePresentationPropertyTemplate>> LoadTmplNodePresProps(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var result = new Dictionary<Guid, List<NodePresentationPropertyTemplate>>();
            var sql = $"SELECT * FROM NodePresentationPropertyTemplate {nodeIdCondition.GetWhereCondition("NodeId")}";
            foreach (var tmplTask in _connection.Query<NodePresentationPropertyTemplate>(sql))
            {
                result.AddOrUpdateCollection(tmplTask.NodePresentationTemplateId, tmplTask);
            }
            return result;
        }

        /// <summary>
        /// Access record templates are filtered by NodeId and keyed by SourceId.
        /// </summary>
        private Dictionary<Guid, List<AccessControlRecordTemplate>> LoadTmplAcls(WhereInCondition nodeIdCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM AccessControlRecordTemplate{nodeIdCondition.GetWhereCondition("NodeId")}";
            return _connection.Query<AccessControlRecordTemplate>(sql)
                .GroupBy(t => t.SourceId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Tag templates follow the same pattern: filtered by NodeId, keyed by SourceId.
        /// </summary>
        private Dictionary<Guid, List<TagTemplate>> LoadTmplTags(WhereInCondition idCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM TagTemplate tag{idCondition.GetWhereCondition("NodeId")}";
            return _connection.Query<TagTemplate>(sql)
                .GroupBy(t => t.SourceId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Attribute templates follow the same pattern: filtered by NodeId, keyed by SourceId.
        /// </summary>
        private Dictionary<Guid, List<AttributeTemplate>> LoadTmplAttributes(WhereInCondition idCondition,
            IDbTransaction transaction = null)
        {
            var sql = $"SELECT * FROM AttributeTemplate{idCondition.GetWhereCondition("NodeId")}";
            return _connection.Query<AttributeTemplate>(sql)
                .GroupBy(t => t.SourceId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// True as soon as the Node table holds at least one row. LIMIT 1 keeps the read to a
        /// single Id.
        /// </summary>
        public bool HasEntity()
        {
            return _connection.Query<Guid>("SELECT Id FROM Node LIMIT 1").Any();
        }

        /// <summary>
        /// Any state other than Broken or Closed counts as open, including Connecting, Executing
        /// and Fetching.
        /// </summary>
        public bool IsOpen()
        {
            // The comparisons are exact, so only those two states report false.
            return _connection.State != ConnectionState.Broken && _connection.State != ConnectionState.Closed;
        }

        /// <summary>
        /// Closes the shared connection. The connection object itself stays referenced by this
        /// repository.
        /// </summary>
        public void Dispose()
        {
            this._connection.Close();
        }

        /// <summary>
        /// Searches with inherit set, so an attribute placed on a base class also counts when its
        /// usage allows inheritance.
        /// </summary>
        private static bool IsInherit(Type type)
        {
            return type.GetCustomAttributes(typeof(TablePerTypeAttribute), true).Any();
        }

        /// <summary>
        /// The direct base class, used as the next table level when SaveEntity recurses.
        /// </summary>
        private static Type GetAncestor(Type type)
        {
            return type.BaseType;
        }

        /// <summary>
        /// Loads the roots and all their descendants by the roots' path prefixes. Roots that are
        /// not stored give an empty result.
        /// </summary>
        public IEnumerable<Node> LoadBrancesByRoots(ENodeContent subscribeType, IEnumerable<Guid> roots, IDbTransaction transaction = null)
        {
            // A null or empty roots sequence is rejected with the same exception type.
            if (roots == null || !roots.Any())
                throw new ArgumentNullException(nameof(roots));

            // The roots are bound as an array for = ANY. Roots that are not stored produce no
            // path.
            var paths = _connection.Query<string>("SELECT HierarchyPath FROM Node WHERE Id = ANY(@Roots)", new { Roots = roots.ToArray() }, transaction);
            // The early return also prevents BuildPathCondition from producing an empty WHERE
            // clause.
            if (!paths.Any())
                return new Node[0];

            var parameters = new DynamicParameters();
            // The path condition selects each root together with every node whose path starts with
            // the root's path.
            var ids = _connection.Query<Guid>("SELECT Id FROM Node WHERE " + BuildPathCondition(paths, parameters), parameters, transaction);

            return LoadNodes(subscribeType, ids, transaction);
        }

        /// <summary>
        /// Breadth-first from parents whose paths are stored: each child in the list gets its
        /// parent's path plus "HierId/", and is queued in turn when it has children in the list.
        /// </summary>
        public void UpdateNodePathForRoots(IEnumerable<Guid> roots, IEnumerable<Node> nodes, IDbTransaction transaction = null)
        {
            // The queue starts from parents whose stored paths are already final.
            var queue = new Queue<Guid>(roots);
            // The Id set is taken once. Only these rows can be changed by the UPDATE below.
            var ids = nodes.Select(n => n.Id).ToArray();

            // Runs until no parent remains. Each pass fixes one parent's listed children.
            while (queue.Count != 0)
            {
                var pid = queue.Dequeue();

                // Sets each listed child of pid to the parent's current path plus its own HierId
                // and a slash. A parent path of "1/4/" and HierId 9 give "1/4/9/". If the parent's
                // path is NULL, the concatenation also yields NULL.
                _connection.Execute(@"
                    UPDATE Node t
                        SET HierarchyPath = s.HierarchyPath || CAST(t.HierId AS text) || '/'
                    FROM Node s
                    WHERE s.Id = @ParentId AND t.ParentId = s.Id AND t.Id = ANY(@Ids)", new { ParentId = pid, Ids = ids }, transaction);

                // The list is scanned for the children of pid that were just updated.
                foreach (var n in nodes.Where(n => n.ParentId == pid))
                {
                    // Only children that themselves have children in the list are queued. Leaf
                    // nodes would update no rows.
                    if (nodes.Any(nd => nd.ParentId == n.Id))
                        queue.Enqueue(n.Id);
                }
            }
        }
    }
}
