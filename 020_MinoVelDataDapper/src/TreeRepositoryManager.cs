/*
 * Defines a SQL Server schema for a tree of nodes, with their properties, tasks, presentations and
 * templates plus attached attributes, access records and tags, and hands out TreeRepository
 * objects over a given connection. The constructor passes its settings to
 * DapperRepositoryManagerBase. GetTablesCreationQueries returns the whole DDL script as one
 * string, and GetRepositoryInternal wraps a connection; both can be reached only from that base.
 * In the script, INSERT and DELETE triggers keep Id-only marker tables in step with the tables
 * that own attributes, access records and tags. NodeTemplate, FbTemplate and PresentationTemplate
 * reuse a Node Id as their key, so the Node row has to be inserted before the template row.
 */
using System.Data;
using System.Data.SqlClient;
using MinoVel.Core.Data;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// The class has no fields of its own; everything it is built with goes to the base type. The
    /// seven nonclustered indexes in the script are keyed on NodeId and INCLUDE every other non-key
    /// column of their tables. Id, as the clustered primary key, is carried in any nonclustered
    /// index anyway. So a query that selects every column of AttributeItem, NodePresentation,
    /// NodeProperty, NodeTask, PresentationProperty, Tag or TaskAlias and filters by NodeId can be
    /// answered from the index alone. A column added to one of these tables is not covered until it
    /// is also added to the matching INCLUDE list.
    /// </summary>
    public sealed class TreeRepositoryManager : DapperRepositoryManagerBase<ITreeRepository>
    {
        /// <summary>
        /// Forwards connectionString and canCreateDb to the base unchanged and unchecked. It fixes
        /// the server type to SqlServer because the returned script is T-SQL throughout:
        /// UNIQUEIDENTIFIER, DATETIME2, IDENTITY, INCLUDE indexes, triggers, GO separators, and
        /// index statements naming the dbo schema and the PRIMARY filegroup. Node.HierId is
        /// IDENTITY(1,1), so the server numbers it from 1 upward in insert order, and an INSERT
        /// into Node must leave HierId out of its column list. The script holds only CREATE
        /// statements with no existence checks, so against a database that already has these
        /// tables, the first CREATE TABLE raises an error instead of skipping anything.
        /// </summary>
        public TreeRepositoryManager(string connectionString, bool canCreateDb)
            : base(connectionString, DatabaseServerType.SqlServer, canCreateDb)
        {
        }

        /// <summary>
        /// Returns one T-SQL script that builds the whole schema; it reads no state, so every call
        /// yields the same text. Owned records are stored generically. AttributeItem,
        /// AccessControlRecord and Tag point through SourceId at marker tables (HasAttributes,
        /// HasAcl, HasTags) that hold nothing but an Id, and the template tables do the same with
        /// HasAttributeTemplate, HasAccessRecordTemplate and HasTagTemplates. An owner gets its
        /// marker rows from its INSERT trigger under its own Id, so Ids must be unique across all
        /// tables sharing a marker table. A NodeProperty reusing a Node's Guid would break the
        /// HasAttributes primary key, and its insert would fail.
        /// </summary>
        protected override string GetTablesCreationQueries()
        {
            // Example: inserting a Node with Id X fires Node_INSERT, which adds X to
            // HasAttributes, HasAcl and HasTags, so an AttributeItem with SourceId X is then
            // accepted. Deleting Node X fires Node_Delete, which removes those three marker rows;
            // ON DELETE CASCADE then drops X's attributes, access records and tags. Rows of
            // NodeProperty, NodeTask and NodePresentation with NodeId X go by their own cascades,
            // and their delete triggers clear their marker rows in turn. CREATE TRIGGER must start
            // its batch. GO is read by client tools rather than the server, so this text has to be
            // split at the GO lines before it is executed.
            return 
@"

CREATE TABLE HasAttributes (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY
); 
				
CREATE TABLE AttributeItem(
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    SourceId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES HasAttributes(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    Name NVARCHAR(MAX) NOT NULL,
    StringVal NVARCHAR(MAX),
    UpdateTime DATETIME2 NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL);

CREATE TABLE HasAcl (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY
);

CREATE TABLE AccessControlRecord (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	SourceId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES HasAcl(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    Allowed Int NOT NULL,
    Denied Int NOT NULL,
    GroupId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL
);

-----------Tag-----------
CREATE TABLE HasTags (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY
);
CREATE TABLE Tag (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    SourceId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES HasTags(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
	Name NVARCHAR(100) NOT NULL,
    IsSystem Bit NULL,
    TemplateId UNIQUEIDENTIFIER NULL
);
-----------Tag-----------

CREATE TABLE Node (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    IconContent NVARCHAR(MAX) NULL,
    ParentId UNIQUEIDENTIFIER NULL,
    OriginalTemplateId UNIQUEIDENTIFIER NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
    NoInherit BIT NOT NULL,
	HierId INT NOT NULL IDENTITY(1,1),
    HierarchyPath NVARCHAR(MAX) NULL,
);

-----------NodeProperty-----------
CREATE TABLE NodeProperty (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    DataType INT NOT NULL,
    IsArchive Bit NOT NULL,
    IsHidden Bit NOT NULL,
    NodeId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES Node(Id) ON DELETE CASCADE,
    TemplateId UNIQUEIDENTIFIER NULL,
    NoInherit BIT NOT NULL
);
CREATE TABLE PropertyValue(
    PropertyId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY REFERENCES NodeProperty(Id) ON DELETE CASCADE,
    CreationTime DATETIME2 NOT NULL,
    Quality INT NOT NULL,
    UpdateTime DATETIME2, 
    UserId UNIQUEIDENTIFIER NULL,
    DataType INT NOT NULL,
    DataValue VARBINARY(MAX) NULL
);
-----------NodeProperty-----------
 
-----------NodeTask-----------
CREATE TABLE NodeTask (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    DllContent NVARCHAR(MAX) NULL,
    AlwaysRun Bit NOT NULL,
    RunAtEdit Bit NOT NULL,
    NodeId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES Node(Id) ON DELETE CASCADE,
    TemplateId UNIQUEIDENTIFIER NOT NULL,
    OriginalTemplateId UNIQUEIDENTIFIER NOT NULL
);
CREATE TABLE TaskAlias (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    DataType INT NULL,
    DefaultValue NVARCHAR(MAX) NULL,
    IsInput Bit NOT NULL,
    IsTemplatedLink Bit NOT NULL,
    NodeTaskId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES NodeTask(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NOT NULL,
    NetVarNames NVARCHAR(MAX) NULL,
    NameInternal NVARCHAR(MAX) NOT NULL,
    PropertyId UNIQUEIDENTIFIER NULL
);
-----------NodeTask-----------

-----------NodePresentation-----------
CREATE TABLE NodePresentation (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    Content NVARCHAR(MAX) NULL,
    IsDefault Bit NOT NULL,
    IsHidden Bit NOT NULL,
    PresOrder Int NOT NULL,
    NodeId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES Node(Id) ON DELETE CASCADE,
    TemplateId UNIQUEIDENTIFIER NOT NULL,
    OriginalTemplateId UNIQUEIDENTIFIER NOT NULL,
    NoInherit BIT NOT NULL
);
CREATE TABLE PresentationProperty (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	Name NVARCHAR(MAX) NOT NULL,
	Description NVARCHAR(MAX) NULL,
    TemplateId UNIQUEIDENTIFIER NOT NULL,
    PresentationId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES NodePresentation(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    AliasObjectName NVARCHAR(100) NULL,
    LinkedNodeId UNIQUEIDENTIFIER NULL,
    NodePresentationId UNIQUEIDENTIFIER NULL,
    NodePropertyId UNIQUEIDENTIFIER NULL,
    PropType Int NOT NULL,
    PropArchType Int NOT NULL,
    IsTemplatedLink BIT
);
-----------NodePresentation-----------


-----------Templates-----------
CREATE TABLE HasAttributeTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
); 
				
CREATE TABLE AttributeTemplate(
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    SourceId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES HasAttributeTemplate(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    Name NVARCHAR(MAX) NOT NULL,
    Int32Val INT NULL,
    DoubleVal FLOAT NULL,
    DateTimeVal DATETIME2 NULL,
    GuidVal UNIQUEIDENTIFIER NULL,
    StringVal NVARCHAR(MAX),
    UpdateTime DATETIME2,
    TemplateId UNIQUEIDENTIFIER NULL);

CREATE TABLE HasAccessRecordTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
); 

CREATE TABLE AccessControlRecordTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	SourceId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES HasAccessRecordTemplate(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    Allowed Int NOT NULL,
    Denied Int NOT NULL,
    GroupId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
);

-----------NodeTemplate-----------
CREATE TABLE NodeTemplateBase(
    Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY
);
CREATE TABLE NodeTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY FOREIGN KEY REFERENCES Node(Id) ON DELETE CASCADE,
    TemplatedIconContent NVARCHAR(MAX) NULL,
    IsHidden BIT NOT NULL,
);
CREATE TABLE NodeTemplateInstance (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    TemplatedIconContent NVARCHAR(MAX) NULL,
    ParentId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES NodeTemplateBase(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    OriginalTemplateId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL
);
CREATE TABLE NodePropertyTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    ParentId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES NodeTemplateBase(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    PropertyDataType INT NOT NULL,
    IsArchive BIT NOT NULL,
    IsHidden Bit NOT NULL,
    UpdateValueMode INT NOT NULL,
    UpdateValueTime DATETIME2 NOT NULL,
    DataType INT NULL,
    DataValue VARBINARY(MAX) NULL
);
-----------NodePropertyTemplate-----------

-----------TagTemplate-----------
CREATE TABLE HasTagTemplates (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY
);
CREATE TABLE TagTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    SourceId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES HasTagTemplates(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
	Name NVARCHAR(MAX) NOT NULL,
    IsSystem Bit NULL,
    TemplateId UNIQUEIDENTIFIER NULL
);
-----------TagTemplate-----------

-----------NodeTaskTemplates-----------
CREATE TABLE NodeTaskTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    ParentId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES NodeTemplateBase(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    OriginalTemplateId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    DllContent NVARCHAR(MAX) NULL,
    AlwaysRun Bit NOT NULL,
    RunAtEdit Bit NOT NULL,
);
CREATE TABLE NodeTaskAliasTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    NodeTaskId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES NodeTaskTemplate(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    PropertyId UNIQUEIDENTIFIER NULL,
    NetVarNames NVARCHAR(MAX) NULL,
    NameInternal NVARCHAR(MAX) NOT NULL,
    DataType INT NULL,
    IsTemplatedLink BIT,
    DefaultValue NVARCHAR(MAX) NULL,
    IsInput BIT NOT NULL,
);
-----------NodeTaskTemplates-----------


-----------NodePresentationTemplates-----------
CREATE TABLE NodePresentationTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    Content NVARCHAR(MAX) NULL,
    IsDefault Bit NOT NULL,
    IsHidden Bit NOT NULL,
    PresOrder Int NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
    OriginalTemplateId UNIQUEIDENTIFIER NOT NULL,
    ParentId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES NodeTemplateBase(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
);
CREATE TABLE NodePresentationPropertyTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	Name NVARCHAR(MAX) NOT NULL,
	Description NVARCHAR(MAX) NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
    NodePresentationTemplateId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES NodePresentationTemplate(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    AliasObjectName NVARCHAR(MAX) NULL,
    LinkedNodeId UNIQUEIDENTIFIER NULL,
    NodePresentationId UNIQUEIDENTIFIER NULL,
    NodePropertyId UNIQUEIDENTIFIER NULL,
    PropType Int NOT NULL,
    PropArchType Int NOT NULL,
    IsTemplatedLink BIT
);
-----------NodePresentationTemplates-----------


-----------FbTemplate-----------
CREATE TABLE FbTemplateBase(
    Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY
);

CREATE TABLE FbTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY FOREIGN KEY REFERENCES Node(Id) ON DELETE CASCADE,
    SourceCode NVARCHAR(MAX) NULL,
);

CREATE TABLE FbTemplateInstance (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    ParentId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES FbTemplateBase(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    OriginalTemplateId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    ExecuteOrder INT NOT NULL,
    ErrorBrake BIT NOT NULL,
    SourceCode NVARCHAR(MAX) NULL,
    CoordX FLOAT NOT NULL,
    CoordY FLOAT NOT NULL,
    Width FLOAT NOT NULL,
    Height FLOAT NOT NULL,
);
CREATE TABLE FbAliasTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
    ParentId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES FbTemplateBase(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
	DisplayName NVARCHAR(MAX) NOT NULL,
    Description NVARCHAR(MAX) NULL,
    NameInternal NVARCHAR(MAX) NOT NULL,
    DataType INT NULL,
    DefaultValue NVARCHAR(MAX) NULL,
    IsInput BIT NOT NULL,
    ConnectorId UNIQUEIDENTIFIER NULL,
    VisualOrder INT NOT NULL,
);
-----------FbTemplate-----------


-----------PresentationTemplates-----------
CREATE TABLE PresentationTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY FOREIGN KEY REFERENCES Node(Id) ON DELETE CASCADE,
    Content NVARCHAR(MAX) NULL
);
CREATE TABLE PresentationPropertyTemplate (
	Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    CreationTime DATETIME2 NOT NULL,
	Name NVARCHAR(MAX) NOT NULL,
	Description NVARCHAR(MAX) NULL,
    TemplateId UNIQUEIDENTIFIER NULL,
    ParentId UNIQUEIDENTIFIER NOT NULL FOREIGN KEY REFERENCES PresentationTemplate(Id) ON DELETE CASCADE,
    NodeId UNIQUEIDENTIFIER NOT NULL,
    PropType Int NOT NULL,
    PropArchType Int NOT NULL,
    AliasObjectName NVARCHAR(MAX) NULL,
);
-----------PresentationTemplates-----------

-----------Templates-----------

-----------HashTable-----------
CREATE TABLE HashTable(
	Id UNIQUEIDENTIFIER,
	Hash INT NOT NULL);                
-----------HashTable-----------
GO

----------Indexes--------------
CREATE NONCLUSTERED INDEX [AttributeItemNodeIdIndex] ON [dbo].[AttributeItem]
(
	[NodeId] ASC
)
INCLUDE([CreationTime],[SourceId],[Name],[StringVal],[UpdateTime],[TemplateId]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

CREATE NONCLUSTERED INDEX [NodePresentationNodeIdIndex] ON [dbo].[NodePresentation]
(
	[NodeId] ASC
)
INCLUDE([CreationTime],[DisplayName],[Description],[Content],[IsDefault],[IsHidden],[PresOrder],[TemplateId],[OriginalTemplateId],[NoInherit]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

CREATE NONCLUSTERED INDEX [NodePropertyNodeIdIndex] ON [dbo].[NodeProperty]
(
	[NodeId] ASC
)
INCLUDE([CreationTime],[DisplayName],[Description],[DataType],[IsArchive],[IsHidden],[TemplateId],[NoInherit]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

CREATE NONCLUSTERED INDEX [NodeTaskNodeIdIndex] ON [dbo].[NodeTask]
(
	[NodeId] ASC
)
INCLUDE([CreationTime],[DisplayName],[Description],[DllContent],[AlwaysRun],[RunAtEdit],[TemplateId],[OriginalTemplateId]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

CREATE NONCLUSTERED INDEX [PresentationPropertyNodeIdIndex] ON [dbo].[PresentationProperty]
(
	[NodeId] ASC
)
INCLUDE([CreationTime],[Name],[Description],[TemplateId],[PresentationId],[AliasObjectName],[LinkedNodeId],[NodePresentationId],[NodePropertyId],[PropType],[PropArchType],[IsTemplatedLink]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

CREATE NONCLUSTERED INDEX [TagNodeIdIndex] ON [dbo].[Tag]
(
	[NodeId] ASC
)
INCLUDE([CreationTime],[SourceId],[Name],[IsSystem],[TemplateId]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

CREATE NONCLUSTERED INDEX [TaskAliasNodeIdIndex] ON [dbo].[TaskAlias]
(
	[NodeId] ASC
)
INCLUDE([CreationTime],[DisplayName],[DataType],[DefaultValue],[IsInput],[IsTemplatedLink],[NodeTaskId],[TemplateId],[NetVarNames],[NameInternal],[PropertyId]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
------------Indexes----------
GO

-----------Triggers-----------

-----------Node-----------

CREATE TRIGGER Node_Delete
   ON Node
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAcl WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAcl WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasTags WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTags WHERE Id IN (SELECT Id FROM DELETED)	
END

GO

CREATE TRIGGER Node_INSERT
   ON Node
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
 INSERT INTO HasAcl (Id) SELECT Id FROM inserted	
 INSERT INTO HasTags (Id) SELECT Id FROM inserted
END
-----------Node-----------
-----------NodeProperty-----------
GO
CREATE TRIGGER NodeProperty_Delete
   ON NodeProperty
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAcl WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAcl WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasTags WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTags WHERE Id IN (SELECT Id FROM DELETED)	
END

GO

CREATE TRIGGER NodeProperty_INSERT
   ON NodeProperty
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
 INSERT INTO HasAcl (Id) SELECT Id FROM inserted	
 INSERT INTO HasTags (Id) SELECT Id FROM inserted
END
-----------NodeProperty-----------
-----------NodePresentation-----------
GO
CREATE TRIGGER NodePresentation_Delete
   ON NodePresentation
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAcl WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAcl WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasTags WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTags WHERE Id IN (SELECT Id FROM DELETED)	
END

GO

CREATE TRIGGER NodePresentation_INSERT
   ON NodePresentation
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
 INSERT INTO HasAcl (Id) SELECT Id FROM inserted	
 INSERT INTO HasTags (Id) SELECT Id FROM inserted
END


GO
CREATE TRIGGER PresentationProperty_Delete
   ON PresentationProperty
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
END

GO

CREATE TRIGGER PresentationProperty_INSERT
   ON PresentationProperty
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
END

-----------NodePresentation-----------


-----------NodeTask-----------
GO
CREATE TRIGGER NodeTask_Delete
   ON NodeTask
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasTags WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTags WHERE Id IN (SELECT Id FROM DELETED)	
END

GO

CREATE TRIGGER NodeTask_INSERT
   ON NodeTask
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
 INSERT INTO HasTags (Id) SELECT Id FROM inserted
END
-----------NodeTask-----------

-----------TaskAlias-----------
GO
CREATE TRIGGER TaskAlias_Delete
   ON TaskAlias
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
	
END

GO

CREATE TRIGGER TaskAlias_INSERT
   ON TaskAlias
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
END
-----------TaskAlias-----------

-----------NodeTemplate-----------
GO
CREATE TRIGGER NodeTemplate_Delete
   ON NodeTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;	
 IF EXISTS(SELECT Id FROM NodeTemplateBase WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM NodeTemplateBase WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM Node WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM Node WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED)
END

GO
CREATE TRIGGER NodeTemplate_INSERT
   ON NodeTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasTagTemplates (Id) SELECT Id FROM inserted
 INSERT INTO NodeTemplateBase (Id) SELECT Id FROM inserted
END

GO
CREATE TRIGGER NodeTemplateInstance_Delete
   ON NodeTemplateInstance
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;	
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM NodeTemplateBase WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM NodeTemplateBase WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
END

GO
CREATE TRIGGER NodeTemplateInstance_INSERT
   ON NodeTemplateInstance
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasTagTemplates (Id) SELECT Id FROM inserted
 INSERT INTO NodeTemplateBase (Id) SELECT Id FROM inserted
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted
END

GO
CREATE TRIGGER NodePropertyTemplate_Delete
   ON NodePropertyTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAccessRecordTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAccessRecordTemplate WHERE Id IN (SELECT Id FROM DELETED)
END

GO
CREATE TRIGGER NodePropertyTemplate_INSERT
   ON NodePropertyTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasAccessRecordTemplate (Id) SELECT Id FROM inserted
 INSERT INTO HasTagTemplates (Id) SELECT Id FROM inserted
END
-----------NodeTemplate-----------


-----------NodePresentationTemplate-----------
GO
CREATE TRIGGER NodePresentationTemplate_Delete
   ON NodePresentationTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAccessRecordTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAccessRecordTemplate WHERE Id IN (SELECT Id FROM DELETED)
END

GO

CREATE TRIGGER NodePresentationTemplate_INSERT
   ON NodePresentationTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasAccessRecordTemplate (Id) SELECT Id FROM inserted
 INSERT INTO HasTagTemplates (Id) SELECT Id FROM inserted
END


GO
CREATE TRIGGER NodepresentationPropertyTemplate_Delete
   ON NodepresentationPropertyTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;	
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
END

GO

CREATE TRIGGER NodepresentationPropertyTemplate_INSERT
   ON NodepresentationPropertyTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
END

-----------NodePresentationTemplate-----------

-----------NodeTaskTemplate-----------
GO
CREATE TRIGGER NodeTaskTemplate_Delete
   ON NodeTaskTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED)
END

GO

CREATE TRIGGER NodeTaskTemplate_INSERT
   ON NodeTaskTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasTagTemplates (Id) SELECT Id FROM inserted
END

GO
CREATE TRIGGER NodeTaskAliasTemplate_Delete
   ON NodeTaskAliasTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED) 
END

GO

CREATE TRIGGER NodeTaskAliasTemplate_INSERT
   ON NodeTaskAliasTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
END
-----------NodeTaskTemplate-----------

-----------FbTemplate-----------
GO
CREATE TRIGGER FbTemplate_Delete
   ON FbTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;

 IF EXISTS(SELECT Id FROM Node WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM Node WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM FbTemplateBase WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM FbTemplateBase WHERE Id IN (SELECT Id FROM DELETED)
END

GO
CREATE TRIGGER FbTemplate_INSERT
   ON FbTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasTagTemplates (Id) SELECT Id FROM inserted
 INSERT INTO FbTemplateBase (Id) SELECT Id FROM inserted
END

GO
CREATE TRIGGER FbTemplateInstance_Delete
   ON FbTemplateInstance
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;		
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)
		
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM FbTemplateBase WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM FbTemplateBase WHERE Id IN (SELECT Id FROM DELETED)
END

GO
CREATE TRIGGER FbTemplateInstance_INSERT
   ON FbTemplateInstance
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
 INSERT INTO FbTemplateBase (Id) SELECT Id FROM inserted
END

GO
CREATE TRIGGER FbAliasTemplate_Delete
   ON FbAliasTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED) 
END

GO

CREATE TRIGGER FbAliasTemplate_INSERT
   ON FbAliasTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
END
-----------FbTemplate-----------

-----------PresentationTemplate-----------
GO
CREATE TRIGGER PresentationTemplate_Delete
   ON PresentationTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)
	
 IF EXISTS(SELECT Id FROM Node WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM Node WHERE Id IN (SELECT Id FROM DELETED)

 IF EXISTS(SELECT Id FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasTagTemplates WHERE Id IN (SELECT Id FROM DELETED)
END

GO
CREATE TRIGGER PresentationTemplate_INSERT
   ON PresentationTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasTagTemplates (Id) SELECT Id FROM inserted
END

GO
CREATE TRIGGER PresentationPropertyTemplate_Delete
   ON PresentationPropertyTemplate
   FOR DELETE
AS 
BEGIN
 SET NOCOUNT ON;	
 IF EXISTS(SELECT Id FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributeTemplate WHERE Id IN (SELECT Id FROM DELETED)
 IF EXISTS(SELECT Id FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED))
	DELETE FROM HasAttributes WHERE Id IN (SELECT Id FROM DELETED)
END

GO

CREATE TRIGGER PresentationPropertyTemplate_INSERT
   ON PresentationPropertyTemplate
   AFTER INSERT
AS 
BEGIN
 SET NOCOUNT ON;
 INSERT INTO HasAttributeTemplate (Id) SELECT Id FROM inserted	
 INSERT INTO HasAttributes (Id) SELECT Id FROM inserted	
END
-----------PresentationTemplate-----------
-----------Triggers-----------				";
        }


        /// <summary>
        /// Creates a new TreeRepository over the supplied connection on every call and keeps no
        /// reference to it. Opening, closing and disposing of the connection are therefore left to
        /// the caller and to TreeRepository, and a null connection is passed on unchecked.
        /// </summary>
        protected override ITreeRepository GetRepositoryInternal(IDbConnection connection)
        {
            return new TreeRepository(connection);
        }

        /// <summary>
        /// Empty override: this class holds no disposable fields, so it has nothing of its own to
        /// release. Because it does not call base.Dispose(disposing), no base-class disposal logic
        /// runs through this path either.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }
    }
}
