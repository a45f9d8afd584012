/*
 * Stores and reads a tree of nodes and the records hanging off them (properties with values, tasks
 * with aliases, presentations, tags, attributes, access records and several template kinds) over
 * one injected ADO.NET connection using Dapper. Writes take one of two paths: DoOperation upserts
 * or deletes a single entity with hand-built SQL, and DoEntityOperations deletes by id list, then
 * bulk-copies rows into a session temp table and MERGEs them into the real table. Node saves on
 * both paths then rebuild the text HierarchyPath column from each node's HierId. Reads wrap a set
 * of ids in a WhereInCondition, run one query per child table, group the rows into dictionaries
 * keyed by an owner id and attach them to the loaded nodes, in most places with empty lists where
 * no rows exist. Every method takes the same optional transaction, which must be the one begun on
 * this connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Data.SqlClient;
using MinoVel.Core.Common;
using MinoVel.Infrastructure;
using Microsoft.Practices.ObjectBuilder2;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Data;
using MinoVel.Data.Dapper.Infrastructure;
using Unity;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Data.Dapper.Models;
using MinoVel.Infrastructure.Hierarchy;
using Beldeno.Tools;
using log4net;
using Dapper;
using System.Diagnostics;
using MinoVel.Infrastructure.Common;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// The repository owns its connection: Dispose closes and disposes it, so an instance cannot be
    /// used after disposal. Table names come straight from CLR type names, and column lists come
    /// from reflection over public read/write properties.
    /// </summary>
    public sealed class TreeRepository : ITreeRepository, IDisposable
    {
        /// <summary>
        /// Shape of the JSON counter file read and rewritten by Save_node_json. The type string
        /// chooses which of the three counts is changed.
        /// </summary>
        public class Node_types
        {
             public int nodes {get;set;}
             public int tasks {get;set;}
             public int press {get;set;}
        }
        public class Node_parts_save
        {
        }
        

        /// <summary>
        /// Exposes the same connection the repository uses, so callers can run their own commands
        /// inside a shared transaction. SaveEntities and SaveValues cast it to SqlConnection for
        /// SqlBulkCopy, so bulk saves need a SQL Server connection.
        /// </summary>
        public IDbConnection Connection => _connection;
        public IDbTransaction BeginTransaction()
        {
            // The connection must already be open. Pass the returned transaction to every method
            // here: SqlClient rejects commands on a connection with a pending local transaction
            // unless they carry that transaction.
            return _connection.BeginTransaction();
        }

        private readonly IDbConnection _connection;
        /// <summary>
        /// Used only for DebugFormat timing and count messages; no method here logs errors through
        /// it.
        /// </summary>
        private ILog _logger = LogManager.GetLogger("TreeRepository");

        /// <summary>
        /// The connection is stored without being opened, so the caller opens it before the first
        /// query or BeginTransaction.
        /// </summary>
        public TreeRepository(IDbConnection connection)
        {
            _connection = connection;

            
        }                                                                                                                             
        /// <summary>
        /// Reads the counters from test_json.json in the current working directory, changes the one
        /// named by type, and writes the whole object back. Example: the file holds nodes 3 and the
        /// call is ("node", 2, false), so nodes becomes 3 + 2 = 5; with rewrite true it becomes 2.
        /// "task" and "pres" select the other two counts. Any other type string changes nothing,
        /// but the file is still rewritten. If anything in the try block throws, all three counts
        /// are written as zero and the requested change is dropped.
        /// </summary>
        public void Save_node_json(string type, int value, bool rewrite)
        {
            // Local function that captures rewrite and value: it either replaces the stored count
            // or adds to it.
            int ApplyChange(int param)
            {
                if (rewrite)
                {
                    return value;
                }
                else
                {
                    return param + value;
                }
            }
            Node_types data_param;

            try
            {
                // Encoding.Default is used for both read and write, so the file is read back with
                // the same encoding it was written in.
                using (StreamReader streamReader = new StreamReader("./test_json.json", Encoding.Default))
                {
                    string read_json = streamReader.ReadToEnd();
                    // JsonConvert maps the JSON fields onto Node_types by property name. Fields
                    // that are absent keep the default value 0.
                    data_param = JsonConvert.DeserializeObject<Node_types>(read_json);
                }
                // There is no default case, so an unrecognised type falls through with the counts
                // exactly as read.
                switch (type)
                {
                    case "node":
                        data_param.nodes = ApplyChange(data_param.nodes);
                        break;
                    case "task":
                        data_param.tasks = ApplyChange(data_param.tasks);
                        break;
                    case "pres":
                        data_param.press = ApplyChange(data_param.press);
                        break;
                }

                
            }
            catch (Exception)
            {
                // Reached when the file is missing or unreadable, or when the JSON does not parse.
                // The zeros below are then written out, so the next call starts counting from
                // zero.
                data_param = new Node_types();
                data_param.nodes = 0;
                data_param.tasks = 0;
                data_param.press = 0;
            }

            string static_json = JsonConvert.SerializeObject(data_param);
            // The append flag false truncates the file, so the serialized object replaces the
            // previous content completely.
            using (StreamWriter streamWriter = new StreamWriter("./test_json.json", false, Encoding.Default))
            {
                streamWriter.Write(static_json);

            }

            
        }
        

        /// <summary>
        /// Upserts one entity into the table named after type: INSERT when no row with its Id
        /// exists, otherwise UPDATE. For types carrying TablePerTypeAttribute, the base type is
        /// saved first by recursion up BaseType. This writes the ancestor table's row before the
        /// derived row that shares its Id. Recursion continues while IsInherit holds for the
        /// current type.
        /// </summary>
        private void SaveEntity(IHasId entity, Guid nodeId, Type type, IDbTransaction transaction = null)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            // Base first: each recursive call writes only its own type's columns (see
            // GetPropertyNames), so the base row and the derived row together hold the full
            // object.
            if (IsInherit(type))
            {
                SaveEntity(entity, nodeId, GetAncestor(type), transaction);
            }

            // NodePropertyTemplate rows are written from the NodePropertyTemplateArch built from
            // the entity. The table name and column list still come from `type`, so the Arch
            // object must expose properties with the same names for Dapper to bind every
            // @parameter.
            if (type == typeof(NodePropertyTemplate))
                entity = NodePropertyTemplateArch.Create(entity as NodePropertyTemplate);

            var table = type.Name;
            var propertyNames = GetPropertyNames(type);
            // Id, CreationTime and NodeId are left out of the UPDATE SET list. Once inserted,
            // these three columns keep their first values, and later saves change only the other
            // columns.
            var propertyNamesWithoutSpecify = propertyNames.Except(new[] { nameof(IHasId.Id), nameof(IBaseEntity.CreationTime), nameof(IDbDependsNode<Guid>.NodeId) }).ToArray();
            // The runtime type is used rather than `type`, so during base-type recursion the
            // DateTime properties declared on the derived class are clamped as well.
            NormalizeModel(entity, entity.GetType());
            string query;

            // Node rows also get HierarchyPath computed in the same batch: the parent's path, then
            // the node's own HierId, then a slash. Example: the parent path is "1/4/" and HierId
            // is 9, giving "1/4/9/". With no parent, or a parent id not found, @parentHid becomes
            // '' and the path is "9/". HierId is read back from the stored row, so it is whatever
            // value the table holds after the insert or update.
            if (type == typeof(Node))
            {
                var node = entity as Node;
                // The `as` cast yields null when type says Node but the object is not a Node, and
                // the method then throws ArgumentException.
                if (node == null)
                    throw new ArgumentException();
                // The parent id is written into the SQL text as a quoted literal, or as NULL when
                // ParentId has no value. It is not passed as a Dapper parameter.
                query = @"
                    DECLARE @pId UNIQUEIDENTIFIER;
                    SET @pId = " + (node.ParentId.HasValue ? @"'" + node.ParentId.ToString() + @"'" : @"NULL") + @"
                    IF NOT EXISTS (SELECT * FROM Node WHERE Id=@Id)
                    BEGIN
                        INSERT INTO Node({1}) 
                        VALUES({2})
                    END
                    ELSE BEGIN
                        UPDATE {0} SET {3} WHERE Id=@Id
                    END
                    DECLARE @hid int;
                    DECLARE @parentHid nvarchar(200);
                    
                    SET @parentHid = (SELECT HierarchyPath FROM Node WHERE Id=@pId)
                    IF @parentHid IS NULL
                    	SET @parentHid = ''
                    
                    SET @hid = (SELECT HierId FROM Node WHERE Id=@Id)
                    SET @parentHid = @parentHid + CAST(@hid as nvarchar(200)) + '/'
                    
                    UPDATE Node SET HierarchyPath=@parentHid WHERE Id=@Id
                ";
            }
            else
            {
                // The extra NodeId column is added only when the type has no NodeId property of
                // its own and is not a Node subclass. In that case the nodeId argument becomes the
                // row's NodeId, written as a quoted Guid literal. Both lines test the same
                // condition, so the column list and the value list always gain or lack the extra
                // item together.
                string nodeIdField = !propertyNames.Contains(nameof(IDbDependsNode<Guid>.NodeId)) && !type.IsSubclassOf(typeof(Node)) ? ", " + nameof(IDbDependsNode<Guid>.NodeId) : String.Empty;
                string nodeIdValue = !propertyNames.Contains(nameof(IDbDependsNode<Guid>.NodeId)) && !type.IsSubclassOf(typeof(Node)) ? ", '" + nodeId + "'" : String.Empty;

                query = @"
                    IF NOT EXISTS (SELECT * FROM {0} WHERE Id=@Id)
                    BEGIN
                        INSERT INTO {0}({1}" + nodeIdField + @") 
                        VALUES({2}" + nodeIdValue + @")
                    END
                    ELSE BEGIN
                        UPDATE {0} SET {3} WHERE Id=@Id
                    END";
            }

            // {0} is the table, {1} the column list, {2} the matching @parameters, {3} the SET
            // list. Example: properties Id, Name and CreationTime give {1} "Id, Name,
            // CreationTime", {2} "@Id, @Name, @CreationTime" and {3} "Name=@Name". In the Node
            // branch, the braces in the path SQL contain no digits, so only these four
            // placeholders are filled.
            query = String.Format(query, table, string.Join(", ", propertyNames), string.Join(", ", propertyNames.Select(p => "@" + p)),
                string.Join(", ", propertyNamesWithoutSpecify.Select(p => p + "=@" + p)));
            // Dapper binds each @name from the entity's public property of the same name.
            _connection.Execute(query, entity, transaction);
        }

        /// <summary>
        /// Only properties whose declared type is exactly DateTime are checked; DateTime?
        /// properties are skipped. The entity is changed in place, so the caller's object keeps the
        /// clamped value after the save.
        /// </summary>
        private void NormalizeModel(IHasId entity, Type type)
        {
            foreach (var property in type.GetProperties().Where(p => p.PropertyType == typeof(DateTime)))
            {

                var val = (DateTime) property.GetValue(entity);
                //DateTime.MinValue возникает ошибка так как это некоректное значение для типа DATATIME2(7)
                if(val == DateTime.MinValue)
                {
                    // SqlDateTime.MinValue is the smallest value SqlClient accepts for the
                    // datetime type. Only exact DateTime.MinValue is replaced; any later date is
                    // left untouched.
                    val = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                    property.SetValue(entity, val);
                }
            }
        }

        /// <summary>
        /// Lists the column names for type's table. A plain type yields all its public instance
        /// properties, inherited ones included. A TablePerType type yields only the properties it
        /// declares itself, plus "Id" at the end so its row can share the base row's key.
        /// Properties without both getter and setter, or marked NotMapped, DbReadOnly or
        /// DomainEntity, are skipped. The filter and order must stay the same as in GetProperties:
        /// SaveEntities creates the temp table from GetProperties and feeds the bulk copy from
        /// these names, and SqlBulkCopy without mappings matches columns by position.
        /// </summary>
        private string[] GetPropertyNames(Type type)
        {
            var result = new List<string>();
            IEnumerable<PropertyInfo> properties;

            var inherited = IsInherit(type);

            if (inherited)
            {
                properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            }
            else
            {
                properties = type.GetProperties();
            }


            foreach (var property in properties)
            {
                if (!property.CanRead || !property.CanWrite || property.GetCustomAttributes(typeof(NotMappedAttribute)).Any() || property.GetCustomAttributes(typeof(DbReadOnlyAttribute)).Any() ||
                    property.GetCustomAttributes(typeof(DomainEntityAttribute)).Any())
                    continue;
                result.Add(property.Name);
            }

            // "Id" is appended by name even when the base type has no Id property. GetProperties
            // adds the Id PropertyInfo only when BaseType.GetProperty finds one.
            if (inherited)
                result.Add("Id");

            return result.ToArray();
        }

        /// <summary>
        /// Same selection as GetPropertyNames but returns PropertyInfo objects, which
        /// GenerateCreateTableQueryForType needs to pick a SQL type for each column. The inherited
        /// Id is taken from the direct base type and appended last, keeping the column order in
        /// step with the name list.
        /// </summary>
        private static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            var inherited = IsInherit(type);
            var result = (inherited ? type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly) : type.GetProperties())
                .Where(p => {
                    return !(!p.CanRead || !p.CanWrite || p.GetCustomAttributes(typeof(NotMappedAttribute)).Any() ||
                                               p.GetCustomAttributes(typeof(DbReadOnlyAttribute)).Any() ||
                                               p.GetCustomAttributes(typeof(DomainEntityAttribute)).Any());
                })
                .ToList();

            if (inherited)
            {
                var idProperty = type.BaseType.GetProperty("Id");
                if (idProperty != null)
                    result.Add(idProperty);
            }

            return result;
        }

        /// <summary>
        /// Deletes the row with the entity's Id from one table: the table argument, or else the
        /// runtime type name. Only that table is touched; for a TablePerType entity the ancestor
        /// tables' rows are left in place.
        /// </summary>
        private void DeleteEntity(IHasId entity, string table = null, IDbTransaction transaction = null)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));


            table = table ?? entity.GetType().Name;

            var query = @"DELETE FROM {0} WHERE Id=@Id";

            query = String.Format(query, table);
            // Dapper binds @Id from the entity's Id property; the entity's other properties are
            // unused here.
            _connection.Execute(query, entity, transaction);
        }

        /// <summary>
        /// Entities that don't implement IHasId are ignored without error. Add and
        /// Edit are both treated as an upsert.
        /// </summary>
        public void DoOperation(DomainOperation domainOperation, Guid nodeId, IDbTransaction transaction = null)
        {
            if (domainOperation.DomainEntity is IHasId)
            {
                if (domainOperation.OperationType == EChangeType.Edit || domainOperation.OperationType == EChangeType.Add)
                {
                    // The table is chosen by the entity's runtime type, so a derived object passed
                    // here is saved to its own table (and, for TablePerType types, its ancestors'
                    // tables).
                    SaveEntity(domainOperation.DomainEntity as IHasId, nodeId, domainOperation.DomainEntity.GetType(), transaction);
                }
                else if (domainOperation.OperationType == EChangeType.Delete)
                {
                    DeleteEntity(domainOperation.DomainEntity as IHasId, transaction: transaction);
                }
                else
                {
                    // Any EChangeType other than Add, Edit or Delete ends up here and throws for
                    // IHasId entities.
                    throw new Exception("Не поддерживаемый тип операции: " + domainOperation.OperationType);
                }
            }
        }

        /// <summary>
        /// Batch counterpart of DoOperation for one table, chosen by the entity type argument
        /// rather than by each object's runtime type. Deletes run before saves. An id that is both
        /// deleted and saved in the same batch is therefore removed first and then re-inserted by
        /// the MERGE. Operations on entities that don't implement IHasId, and operation types other
        /// than Add, Edit or Delete, are dropped here without error.
        /// </summary>
        public void DoEntityOperations(Type entity, IEnumerable<Tuple<Guid, DomainOperation>> operations, IDbTransaction transaction = null)
        {
            var deletions = operations.Where(op => op.Item2.OperationType == EChangeType.Delete && op.Item2.DomainEntity is IHasId)
                .Select(op => ((IHasId)op.Item2.DomainEntity).Id).ToList();

            var saveOperations = operations.Where(op => (op.Item2.OperationType == EChangeType.Edit || op.Item2.OperationType == EChangeType.Add) && op.Item2.DomainEntity is IHasId)
                .Select(op => new Tuple<Guid, IHasId>(op.Item1, op.Item2.DomainEntity as IHasId)).Distinct().ToList();

            // The count checks keep empty batches from issuing any SQL. SaveEntities therefore
            // never receives an empty sequence from here, which keeps its BatchSize above zero.
            if (deletions.Count > 0)
                DeleteEntities(entity, deletions, transaction);

            if (saveOperations.Count > 0)
                SaveEntities(entity, saveOperations, transaction);
        }

        /// <summary>
        /// Bulk upsert of many rows into type's table. The steps are: drop and recreate a session
        /// temp table with nullable columns matching the entity, SqlBulkCopy all rows into it, then
        /// one MERGE on Id that updates existing rows and inserts new ones. For Node, HierarchyPath
        /// is rebuilt afterwards. Unlike SaveEntity there is no recursion into base types, so only
        /// the columns of type's own table are written. A local temp table lives only on this
        /// connection's session, so the same connection must carry every step.
        /// </summary>
        private void SaveEntities(Type type, IEnumerable<Tuple<Guid, IHasId>> operations, IDbTransaction transaction = null)
        {
            // NodePropertyTemplate items are converted to NodePropertyTemplateArch objects. Their
            // values are then read through the Arch type's PropertyInfos, while the column names
            // still come from NodePropertyTemplate. Each name must therefore exist on both types,
            // or GetProperty returns null for it.
            var typeForRead = type;
            
            if (type == typeof(NodePropertyTemplate))
            {
                operations = operations.Select(op => new Tuple<Guid, IHasId>(op.Item1, NodePropertyTemplateArch.Create(op.Item2 as NodePropertyTemplate)))
                    .ToList();
                typeForRead = typeof(NodePropertyTemplateArch);
            }

            var table = type.Name;
            // Local temp table name. Example: type Tag gives "#tempTag", which is visible only to
            // this connection's session.
            var tempTable = "#temp" + table;

            var propertyNames = GetPropertyNames(type).ToList();
            var propertyNamesWithoutSpecify = propertyNames.Except(new[] { nameof(IHasId.Id), nameof(IBaseEntity.CreationTime), nameof(IDbDependsNode<Guid>.NodeId) }).ToArray();
            // True when rows need a NodeId column that the type itself lacks. This is the same
            // rule SaveEntity uses, with Node itself also excluded. When it holds, the temp table
            // and the MERGE insert list each gain a trailing NodeId column, and the reader is told
            // through this flag to supply it.
            var noDependNodeSetNodeId = type != typeof(Node) && !propertyNames.Contains(nameof(IDbDependsNode<Guid>.NodeId)) && !type.IsSubclassOf(typeof(Node));


            _logger.DebugFormat("Сохранение {0} в количестве {1}", table, operations.Count());
            Stopwatch sw = Stopwatch.StartNew();

            // A temp table left by an earlier call on the same session would make CREATE TABLE
            // fail. OBJECT_ID with the tempdb.. prefix finds this session's copy, so the drop
            // affects only it.
            _connection.Execute(
                @"IF OBJECT_ID('tempdb.." + tempTable +
                @"', 'U') IS NOT NULL 
                    DROP TABLE " + tempTable + @"", transaction: transaction);
            _connection.Execute(GenerateCreateTableQueryForType(type, noDependNodeSetNodeId, tempTable), transaction: transaction);

            // Clamping happens before the reader pulls values, so DateTime.MinValue never reaches
            // the DATETIME2 temp column.
            operations.ForEach(op => NormalizeModel(op.Item2, op.Item2.GetType()));

            // SqlBulkCopy accepts only SqlConnection and SqlTransaction. The `as` cast passes null
            // when no transaction is given, and the direct cast throws when the connection is not
            // a SqlConnection. TableLock locks the temp table for the duration of the copy.
            using (var bulk = new SqlBulkCopy((SqlConnection)Connection, SqlBulkCopyOptions.TableLock, transaction as SqlTransaction))
            {
                bulk.DestinationTableName = tempTable;
                bulk.BulkCopyTimeout = 600;
                // One batch holds at most 5000 rows. Example: 1200 rows go in a single batch of
                // 1200; 12000 rows go as batches of 5000, 5000 and 2000. The 600-second timeout
                // applies to the whole copy.
                bulk.BatchSize = Math.Min(operations.Count(), 5000);
                // Reader columns follow propertyNames order, which matches the temp table built
                // from GetProperties. Columns map by position because no ColumnMappings are set.
                bulk.WriteToServer(new MwEntityReader(propertyNames.Select(pn => typeForRead.GetProperty(pn)).ToArray(), noDependNodeSetNodeId, operations.ToList()));
            }

            // The SET list is built before NodeId is appended below, so a matched row keeps its
            // NodeId, Id and CreationTime, and only new rows receive them.
            var updated = string.Join(", ", propertyNamesWithoutSpecify.Select(n => "Target." + n + " = Source." + n));
            if (noDependNodeSetNodeId)
                propertyNames.Add(nameof(IDbDependsNode<Guid>.NodeId));

            var columns = string.Join(", ", propertyNames);
            var columnsSource = string.Join(", ", propertyNames.Select(n => "Source." + n));

            // The MERGE matches on Id only. Target rows not present in the temp table are left
            // alone, since there is no WHEN NOT MATCHED BY SOURCE clause. WITH(TABLOCK) takes a
            // table lock on the target for the statement.
            _connection.Execute(
                @"MERGE " + table + @" WITH(TABLOCK) AS Target
                    USING " + tempTable + @" AS Source
                ON (Target.Id = Source.Id)
                WHEN MATCHED THEN
                UPDATE SET
                    " + updated + @"
                WHEN NOT MATCHED BY TARGET THEN 
                    INSERT (" + columns + @")
                    VALUES (" + columnsSource + @");", transaction: transaction, commandTimeout:600);

            // The MERGE copies columns but computes no paths, so node hierarchy paths are rebuilt
            // here from the nodes just saved.
            if (type == typeof(Node))
            {
                ChangeHierarchyPath(operations.Select(t => t.Item2 as Node).ToList(), transaction);
            }

            sw.Stop();
            _logger.DebugFormat("Сохранение {0} за {1} мс", table, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Deletes every row of type's table whose Id appears in ids, in one statement with a
        /// 600-second timeout. The table name is the type's simple name.
        /// </summary>
        private void DeleteEntities(Type type, IEnumerable<Guid> ids, IDbTransaction transaction = null)
        {
            _logger.DebugFormat("Удаление {0} в количестве {1}", type.Name, ids.Count());


            string query = @"DELETE FROM " + type.Name + WhereInCondition.GetWhereCondition(ids, "Id");
            _connection.Execute(query, transaction: transaction, commandTimeout:600);
        }

        /// <summary>
        /// Rebuilds HierarchyPath for a batch of saved nodes. The first node without a parent gets
        /// the path "HierId/". Every other node is then reached breadth-first from parents whose
        /// paths are already correct in the database. Example: batch R (root, HierId 1), A (parent
        /// R, HierId 5), B (parent A, HierId 7). R becomes "1/". A's parent R is not among the
        /// non-root nodes, so R is queued; A becomes "1/5/" and then B becomes "1/5/7/".
        /// </summary>
        private void ChangeHierarchyPath(IEnumerable<Node> nodes, IDbTransaction transaction = null)
        {

            var rootNode = nodes.FirstOrDefault(n => !n.ParentId.HasValue);

            

            // This runs before the walk so that a root in the same batch already has its path when
            // its children read it through the MERGE.
            if (rootNode != null)
            {
                _connection.Execute($@"UPDATE Node 
                        SET HierarchyPath = CAST(HierId AS NVARCHAR(200)) + '/'
                     WHERE Id = '{rootNode.Id}'", transaction: transaction);
            }
                

            var nonRootNodes = nodes.Where(n => n.ParentId.HasValue).ToList();

            var queue = new Queue<Guid>();
            // Parents outside the non-root set are the starting points: nodes outside the batch,
            // or the batch root. A parent is queued once per such child, so a parent with three
            // children in the batch is queued three times and its MERGE runs three times with the
            // same result.
            foreach (var node in nonRootNodes)
            {
                if (!nonRootNodes.Any(n => n.Id == node.ParentId.Value))
                    queue.Enqueue(node.ParentId.Value);
            }

            UpdateNodePathForRoots(queue, nonRootNodes, transaction);
        }

        /// <summary>
        /// Upserts each attribute of the node, keyed on SourceId and Name, one statement per item.
        /// UpdateTime is stored in UTC.
        /// </summary>
        public void AddAttributes(IEnumerable<AttributeItem> attributes, Guid nodeId, IDbTransaction transaction = null)
        {
            if (attributes == null)
                throw new ArgumentNullException(nameof(attributes));

            // The nodeId argument replaces any NodeId carried by the items. CreationTime is also
            // converted to UTC. A DateTime whose Kind is Unspecified is treated as local time by
            // ToUniversalTime.
            var attrs = attributes.Select(a => new { a.Id, CreationTime = a.CreationTime.ToUniversalTime(), NodeId = nodeId, SourceId = a.SourceId, Name = a.Name, StringVal = a.StringVal, UpdateTime = a.UpdateTime.ToUniversalTime() });

            foreach (var a in attrs)
            {
                // When a row with the same SourceId and Name exists, only StringVal and UpdateTime
                // change. Its Id, CreationTime and NodeId stay as first inserted. Each item is a
                // separate round trip with a 600-second timeout.
                _connection.Execute(@"
IF NOT EXISTS (SELECT * FROM AttributeItem WHERE SourceId=@SourceId AND Name=@Name)
    BEGIN
        INSERT INTO AttributeItem(Id, CreationTime, SourceId, NodeId, Name, UpdateTime, StringVal) 
        VALUES(@Id, @CreationTime, @SourceId, @NodeId, @Name, @UpdateTime, @StringVal)
    END
ELSE
    BEGIN
        UPDATE AttributeItem SET StringVal=@StringVal, UpdateTime = @UpdateTime
        WHERE SourceId = @SourceId AND Name = @Name
    END
", a, transaction, commandTimeout:600);
            }
        }

        /// <summary>
        /// Bulk upsert of property values keyed on PropertyId, in the same temp table plus
        /// SqlBulkCopy plus MERGE pattern as SaveEntities. Existing values are overwritten in every
        /// column. New values are inserted only when a NodeProperty with that id exists; values for
        /// unknown properties are dropped without error.
        /// </summary>
        public void SaveValues(IEnumerable<PropertyValue> values, IDbTransaction transaction = null)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));
            

            // Drops this session's leftover temp table so the CREATE below does not fail when the
            // method runs twice on one connection.
            _connection.Execute(@"IF OBJECT_ID('tempdb..#templValueTable', 'U') IS NOT NULL 
                    DROP TABLE #templValueTable", transaction:transaction);

            // PropertyId is the primary key, so two values with the same PropertyId in one call
            // make the bulk copy fail. The column order here must match the order in which
            // PropertyValueReader returns its fields, because the copy maps columns by position.
            _connection.Execute(@"
                CREATE TABLE #templValueTable(
                    PropertyId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
                    CreationTime DATETIME2 NOT NULL,
                    Quality INT NOT NULL,
                    UpdateTime DATETIME2, 
                    UserId UNIQUEIDENTIFIER NULL,
                    DataType INT NOT NULL,
                    DataValue VARBINARY(MAX) NULL);", transaction:transaction);

            // Both branches build the same copier. The direct cast throws InvalidCastException
            // when the transaction is not a SqlTransaction.
            var bulk = transaction == null ? new SqlBulkCopy((SqlConnection)Connection, SqlBulkCopyOptions.TableLock, null) :
                new SqlBulkCopy((SqlConnection)Connection, SqlBulkCopyOptions.TableLock, (SqlTransaction)transaction);

            using (bulk)
            {
                bulk.DestinationTableName = "#templValueTable";
                bulk.BulkCopyTimeout = 300;
                bulk.WriteToServer(new PropertyValueReader(values));
            }

            // The EXISTS test in the NOT MATCHED clause is what keeps values for nonexistent
            // properties out of PropertyValue. The statement timeout is 300 seconds.
            _connection.Execute(@"
                MERGE PropertyValue AS Target
                    USING #templValueTable AS Source 
                ON (Target.PropertyId = Source.PropertyId)
                WHEN MATCHED THEN
                UPDATE SET 
                    Target.CreationTime = Source.CreationTime,
                    Target.Quality = Source.Quality,
                    Target.UpdateTime = Source.UpdateTime,
                    Target.UserId = Source.UserId,
                    Target.DataType = Source.DataType,
                    Target.DataValue = Source.DataValue
                WHEN NOT MATCHED BY TARGET and (EXISTS (SELECT * FROM NodeProperty WHERE Id = Source.PropertyId)) THEN 
                    INSERT (PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue)
                    VALUES (Source.PropertyId, Source.CreationTime, Source.Quality, Source.UpdateTime, Source.UserId, Source.DataType, Source.DataValue);", transaction:transaction, commandTimeout:300);
        }

        /// <summary>
        /// Writes only DataValue and DataType of existing NodePropertyTemplate rows, one UPDATE per
        /// template. The Arch form supplies those two fields. Templates with no row are affected by
        /// nothing and nothing is inserted. A null sequence throws from Select.
        /// </summary>
        public void SaveTemplatedValues(IEnumerable<NodePropertyTemplate> propTemplates, IDbTransaction transaction = null)
        {
            var props = propTemplates.Select(pt => NodePropertyTemplateArch.Create(pt)).ToList();
            foreach (var pt in props)
            {
                _connection.Execute(@"UPDATE NodePropertyTemplate Set DataValue = @DataValue, DataType = @DataType WHERE Id = @Id", pt, transaction);
            }
        }

        // Загружает ноды по запросу (выборочно)
        public IEnumerable<Node> LoadNodes(ENodeContent subscribeType, IEnumerable<Guid> ids = null, IDbTransaction transaction = null)
        {
            // None returns null, not an empty sequence, so callers passing a content mask must
            // check for null.
            if (subscribeType == ENodeContent.None)
                return null;

            Stopwatch sw = Stopwatch.StartNew();

            // The same condition object filters every child query below. Node rows are filtered on
            // n.Id, child tables on their own NodeId column.
            var whereCondition = WhereInCondition.Create(ids);

            // The three bit columns are 1 when a row with the same Id exists in NodeTemplate,
            // FbTemplate or PresentationTemplate, and 0 otherwise. They flag template nodes
            // without loading template data.
            var nodesQuery = @"
                SELECT n.Id, n.CreationTime, n.DisplayName, n.Description, n.IconContent, n.ParentId, 
                    n.OriginalTemplateId, n.TemplateId, n.NoInherit, n.HierId, n.HierarchyPath,
                            cast((CASE WHEN nt.Id IS NULL THEN 0 ELSE 1 END) as bit) AS IsNodeTemplate, 
                            cast((CASE WHEN ft.Id IS NULL THEN 0 ELSE 1 END) as bit) AS IsFbTemplate, 
                            cast((CASE WHEN pt.Id IS NULL THEN 0 ELSE 1 END) as bit) AS IsPresTemplate
                FROM Node n
                LEFT JOIN NodeTemplate nt ON nt.Id = n.Id
                LEFT JOIN FbTemplate ft ON ft.Id = n.Id
                LEFT JOIN PresentationTemplate pt ON pt.Id = n.Id
            " + whereCondition.GetWhereCondition("n.Id");

            // Buffered, so all node rows are read before the next query runs on the same
            // connection.
            var nodes = _connection.Query<Node>(nodesQuery, null, transaction: transaction, buffered:true)
                .ToList();
            sw.Stop();
            _logger.DebugFormat("Загрузка нодов за {0} мс", sw.ElapsedMilliseconds);

            Stopwatch sw2 = Stopwatch.StartNew();
            // Properties, tags and attributes are always loaded. Tasks, presentations and ACLs are
            // loaded only when their ENodeContent flag is set, and otherwise replaced by empty
            // dictionaries. Every lookup below therefore works and every collection ends non-null.
            var propsDict = LoadProps(whereCondition, transaction);
            sw2.Stop();
            _logger.DebugFormat("Загрузка свойств за {0} мс", sw2.ElapsedMilliseconds);

            var tasksDict = subscribeType.HasFlag(ENodeContent.FunctionalBlock) ? LoadTasks(whereCondition, transaction) : new Dictionary<Guid, List<NodeTask>>();
            var presentationsDict = subscribeType.HasFlag(ENodeContent.Presentations) ? LoadPresentations(whereCondition, transaction) : new Dictionary<Guid, List<NodePresentation>>();
            
            Stopwatch sw3 = Stopwatch.StartNew();
            var tagsDict = LoadTags(whereCondition, transaction);
            sw3.Stop();
            _logger.DebugFormat("Загрузка тэгов за {0} мс", sw3.ElapsedMilliseconds);

            Stopwatch sw4 = Stopwatch.StartNew();
            var attrsDict = LoadAttributes(whereCondition, transaction);
            sw4.Stop();
            _logger.DebugFormat("Загрузка атрибутов за {0} мс", sw4.ElapsedMilliseconds);

            var aclsDict = subscribeType.HasFlag(ENodeContent.Security) ? LoadAcls(whereCondition, transaction) : new Dictionary<Guid, List<AccessControlRecord>>();


            // Tags, attributes and ACLs are grouped by SourceId, so one dictionary serves nodes,
            // properties, presentations and tasks alike: each object just looks up its own Id.
            foreach (var n in nodes)
            {
                n.Properties = propsDict.GetValueOrDefault(n.Id) ?? new List<NodeProperty>();
                foreach (var p in n.Properties)
                {
                    p.Tags = tagsDict.GetValueOrDefault(p.Id) ?? new List<Tag>();
                    p.Attributes = attrsDict.GetValueOrDefault(p.Id) ?? new List<AttributeItem>();
                    p.AccessControlList = aclsDict.GetValueOrDefault(p.Id) ?? new List<AccessControlRecord>();
                }

                n.Tags = tagsDict.GetValueOrDefault(n.Id) ?? new List<Tag>();
                n.Attributes = attrsDict.GetValueOrDefault(n.Id) ?? new List<AttributeItem>();
                n.AccessControlList = aclsDict.GetValueOrDefault(n.Id) ?? new List<AccessControlRecord>();
                n.Presentations = presentationsDict.GetValueOrDefault(n.Id) ?? new List<NodePresentation>();
                foreach (var pr in n.Presentations)
                {
                    pr.Tags = tagsDict.GetValueOrDefault(pr.Id) ?? new List<Tag>();
                    pr.Attributes = attrsDict.GetValueOrDefault(pr.Id) ?? new List<AttributeItem>();
                    pr.AccessControlList = aclsDict.GetValueOrDefault(pr.Id) ?? new List<AccessControlRecord>();

                    // pr.Properties is non-null because LoadPresentations assigns a list to every
                    // presentation. Presentation properties receive only attributes.
                    foreach (var prop in pr.Properties)
                    {
                        prop.Attributes = attrsDict.GetValueOrDefault(prop.Id) ?? new List<AttributeItem>();
                    }
                    
                }

                n.Tasks = tasksDict.GetValueOrDefault(n.Id) ?? new List<NodeTask>();
                foreach (var t in n.Tasks)
                {
                    t.Attributes = attrsDict.GetValueOrDefault(t.Id) ?? new List<AttributeItem>();
                }
            }
            return nodes;
        }

        // Загружает ноды в соответствии с иерархическим путем (заданным строкой)
        public IEnumerable<Node> LoadBranch(ENodeContent subscribeType, string hierarchyPath, IDbTransaction transaction = null)
        {
            // A null or empty path throws ArgumentNullException, which stops an empty prefix from
            // matching every node.
            if(String.IsNullOrEmpty(hierarchyPath))
                throw new ArgumentNullException(nameof(hierarchyPath));

            // Prefix match on the stored path. Example: "1/4/" matches "1/4/" itself and "1/4/9/"
            // but not "1/40/", because of the trailing slash. Passing "1/4" without the slash
            // would also match "1/40/".
            var query = "SELECT Id From Node WHERE HierarchyPath LIKE @HierarchyPath + '%'";
            var ids = _connection.Query<Guid>(query, new { HierarchyPath = hierarchyPath }, transaction, true);

            return LoadNodes(subscribeType, ids, transaction);
        }

        // Загружает ноды принадлежащие корням (сами корни тоже загружаются)
        public IEnumerable<Node> LoadBrancesByRoots(ENodeContent subscribeType, IEnumerable<Guid> roots, IDbTransaction transaction = null)
        {
            // Both null and an empty sequence throw ArgumentNullException.
            if (roots == null || !roots.Any())
                throw new ArgumentNullException(nameof(roots));

            var rootIds = LoadIdsByRoots(roots, transaction);

            return LoadNodes(subscribeType, rootIds, transaction);
        }

        /// <summary>
        /// Looks up each root's HierarchyPath, then returns every node whose path starts with one
        /// of them. Each root is included because its path is a prefix of itself. Root ids that
        /// match no node add no path. The paths are written into the SQL as quoted literals joined
        /// with OR.
        /// </summary>
        private IEnumerable<Guid> LoadIdsByRoots(IEnumerable<Guid> roots, IDbTransaction transaction = null)
        {
            var idsOrQuery = WhereInCondition.GetWhereCondition(roots, "Id");
            var query = @"SELECT HierarchyPath FROM Node" + idsOrQuery;
            var hPaths = _connection.Query<string>(query, null, transaction, true);

            query = @"SELECT Id FROM Node WHERE " + String.Join(" OR ", hPaths.Select(p => "HierarchyPath LIKE '" + p + "%'"));

            return _connection.Query<Guid>(query, null, transaction, true);
        }


        // Загружает ноды с соответствующими тэгами
        public IEnumerable<Node> LoadNodeByTags(NodeByTags nbt, IDbTransaction transaction = null)
        {
            string query;

            // Branch mode returns every node under a node that carries all requested tag names.
            // The other mode returns only the owners of the tags themselves.
            if (nbt.Branch)
            {
                // The inner GROUP BY SourceId, name leaves one row per owner and distinct tag
                // name. The outer HAVING keeps owners with as many distinct names as were
                // requested. Example: requested ["a","b"]; an owner tagged a, a, b gives rows
                // (a),(b), count 2, and matches; an owner tagged only a gives count 1 and does
                // not. A request with a repeated name such as ["a","a"] counts 2 but can reach
                // only 1 per owner, so nothing matches. The join on n.Id keeps only owners that
                // are nodes.
                var hierarchyPathQuery = String.Format(@"
                    SELECT DISTINCT n.HierarchyPath FROM Node n
                    INNER JOIN (
                        SELECT r.SourceId FROM 
                        (
                            SELECT SourceId FROM Tag 
                            {0}
                            GROUP BY SourceId, name
                        ) r
                        GROUP BY r.SourceId
                        HAVING COUNT(r.SourceId) = {1}
                    ) t ON t.SourceId = n.Id
                    ", WhereInCondition.GetWhereCondition(nbt.Tags, "Name"), nbt.Tags.Count());
                var hPaths = _connection.Query<string>(hierarchyPathQuery, null, transaction, true);

                // No tagged node means no path to expand, so an empty array is returned before the
                // OR query is built.
                if (!hPaths.Any())
                    return new Node[0];

                query = @"SELECT Id FROM Node WHERE " + String.Join(" OR ", hPaths.Select(h => "HierarchyPath LIKE ('" + h + "%')"));
            }
            else
            {
                // Without branch mode the ids are tag owners of any kind. LoadNodes then returns
                // only those that are node ids, because it filters Node on n.Id.
                query = String.Format(@"
                    SELECT DISTINCT r.SourceId FROM 
                    (
                    	SELECT SourceId FROM Tag 
                    	{0}
                    	GROUP BY SourceId, name
                    ) r
                    GROUP BY r.SourceId
                    HAVING COUNT(r.SourceId) = {1}", WhereInCondition.GetWhereCondition(nbt.Tags, "Name"), nbt.Tags.Count());
            }

            var queryWatch = Stopwatch.StartNew();
            var ids = _connection.Query<Guid>(query, null, transaction, true);
            queryWatch.Stop();
            _logger.DebugFormat("Загрузка id нодов за {0} мс", queryWatch.ElapsedMilliseconds);

            return LoadNodes(nbt.NodeContent, ids, transaction);
        }

        /// <summary>
        /// Loads the subtrees of all nodes whose TemplateId equals templateId, then keeps, from
        /// each node whose OriginalTemplateId equals templateId, that node plus the descendants
        /// that were re-templated. Returns null when no node has the TemplateId.
        /// </summary>
        public IEnumerable<Node> LoadBranchesByTemplateId(ENodeContent subscribeType, Guid templateId, IDbTransaction transaction = null)
        {
            var query = String.Format(@"SELECT HierarchyPath FROM Node n WHERE TemplateId='{0}'", templateId);
            var hPaths = _connection.Query<string>(query, null, transaction, true);

            if (!hPaths.Any())
                return null;

            // Each path becomes a prefix LIKE, so every descendant of every match is loaded, the
            // matches included.
            var idsOrQuery = String.Join(" OR ", hPaths.Select(h => "HierarchyPath LIKE ('" + h + "%')"));

            query = @"SELECT Id FROM Node WHERE " + idsOrQuery;

            var ids = _connection.Query<Guid>(query, null, transaction, true);

            var nodes = LoadNodes(subscribeType, ids, transaction);

            // Note that the filter here uses OriginalTemplateId while the first query used
            // TemplateId. Only loaded nodes whose original template is the requested one start a
            // hierarchy.
            var tmplNodes = nodes.Where(n => n.OriginalTemplateId == templateId).Select(n => NodeHierarchy.CreateHierarchy(nodes, n));

            var result = new List<Node>();
            
            // Все ноды, могут быть в виде дерева, а нам нужно найти только ноду-корень
            foreach (var node in tmplNodes)
            {
                foreach (var hNode in node.GetCollectionWrapper())
                {
                    // An entry is kept when it is the start node itself, or when it has both
                    // template ids and they differ. Other entries are not added, and their
                    // EnumerateChildren flag is cleared.
                    if (hNode.Source.Data.Id == node.Id || (hNode.Source.Data.TemplateId != null && hNode.Source.Data.OriginalTemplateId != null && hNode.Source.Data.TemplateId != hNode.Source.Data.OriginalTemplateId))
                    {
                        result.Add(hNode.Source.Data);
                    }
                    else
                    {
                        hNode.EnumerateChildren = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds CREATE TABLE text whose columns follow GetProperties order. Each column is
        /// nullable and typed by GetSqlTypeForType. With setNodeId, a trailing NodeId
        /// UNIQUEIDENTIFIER column is added. Example: Id Guid, Name string, Stamp DateTime and
        /// setNodeId give "CREATE TABLE #tempX(Id UNIQUEIDENTIFIER NULL, Name NVARCHAR(MAX) NULL,
        /// Stamp DATETIME2(7) NULL, NodeId UNIQUEIDENTIFIER NULL)".
        /// </summary>
        private static string GenerateCreateTableQueryForType(Type type, bool setNodeId = false, string tableName = null)
        {
            tableName = tableName ?? type.Name;
            var properties = GetProperties(type);
            var fieldsQuery = string.Join(", ", properties.Where(p => p.CanRead && p.CanWrite &&
                                                                  !p.GetCustomAttributes(typeof(NotMappedAttribute)).Any() &&
                                                                  !p.GetCustomAttributes(typeof(DbReadOnlyAttribute)).Any() &&
                                                                  !p.GetCustomAttributes(typeof(DomainEntityAttribute)).Any())
                .Select(p => p.Name + " " + GetSqlTypeForType(p.PropertyType) + " NULL"));

            var nodeIdField = setNodeId ? ", NodeId UNIQUEIDENTIFIER NULL" : String.Empty;

            return @"CREATE TABLE " + tableName +
                   @"(" + fieldsQuery + nodeIdField + @")"; ;
        }

        /// <summary>
        /// Maps a CLR property type to a SQL Server column type for the temp tables. Types not
        /// listed, including nullable enums (whose IsEnum is false), fall through to SQL_VARIANT.
        /// </summary>
        private static string GetSqlTypeForType(Type type)
        {
            // Enums are stored as INT, which works for enums whose values fit in 32 bits.
            if (type.IsEnum)
                return "INT";

            if (type == typeof(Guid) || type == typeof(Guid?))
                return "UNIQUEIDENTIFIER";
            if (type == typeof(int) || type == typeof(int?))
                return "INT";
            if (type == typeof(bool) || type == typeof(bool?))
                return "BIT";
            if (type == typeof(DateTime) || type == typeof(DateTime?))
                return "DATETIME2(7)";
            if (type == typeof(string))
                return "NVARCHAR(MAX)";
            if (type == typeof(long) || type == typeof(long?))
                return "BIGINT";
            if (type == typeof(byte[]))
                return "VARBINARY(MAX)";
            if (type == typeof(char) || type == typeof(char?))
                return "NVARCHAR(1)";
            if (type == typeof(decimal) || type == typeof(decimal?))
                return "DECIMAL(38,18)";
            if (type == typeof(float) || type == typeof(float?))
                return "FLOAT";
            if (type == typeof(double) || type == typeof(double?))
                return "FLOAT";
            if (type == typeof(short) || type == typeof(short?))
                return "SMALLINT";
            if (type == typeof(byte) || type == typeof(byte?))
                return "TINYINT";
            // uint goes to BIGINT because its range exceeds INT. Example: 4,000,000,000 is above
            // INT's maximum of 2,147,483,647.
            if (type == typeof(uint) || type == typeof(uint?))
                return "BIGINT";
            // ushort goes to INT because 65,535 is above SMALLINT's maximum of 32,767.
            if (type == typeof(ushort) || type == typeof(ushort?))
                return "INT";
            if (type == typeof(sbyte) || type == typeof(sbyte?))
                return "TINYINT";
            // ulong's maximum, 18,446,744,073,709,551,615, has 20 digits, so NUMERIC(20,0) holds
            // every value while BIGINT would not.
            if (type == typeof(ulong) || type == typeof(ulong?))
                return "NUMERIC(20,0)";

            return "SQL_VARIANT";
        }

        /// <summary>
        /// Collects the ids of the given objects plus their nested ids into one WhereInCondition.
        /// Task and task-template aliases are added, as are the properties of presentations and
        /// presentation templates. Null nested lists are skipped.
        /// </summary>
        private WhereInCondition AggregateIds(IEnumerable<IHasId> objs)
        {
            var ids = new List<Guid>();
            foreach (var obj in objs)
            {
                ids.Add(obj.Id);
                if (obj is NodeTask)
                {
                    var ta = obj as NodeTask;
                    if (ta.Aliases != null)
                    {
                        foreach (var alias in ta.Aliases)
                        {
                            ids.Add(alias.Id);
                        }
                    }
                }
                else if (obj is NodePresentation)
                {
                    var pr = obj as NodePresentation;
                    if (pr.Properties != null)
                    {
                        foreach (var prop in pr.Properties)
                        {
                            ids.Add(prop.Id);
                        }
                    }
                }
                else if (obj is NodeTaskTemplate)
                {
                    var ta = obj as NodeTaskTemplate;
                    if (ta.Aliases != null)
                    {
                        foreach (var alias in ta.Aliases)
                        {
                            ids.Add(alias.Id);
                        }
                    }
                }
                else if (obj is NodePresentationTemplate)
                {
                    var pr = obj as NodePresentationTemplate;
                    if (pr.PresentationProperties != null)
                    {
                        foreach (var prop in pr.PresentationProperties)
                        {
                            ids.Add(prop.Id);
                        }
                    }
                }
            }
            return WhereInCondition.Create(ids);
        }

        // Загружает только объекты-шаблоны
        public IEnumerable<NodeTemplate> LoadObjTemplate(IEnumerable<Guid> ids = null, IDbTransaction transaction = null)
        {
            // Builds one condition from the template ids and reuses it for every child query, each
            // filtered on its own NodeId column.
            var whereCondition = WhereInCondition.Create(ids);
            
            var ntQuery = @"SELECT n.*, nt.TemplatedIconContent, nt.IsHidden FROM NodeTemplate nt INNER JOIN Node n ON nt.Id=n.Id" + whereCondition.GetWhereCondition("nt.Id");

            // Buffered Dapper queries return a list, so the values assigned in the loops below
            // stay on the same objects that are returned. Each enumeration below walks the same
            // instances rather than re-running the query.
            var tmplNodes = _connection.Query<NodeTemplate>(ntQuery, null, transaction, true);

            // Returns null, not an empty sequence, when no template matches.
            if(!tmplNodes.Any())
                return null;

            var propsDict = LoadProps(whereCondition, transaction);
            var tasksDict = LoadTasks(whereCondition, transaction);
            var presentationsDict = LoadPresentations(whereCondition, transaction);
            var tagsDict = LoadTags(whereCondition, transaction);
            var aclsDict = LoadAcls(whereCondition, transaction);

            // Node Template Instances
            var tmplInstanceQuery = @"SELECT * FROM NodeTemplateInstance" + whereCondition.GetWhereCondition("NodeId");
            // Instances are fetched by NodeId, so all instances belonging to the loaded templates
            // arrive in one query. Their tree is then rebuilt in memory through ParentId.
            var nodeTmplInstances = _connection.Query<NodeTemplateInstance>(tmplInstanceQuery, null, transaction, true);



            var nodePropTmplDict = LoadTmplProps(whereCondition, transaction);
            var nodeTaskTmplsDict = LoadNodeTmplTasks(whereCondition, transaction);
            var tmplPresentations = LoadTmplPresentations(whereCondition, transaction);
            var tmplTags = LoadTmplTags(whereCondition, transaction);
            var tmplAcls = LoadTmplAcls(whereCondition, transaction);

            var attrTmplsDict = LoadTmplAttributes(whereCondition, transaction);
            var attrsDict = LoadAttributes(whereCondition, transaction);

            // Заполнение значений в Node Templates
            foreach (var node in tmplNodes)
            {
                // IsNodeTemplate is set directly because this query, unlike LoadNodes, does not
                // compute the flag columns.
                node.IsNodeTemplate = true;
                node.Properties = propsDict.GetValueOrDefault(node.Id) ?? new List<NodeProperty>();
                if (node.Properties != null)
                {
                    foreach (var p in node.Properties)
                    {
                        p.Tags = tagsDict.GetValueOrDefault(p.Id) ?? new List<Tag>();
                        p.Attributes = attrsDict.GetValueOrDefault(p.Id) ?? new List<AttributeItem>();
                        p.AccessControlList = aclsDict.GetValueOrDefault(p.Id) ?? new List<AccessControlRecord>();
                    }
                }

                node.Tags = tagsDict.GetValueOrDefault(node.Id) ?? new List<Tag>();
                node.Attributes = attrsDict.GetValueOrDefault(node.Id) ?? new List<AttributeItem>();
                node.AccessControlList = aclsDict.GetValueOrDefault(node.Id) ?? new List<AccessControlRecord>();
                node.Presentations = presentationsDict.GetValueOrDefault(node.Id) ?? new List<NodePresentation>();
                if (node.Presentations != null)
                {
                    foreach (var np in node.Presentations)
                    {
                        np.Tags = tagsDict.GetValueOrDefault(np.Id) ?? new List<Tag>();
                        np.Attributes = attrsDict.GetValueOrDefault(np.Id) ?? new List<AttributeItem>();
                        np.AccessControlList = aclsDict.GetValueOrDefault(np.Id) ?? new List<AccessControlRecord>();
                        if (np.Properties != null)
                        {
                            foreach (var pp in np.Properties)
                            {
                                // No empty-list fallback here, so a presentation property without
                                // attributes is left with null.
                                pp.Attributes = attrsDict.GetValueOrDefault(pp.Id);
                            }
                        }
                    }
                }

                node.Tasks = tasksDict.GetValueOrDefault(node.Id) ?? new List<NodeTask>();
                if (node.Tasks != null)
                {
                    foreach (var t in node.Tasks)
                    {
                        t.Attributes = attrsDict.GetValueOrDefault(t.Id) ?? new List<AttributeItem>();
                    }
                }

            }

            // Заполнение значений в Node Template Instances - Обязательно после заполнения Node Templates
            foreach (var node in tmplNodes.Cast<INodeTemplate>().Concat(nodeTmplInstances))
            {
                node.TagTemplates = tmplTags.GetValueOrDefault(node.Id) ?? new List<TagTemplate>();
                node.Attributes = attrsDict.GetValueOrDefault(node.Id) ?? new List<AttributeItem>();
                node.AttributeTemplates = attrTmplsDict.GetValueOrDefault(node.Id) ?? new List<AttributeTemplate>();

                if (node is NodeTemplateInstance)
                {
                    var instance = node as NodeTemplateInstance;
                    instance.AccessListTemplate = tmplAcls.GetValueOrDefault(node.Id) ?? new List<AccessControlRecordTemplate>();
                    instance.Children = nodeTmplInstances.Where(c => c.ParentId == node.Id).ToList();
                }
                else
                {
                    (node as NodeTemplate).Children = nodeTmplInstances.Where(c => c.ParentId == node.Id).ToList();
                }

                // The lists assigned above are never null, so the null checks that follow always
                // pass.
                node.PropertyTemplates = nodePropTmplDict.GetValueOrDefault(node.Id) ?? new List<NodePropertyTemplate>();
                if (node.PropertyTemplates != null)
                {
                    foreach (var prop in node.PropertyTemplates)
                    {
                        prop.TagTemplates = tmplTags.GetValueOrDefault(prop.Id) ?? new List<TagTemplate>();
                        prop.AccessListTemplate = tmplAcls.GetValueOrDefault(prop.Id) ?? new List<AccessControlRecordTemplate>();
                        prop.AttributeTemplates = attrTmplsDict.GetValueOrDefault(prop.Id) ?? new List<AttributeTemplate>();
                        prop.Attributes = attrsDict.GetValueOrDefault(prop.Id) ?? new List<AttributeItem>();
                    }
                }

                node.PresentationTemplates = tmplPresentations.GetValueOrDefault(node.Id) ?? new List<NodePresentationTemplate>();
                if (node.PresentationTemplates != null)
                {
                    foreach (var pr in node.PresentationTemplates)
                    {
                        pr.TagTemplates = tmplTags.GetValueOrDefault(pr.Id) ?? new List<TagTemplate>();
                        pr.AccessListTemplate = tmplAcls.GetValueOrDefault(pr.Id) ?? new List<AccessControlRecordTemplate>();
                        pr.Attributes = attrsDict.GetValueOrDefault(pr.Id) ?? new List<AttributeItem>();
                        pr.AttributeTemplates = attrTmplsDict.GetValueOrDefault(pr.Id) ?? new List<AttributeTemplate>();

                        if (pr.PresentationProperties != null)
                        {
                            foreach (var prop in pr.PresentationProperties)
                            {
                                prop.AttributeTemplates = attrTmplsDict.GetValueOrDefault(prop.Id) ?? new List<AttributeTemplate>();
                                prop.Attributes = attrsDict.GetValueOrDefault(prop.Id) ?? new List<AttributeItem>();
                            }
                        }
                    }
                }

                node.TaskTemplates = nodeTaskTmplsDict.GetValueOrDefault(node.Id) ?? new List<NodeTaskTemplate>();
                if (node.TaskTemplates != null)
                {
                    foreach (var t in node.TaskTemplates)
                    {
                        t.Attributes = attrsDict.GetValueOrDefault(t.Id) ?? new List<AttributeItem>();
                        t.AttributeTemplates = attrTmplsDict.GetValueOrDefault(t.Id) ?? new List<AttributeTemplate>();

                        if (t.Aliases != null)
                        {
                            foreach (var alias in t.Aliases)
                            {
                                alias.Attributes = attrsDict.GetValueOrDefault(alias.Id) ?? new List<AttributeItem>();
                            }
                        }
                    }
                }
            }
            
            return tmplNodes;
        }

        // Полная загрузка Node Templates Instances
        public IEnumerable<NodeTemplate> LoadObjTmplsByInstance(Guid tmplInstanceId, IDbTransaction transaction = null)
        {
            // Finds the distinct NodeTemplate ids that own an instance made from the given
            // template, then loads those templates in full. The id is written into the SQL as a
            // quoted literal. Returns null when nothing references the template.
            var parentsQuery = String.Format(@"
SELECT DISTINCT nt.Id FROM NodeTemplateInstance nti
    INNER JOIN NodeTemplate nt ON nti.ParentId=nt.Id
WHERE nti.OriginalTemplateId='{0}'
            ", tmplInstanceId);

            var nodeTmplIds = _connection.Query<Guid>(parentsQuery, null, transaction, true);

            if(nodeTmplIds.Any())
                return LoadObjTemplate(nodeTmplIds, transaction);
            
            return null;
        }
        
        // Полная загрузка Node Templates Tasks
        public IEnumerable<NodeTemplate> LoadObjTmplsByTask(Guid fbId, IDbTransaction transaction = null)
        {
            // Same approach for task templates: the owners of task templates whose
            // OriginalTemplateId is fbId. Returns null when there are none.
            var parentsQuery = String.Format(@"
SELECT DISTINCT nt.Id FROM NodeTaskTemplate ntt
    INNER JOIN NodeTemplate nt ON ntt.ParentId=nt.Id
WHERE ntt.OriginalTemplateId='{0}'
            ", fbId);

            var nodeTmplIds = _connection.Query<Guid>(parentsQuery, null, transaction, true);

            if (nodeTmplIds.Any())
                return LoadObjTemplate(nodeTmplIds, transaction);

            return null;
        }

        // Полная загрузка Fb Templates Instances
        public IEnumerable<FbTemplate> LoadFbTmplsByInstance(Guid fbId, IDbTransaction transaction = null)
        {
            // Returns the FB templates that contain an instance of fbId, found through
            // FbTemplateInstance.NodeId, or null when none do.
            var parentsQuery = String.Format(@"
SELECT DISTINCT NodeId FROM FbTemplateInstance
WHERE OriginalTemplateId='{0}'
", fbId);

            var fbTmplIds = _connection.Query<Guid>(parentsQuery, null, transaction, true);

            if (fbTmplIds.Any())
                return LoadFbTemplates(fbTmplIds, transaction);

            return null;
        }

        // Полная загрузка Node Templates Instances
        public IEnumerable<NodeTemplate> LoadObjTmplsByPres(Guid presId, IDbTransaction transaction = null)
        {
            // Owners of presentation templates derived from presId, loaded in full, or null when
            // there are none.
            var parentsQuery = String.Format(@"
SELECT DISTINCT nt.Id FROM NodePresentationTemplate npt
    INNER JOIN NodeTemplate nt ON npt.ParentId=nt.Id
WHERE npt.OriginalTemplateId='{0}'
", presId);

            var nodeTmplIds = _connection.Query<Guid>(parentsQuery, null, transaction, true);

            if (nodeTmplIds.Any())
                return LoadObjTemplate(nodeTmplIds, transaction);

            return null;
        }

        // Полная загрузка Fb Templates
        public IEnumerable<FbTemplate> LoadFbTemplates(IEnumerable<Guid> ids = null, IDbTransaction transaction = null)
        {
            // Same loading scheme as LoadObjTemplate but for FbTemplate rows. Every child query
            // uses the template ids as its NodeId filter.
            var whereCondition = WhereInCondition.Create(ids);

            var ntQuery = @"SELECT n.*, ft.SourceCode FROM FbTemplate ft INNER JOIN Node n ON ft.Id=n.Id" + whereCondition.GetWhereCondition("ft.Id");

            var fbNodes = _connection.Query<FbTemplate>(ntQuery, null, transaction, true);

            // Returns null when no FB template matches. The buffered result list is what the loops
            // below modify.
            if (!fbNodes.Any())
                return null;

            // Node Template Instances - блоки
            var tmplInstanceQuery = @"SELECT * FROM FbTemplateInstance" + whereCondition.GetWhereCondition("NodeId");
            var fbInstances = _connection.Query<FbTemplateInstance>(tmplInstanceQuery, null, transaction, true);

            var aliases = LoadTmplFbAlias(whereCondition, transaction);
            var tmplTags = LoadTmplTags(whereCondition, transaction);
            var aclsDict = LoadAcls(whereCondition, transaction);
            var attrTmplsDict = LoadTmplAttributes(whereCondition, transaction);
            var tagsDict = LoadTags(whereCondition, transaction);
            var attrsDict = LoadAttributes(whereCondition, transaction);
            var propsDict = LoadProps(whereCondition, transaction);
            var tasksDict = LoadTasks(whereCondition, transaction);
            var presDict = LoadPresentations(whereCondition, transaction);

            // Заполнение значений в Node Templates
            foreach (var node in fbNodes)
            {
                node.IsFbTemplate = true;

                node.Properties = propsDict.GetValueOrDefault(node.Id) ?? new List<NodeProperty>();
                if (node.Properties != null)
                {
                    foreach (var p in node.Properties)
                    {
                        p.Tags = tagsDict.GetValueOrDefault(p.Id) ?? new List<Tag>();
                        p.Attributes = attrsDict.GetValueOrDefault(p.Id) ?? new List<AttributeItem>();
                        p.AccessControlList = aclsDict.GetValueOrDefault(p.Id) ?? new List<AccessControlRecord>();
                    }
                }

                node.Tags = tagsDict.GetValueOrDefault(node.Id) ?? new List<Tag>();
                node.Attributes = attrsDict.GetValueOrDefault(node.Id) ?? new List<AttributeItem>();
                node.AccessControlList = aclsDict.GetValueOrDefault(node.Id) ?? new List<AccessControlRecord>();
                node.Presentations = presDict.GetValueOrDefault(node.Id) ?? new List<NodePresentation>();
                if (node.Presentations != null)
                {
                    foreach (var np in node.Presentations)
                    {
                        np.Tags = tagsDict.GetValueOrDefault(np.Id) ?? new List<Tag>();
                        np.Attributes = attrsDict.GetValueOrDefault(np.Id) ?? new List<AttributeItem>();
                        np.AccessControlList = aclsDict.GetValueOrDefault(np.Id) ?? new List<AccessControlRecord>();
                        if (np.Properties != null)
                        {
                            foreach (var pp in np.Properties)
                            {
                                pp.Attributes = attrsDict.GetValueOrDefault(pp.Id) ?? new List<AttributeItem>();
                            }
                        }
                    }
                }

                // No fallback here: a template without tasks gets null Tasks, which is why the
                // next line checks for null.
                node.Tasks = tasksDict.GetValueOrDefault(node.Id);
                if (node.Tasks != null)
                {
                    foreach (var t in node.Tasks)
                    {
                        t.Attributes = attrsDict.GetValueOrDefault(t.Id) ?? new List<AttributeItem>();
                    }
                }

                node.AttributeTemplates = attrTmplsDict.GetValueOrDefault(node.Id) ?? new List<AttributeTemplate>();
                node.TagTemplates = tmplTags.GetValueOrDefault(node.Id) ?? new List<TagTemplate>();
            }

            // Заполнение значений в Node Template Instances - Обязательно после заполнения Node Templates
            foreach (var fbTemplate in fbNodes.Cast<IFbTemplate>().Concat(fbInstances))
            {
                fbTemplate.Attributes = attrsDict.GetValueOrDefault(fbTemplate.Id) ?? new List<AttributeItem>();
                fbTemplate.InnerBlocks = fbInstances.Where(c => c.ParentId == fbTemplate.Id).ToList();

                fbTemplate.Attributes = attrsDict.GetValueOrDefault(fbTemplate.Id) ?? new List<AttributeItem>();
                if (fbTemplate is FbTemplateInstance)
                {
                    (fbTemplate as FbTemplateInstance).AttributeTemplates = attrTmplsDict.GetValueOrDefault(fbTemplate.Id) ?? new List<AttributeTemplate>();
                }

                fbTemplate.Aliases = aliases.GetValueOrDefault(fbTemplate.Id) ?? new List<FbAliasTemplate>();
                if (fbTemplate.Aliases != null)
                {
                    foreach (var al in fbTemplate.Aliases)
                    {
                        al.Attributes = attrsDict.GetValueOrDefault(al.Id) ?? new List<AttributeItem>();
                    }
                }
            }

            return fbNodes;
        }

        /// <summary>
        /// Filters FbAliasTemplate rows on NodeId but groups them by ParentId, so each template or
        /// instance finds its own aliases by Id.
        /// </summary>
        private Dictionary<Guid, List<FbAliasTemplate>> LoadTmplFbAlias(WhereInCondition whereCondition, IDbTransaction transaction = null)
        {
            var aliasesQuery = @"SELECT * FROM FbAliasTemplate " + whereCondition.GetWhereCondition("NodeId");

            var aliases = new Dictionary<Guid, List<FbAliasTemplate>>();
            foreach (var alias in _connection.Query<FbAliasTemplate>(aliasesQuery, null, transaction, true))
            {
                aliases.AddOrUpdateCollection(alias.ParentId, alias);
            }

            return aliases;
        }

        // Полная загрузка Templates Presentation
        public IEnumerable<PresentationTemplate> LoadPresTemplates(IEnumerable<Guid> ids = null, IDbTransaction transaction = null)
        {
            // Presentation template ids drive most lookups. Attributes and attribute templates use
            // a wider condition (whereAttrs, built below) that also covers the ids of the
            // templates' presentation property templates.
            var whereCondition = WhereInCondition.Create(ids);
            var prQuery = @"SELECT n.*, ft.Content FROM PresentationTemplate ft INNER JOIN Node n ON ft.Id=n.Id" + whereCondition.GetWhereCondition("ft.Id");

            var presNodes = _connection.Query<PresentationTemplate>(prQuery, null, transaction, true).ToList();

            // Returns null when nothing matches. The ToList keeps the assignments below on the
            // returned objects.
            if (!presNodes.Any())
                return null;
            var presPropTmpls = LoadTmplPresProps(whereCondition, transaction);

            // Template ids followed by the ids of every loaded presentation property template.
            // Attribute rows whose NodeId is a property template id are then fetched as well.
            var allIds = presNodes.Select(t => t.Id).Concat(presPropTmpls.Values.SelectMany(v => v).Select(v => v.Id));
            
            
            var whereAttrs = WhereInCondition.Create(allIds);

            var tagsDict = LoadTags(whereCondition, transaction);
            var tmplTags = LoadTmplTags(whereCondition, transaction);
            var aclsDict = LoadAcls(whereCondition, transaction);
            var attrTmplsDict = LoadTmplAttributes(whereAttrs, transaction);
            var attrsDict = LoadAttributes(whereAttrs, transaction);
            var propsDict = LoadProps(whereCondition, transaction);
            var tasksDict = LoadTasks(whereCondition, transaction);
            var presDict = LoadPresentations(whereCondition, transaction);

            foreach (var t in presNodes)
            {
                t.IsPresTemplate = true;

                t.Tags = tagsDict.GetValueOrDefault(t.Id) ?? new List<Tag>();
                t.Attributes = attrsDict.GetValueOrDefault(t.Id) ?? new List<AttributeItem>();
                t.AccessControlList = aclsDict.GetValueOrDefault(t.Id) ?? new List<AccessControlRecord>();
                t.Presentations = presDict.GetValueOrDefault(t.Id) ?? new List<NodePresentation>();
                t.Tasks = tasksDict.GetValueOrDefault(t.Id) ?? new List<NodeTask>();

                t.AttributeTemplates = attrTmplsDict.GetValueOrDefault(t.Id) ?? new List<AttributeTemplate>();
                t.TagTemplates = tmplTags.GetValueOrDefault(t.Id) ?? new List<TagTemplate>();
                t.Properties = propsDict.GetValueOrDefault(t.Id) ?? new List<NodeProperty>();
                
                t.PresentationProperties = presPropTmpls.GetValueOrDefault(t.Id) ?? new List<PresentationPropertyTemplate>();
                
                if (t.PresentationProperties != null)
                {
                    foreach (var pp in t.PresentationProperties)
                    {
                        pp.AttributeTemplates = attrTmplsDict.GetValueOrDefault(pp.Id) ?? new List<AttributeTemplate>();
                        pp.Attributes = attrsDict.GetValueOrDefault(pp.Id) ?? new List<AttributeItem>();
                    }
                }
            }

            return presNodes;
        }

        private Dictionary<Guid, List<PresentationPropertyTemplate>> LoadTmplPresProps(WhereInCondition whereCondition, IDbTransaction transaction = null)
        {
            // Property templates are filtered and grouped by ParentId, which matches the owning
            // presentation template's Id.
            var propsQuery = @"SELECT * FROM PresentationPropertyTemplate " + whereCondition.GetWhereCondition("ParentId");

            var props = new Dictionary<Guid, List<PresentationPropertyTemplate>>();
            foreach (var prop in _connection.Query<PresentationPropertyTemplate>(propsQuery, null, transaction, true))
            {
                props.AddOrUpdateCollection(prop.ParentId, prop);
            }
            return props;
        }
        
        /// <summary>
        /// Loads the properties of the given nodes together with their current value. The LEFT JOIN
        /// keeps properties that have no value row. np.Id is selected a second time, just before
        /// the value columns, because the split is on a column named Id: everything from that
        /// second Id onward maps to ArchiveValue. The result is grouped by NodeId.
        /// </summary>
        private Dictionary<Guid, List<NodeProperty>> LoadProps(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            // Загрузка свойств нодов
            var propsQuery = @"SELECT np.Id, np.CreationTime, np.DisplayName, np.Description, 
                                    np.DataType, np.IsArchive, np.IsHidden, np.NodeId, 
                                    np.TemplateId, np.NoInherit, np.Id, pv.PropertyId, pv.CreationTime, 
                                    pv.Quality, pv.UpdateTime, pv.UserId, pv.DataType, pv.DataValue 
                                 FROM NodeProperty np 
                                    LEFT JOIN PropertyValue pv ON np.Id = pv.PropertyId " + nodeIdCondition.GetWhereCondition("np.NodeId");

            return _connection.Query<NodeProperty, ArchiveValue, NodeProperty>(propsQuery,
                    (np, pv) => {
                        // The split column is np.Id, which is never null, so Dapper still builds
                        // an ArchiveValue when no value row joined. Its PropertyId is then empty,
                        // and this check keeps such empty values off the property.
                        if (pv != null && pv.PropertyId != Guid.Empty)
                        {
                            np.Value = pv.ToPropertyValue();
                        }

                        return np;
                    }, null, transaction, true, "Id", commandTimeout:300)
                .GroupBy(np => np.NodeId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Loads tasks for the given nodes and attaches their aliases, then groups the tasks by
        /// NodeId. The alias query is skipped when no task was found.
        /// </summary>
        private Dictionary<Guid, List<NodeTask>> LoadTasks(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            var tasksQueryWatch = Stopwatch.StartNew();
            // Загрузка задач нодов
            var tasksQueryString = @"SELECT Id, CreationTime, DisplayName, Description, DllContent, 
                    AlwaysRun, RunAtEdit, NodeId, TemplateId, OriginalTemplateId 
                FROM NodeTask" + nodeIdCondition.GetWhereCondition("NodeId");

            var tasksList = _connection.Query<NodeTask>(tasksQueryString, null, transaction, true, commandTimeout:300).ToList();
            
            tasksQueryWatch.Stop();
            _logger.DebugFormat("Запрос задач за {0} мс", tasksQueryWatch.ElapsedMilliseconds);

            Dictionary<Guid, List<TaskAlias>> aliases = null;
            if (tasksList.Count > 0)
            {
                var aliasesQueryWatch = Stopwatch.StartNew();
                var aliasesQueryString = @"SELECT Id, CreationTime, DisplayName, DataType, DefaultValue, IsInput, 
                        IsTemplatedLink, NodeTaskId, NodeId, TemplateId, NetVarNames, 
                        NameInternal, PropertyId 
                    FROM TaskAlias" + nodeIdCondition.GetWhereCondition("NodeId");

                // Aliases are filtered by the same NodeId condition and grouped by NodeTaskId, so
                // each task looks up its own aliases by Id.
                aliases = _connection.Query<TaskAlias>(aliasesQueryString, null, transaction, true, commandTimeout:300).GroupBy(ta => ta.NodeTaskId).ToDictionary(g => g.Key, g => g.ToList());
                aliasesQueryWatch.Stop();
                _logger.DebugFormat("Загрузка ног задач за {0} мс", aliasesQueryWatch.ElapsedMilliseconds);
            }
            else
            {
                aliases = new Dictionary<Guid, List<TaskAlias>>();
            }

            var tasks = new Dictionary<Guid, List<NodeTask>>();
            
            // Each task gets its aliases or an empty list before it is added under its NodeId.
            tasksList.ForEach(nt =>
            {
                nt.Aliases = aliases.GetValueOrDefault(nt.Id) ?? new List<TaskAlias>();
                tasks.AddOrUpdateCollection(nt.NodeId, nt);
            });

            return tasks;
        }
        
        /// <summary>
        /// Loads presentations for the given nodes, attaches their properties grouped by
        /// PresentationId, and returns the presentations grouped by NodeId. The property query runs
        /// only when presentations were found.
        /// </summary>
        private Dictionary<Guid, List<NodePresentation>> LoadPresentations(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            var prsQueryWatch = Stopwatch.StartNew();
            // Загрузка нодов представлений
            var presQueryString = @"SELECT Id, CreationTime, DisplayName, Description, Content, IsDefault, IsHidden, 
                    PresOrder, NodeId, TemplateId, OriginalTemplateId, NoInherit 
                FROM NodePresentation" + nodeIdCondition.GetWhereCondition("NodeId");

            var presentations = _connection.Query<NodePresentation>(presQueryString, null, transaction, true, commandTimeout:300).ToList();

            
            prsQueryWatch.Stop();
            _logger.DebugFormat("Запрос представлений за {0} мс", prsQueryWatch.ElapsedMilliseconds);

            Dictionary<Guid, List<PresentationProperty>> props = null;
            if (presentations.Count > 0)
            {
                var prsPropsQueryWatch = Stopwatch.StartNew();
                // Загрузка свойств представлений
                var propsQueryString = @"SELECT Id, CreationTime, Name, Description, TemplateId, PresentationId, NodeId, 
                            AliasObjectName, LinkedNodeId, NodePresentationId, NodePropertyId, PropType, 
                            PropArchType, IsTemplatedLink 
                        FROM PresentationProperty" + nodeIdCondition.GetWhereCondition("NodeId");

                props = _connection.Query<PresentationProperty>(propsQueryString, null, transaction, true, commandTimeout:300).GroupBy(pp => pp.PresentationId).ToDictionary(pp => pp.Key, pp => pp.ToList());
           
                prsPropsQueryWatch.Stop();
                _logger.DebugFormat("Загрузка ног представлений за {0} мс", prsPropsQueryWatch.ElapsedMilliseconds);
            } else
            {
                props = new Dictionary<Guid, List<PresentationProperty>>();
            }

            var result = new Dictionary<Guid, List<NodePresentation>>();
            
            presentations.ForEach(pr =>
            {
                pr.Properties = props.GetValueOrDefault(pr.Id) ?? new List<PresentationProperty>();
                result.AddOrUpdateCollection(pr.NodeId, pr);
            });


            return result;
        }

        /// <summary>
        /// Filtered by NodeId but grouped by SourceId, so a node's own ACL and the ACLs of its
        /// properties and presentations each sit under their owner's Id.
        /// </summary>
        private Dictionary<Guid, List<AccessControlRecord>> LoadAcls(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            // Загрузка ACL
            var aclsQueryString = @"SELECT Id, CreationTime, SourceId, NodeId, 
                            Allowed, Denied, GroupId, TemplateId 
                         FROM AccessControlRecord " + nodeIdCondition.GetWhereCondition("NodeId");

            return _connection.Query<AccessControlRecord>(aclsQueryString, null, transaction, true, commandTimeout:300)
                .GroupBy(t => t.SourceId).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Tags filtered by NodeId and grouped by SourceId, like the ACLs and attributes, so
        /// callers look up every owner by its own Id.
        /// </summary>
        private Dictionary<Guid, List<Tag>> LoadTags(WhereInCondition idCondition, IDbTransaction transaction = null)
        {
            var tagsQuery = @"SELECT Id, CreationTime, SourceId, 
                                NodeId, Name, IsSystem, TemplateId 
                          FROM Tag" + idCondition.GetWhereCondition("NodeId");

                    return _connection.Query<Tag>(tagsQuery, null, transaction, true, commandTimeout:300)
                        .GroupBy(t => t.SourceId).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Grouped by SourceId, like tags. The 400-second timeout is longer than the 300 seconds
        /// used by the other loaders.
        /// </summary>
        private Dictionary<Guid, List<AttributeItem>> LoadAttributes(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            // Загрузка атрибутов нод
            var attrsQueryString = @"SELECT Id, CreationTime, SourceId, NodeId, Name, 
                                StringVal, UpdateTime, TemplateId 
                             FROM AttributeItem" + nodeIdCondition.GetWhereCondition("NodeId");

            return _connection.Query<AttributeItem>(attrsQueryString, null, transaction, true, commandTimeout:400)
                .GroupBy(t => t.SourceId).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Rows are read as NodePropertyTemplateArch, converted through ToModel and grouped by
        /// ParentId, the reverse of the Arch conversion used when saving.
        /// </summary>
        private Dictionary<Guid, List<NodePropertyTemplate>> LoadTmplProps(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            // Загрузка свойств шаблонов
            var propTmplsQueryString = @"SELECT * FROM NodePropertyTemplate " + nodeIdCondition.GetWhereCondition("NodeId");

            var templatesQuery = _connection.Query<NodePropertyTemplateArch>(propTmplsQueryString, null, transaction, true);

            var ptmpls = new Dictionary<Guid, List<NodePropertyTemplate>>();
            foreach (var query in templatesQuery)
            {
                ptmpls.AddOrUpdateCollection(query.ParentId, query.ToModel());
            }

            return ptmpls;
        }

        /// <summary>
        /// Aliases are loaded first so each task can receive them while the task rows stream in.
        /// Tasks are grouped by ParentId.
        /// </summary>
        private Dictionary<Guid, List<NodeTaskTemplate>> LoadNodeTmplTasks(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            // Загрузка задач шаблонов
            var nodeTmplTasksQuery = @"SELECT * FROM NodeTaskTemplate nt " + nodeIdCondition.GetWhereCondition("NodeId");

            var nodeTmplTaskAliases = LoadNodeTmplTasksAlias(nodeIdCondition, transaction);

            var nodeTmplTasks = new Dictionary<Guid, List<NodeTaskTemplate>>();
            foreach (var task in _connection.Query<NodeTaskTemplate>(nodeTmplTasksQuery, null, transaction, true))
            {
                task.Aliases = nodeTmplTaskAliases.GetValueOrDefault(task.Id) ?? new List<NodeTaskAliasTemplate>();
                nodeTmplTasks.AddOrUpdateCollection(task.ParentId, task);
            }
            return nodeTmplTasks;
        }

        /// <summary>
        /// Task alias templates filtered by NodeId and grouped by NodeTaskId to match each task
        /// template's Id.
        /// </summary>
        private Dictionary<Guid, List<NodeTaskAliasTemplate>> LoadNodeTmplTasksAlias(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            // Загрузка ног задач шаблонов
            var nodeTmplTaskAliasQueryString = @"SELECT * FROM NodeTaskAliasTemplate " + nodeIdCondition.GetWhereCondition("NodeId");

            var aliasesDict = new Dictionary<Guid, List<NodeTaskAliasTemplate>>();
            foreach (var alias in _connection.Query<NodeTaskAliasTemplate>(nodeTmplTaskAliasQueryString, null, transaction, true))
            {
                aliasesDict.AddOrUpdateCollection(alias.NodeTaskId, alias);
            }

            return aliasesDict;
        }

        /// <summary>
        /// Presentation property templates are loaded first and attached by presentation template
        /// Id. The presentations are then grouped by ParentId.
        /// </summary>
        private Dictionary<Guid, List<NodePresentationTemplate>> LoadTmplPresentations(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            // Загрузка представлений шаблонов
            var nodeTmplPresentationQuery = @"SELECT * FROM NodePresentationTemplate " + nodeIdCondition.GetWhereCondition("NodeId");

            var nodeTmplPresDict = new Dictionary<Guid, List<NodePresentationTemplate>>();
            var nodeTmplPresProps = LoadTmplNodePresProps(nodeIdCondition, transaction);

            foreach (var pt in _connection.Query<NodePresentationTemplate>(nodeTmplPresentationQuery, null, transaction, true))
            {
                pt.PresentationProperties = nodeTmplPresProps.GetValueOrDefault(pt.Id) ?? new List<NodePresentationPropertyTemplate>();
                nodeTmplPresDict.AddOrUpdateCollection(pt.ParentId, pt);
            }
            return nodeTmplPresDict;
        }

        /// <summary>
        /// Filtered by NodeId and grouped by NodePresentationTemplateId.
        /// </summary>
        private Dictionary<Guid, List<NodePresentationPropertyTemplate>> LoadTmplNodePresProps(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            var presPropsTmpl = new Dictionary<Guid, List<NodePresentationPropertyTemplate>>();

            // Загрузка ног представлений шаблонов
            var nodeTmplPresPropQuery = @"SELECT * FROM NodePresentationPropertyTemplate " + nodeIdCondition.GetWhereCondition("NodeId");

            foreach (var pp in _connection.Query<NodePresentationPropertyTemplate>(nodeTmplPresPropQuery, null, transaction, true))
            {
                presPropsTmpl.AddOrUpdateCollection(pp.NodePresentationTemplateId, pp);
            }
            return presPropsTmpl;
        }

        /// <summary>
        /// ACL templates filtered by NodeId and grouped by SourceId.
        /// </summary>
        private Dictionary<Guid, List<AccessControlRecordTemplate>> LoadTmplAcls(WhereInCondition nodeIdCondition, IDbTransaction transaction = null)
        {
            // Загрузка ACL
            var aclsQueryString = @"SELECT * FROM AccessControlRecordTemplate" + nodeIdCondition.GetWhereCondition("NodeId");

            return _connection.Query<AccessControlRecordTemplate>(aclsQueryString, null, transaction, true)
                .GroupBy(t => t.SourceId).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Tag templates filtered by NodeId and grouped by SourceId.
        /// </summary>
        private Dictionary<Guid, List<TagTemplate>> LoadTmplTags(WhereInCondition idCondition, IDbTransaction transaction = null)
        {
            var tagsQuery = @"SELECT * FROM TagTemplate tag" + idCondition.GetWhereCondition("NodeId");

            return _connection.Query<TagTemplate>(tagsQuery, null, transaction, true)
                .GroupBy(t => t.SourceId).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Attribute templates grouped by SourceId. LoadPresTemplates passes a condition covering
        /// property template ids as well as template ids.
        /// </summary>
        private Dictionary<Guid, List<AttributeTemplate>> LoadTmplAttributes(WhereInCondition idCondition, IDbTransaction transaction = null)
        {
            var attrsQuery = @"SELECT * FROM AttributeTemplate" + idCondition.GetWhereCondition("NodeId");

            return _connection.Query<AttributeTemplate>(attrsQuery, null, transaction, true)
                .GroupBy(t => t.SourceId).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// True when the Node table has at least one row. The transaction argument is passed as
        /// null.
        /// </summary>
        public bool HasEntity()
        {
            var resultsQuery = "SELECT TOP 1 Id FROM Node";

            var result = _connection.Query<Guid>(resultsQuery, (object)null, null, true);

            return result.Any();
        }

        public bool IsOpen()
        {
            // Any state other than Broken or Closed counts as open, including Connecting,
            // Executing and Fetching.
            return _connection.State != ConnectionState.Broken && _connection.State != ConnectionState.Closed;
        }

        public void Dispose()
        {
            // Close followed by Dispose; after this the repository cannot run further commands.
            _connection.Close();
            _connection.Dispose();
        }

        private static bool IsInherit(Type type)
        {
            // Looked up with inherit true, so a subclass of a type carrying TablePerTypeAttribute
            // counts as table-per-type too.
            return type.GetCustomAttributes(typeof(TablePerTypeAttribute), true).Any();
        }

        private static Type GetAncestor(Type type)
        {
            // The direct base class is the next table up in the table-per-type chain used by
            // SaveEntity.
            return type.BaseType;
        }

        /// <summary>
        /// Breadth-first rebuild of HierarchyPath for the given nodes, starting from parent ids
        /// whose paths are already right. For each dequeued parent, a MERGE sets each child in
        /// nodes to the parent's stored path plus the child's HierId plus a slash. Children that
        /// themselves have children in nodes are queued, so a parent is always updated before its
        /// children read its path. Example: parent P has path "1/", A (HierId 5) is under P, and B
        /// (HierId 7) is under A. P gives A "1/5/", and A is queued and gives B "1/5/7/".
        /// </summary>
        public void UpdateNodePathForRoots(IEnumerable<Guid> roots, IEnumerable<Node> nodes, IDbTransaction transaction = null)
        {
            var queue = new Queue<Guid>(roots);

            // Quoted id list that limits each MERGE to the nodes passed in, so children of the
            // same parent that were not in the batch keep their paths.
            var nonRootIdsQuery = String.Join(", ", nodes.Select(n => $"'{n.Id}'"));

            while (queue.Count != 0)
            {
                var pid = queue.Dequeue();

                // The MERGE joins Node to itself: Source is the parent row (its Id equals the
                // child's ParentId and the dequeued id), and Target is each child in the id list.
                Connection.Execute(String.Format(@"MERGE Node as Target
	                    USING Node as Source
                      ON (Target.ParentId = Source.Id AND Target.ParentId = '{0}' AND Target.Id IN ({1}))
                      WHEN MATCHED THEN
                        UPDATE SET
	                        Target.HierarchyPath = Source.HierarchyPath + CAST(Target.HierId AS NVARCHAR(200)) + '/'; ", pid, nonRootIdsQuery), transaction: transaction);

                // Only children that have children of their own in nodes are queued. Leaves were
                // already updated by the MERGE above and need no further step.
                foreach (var n in nodes.Where(n => n.ParentId == pid))
                {
                    if (nodes.Any(nd => nd.ParentId == n.Id))
                    {
                        queue.Enqueue(n.Id);
                    }
                }
            }
        }
    }
}
