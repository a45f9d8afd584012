/*
 * Declares persistence of the configuration tree. Nodes can be loaded by id, hierarchy path, root
 * ids, template id or tags. Node, function-block and presentation templates can be loaded, along
 * with the templates that reference a given instance, task or presentation. Domain operations and
 * value saves can be applied. Most methods take an optional IDbTransaction, so the transaction
 * from BeginTransaction can be shared across several loads and writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;

namespace MinoVel.Core.Data
{
    public interface ITreeRepository: IDisposable
    {
        IDbTransaction BeginTransaction();

        /// <summary>
        /// The default null for ids is passed on to the implementation. subscribeType selects which
        /// node content is loaded.
        /// </summary>
        IEnumerable<Node> LoadNodes(ENodeContent subscribeType, IEnumerable<Guid> ids = null, IDbTransaction transaction = null);

        IEnumerable<Node> LoadBranch(ENodeContent subscribeType, string hierarchyPath, IDbTransaction transaction = null);

        /// <summary>
        /// Loads by a set of root ids, whereas LoadBranch takes a single hierarchy path.
        /// </summary>
        IEnumerable<Node> LoadBrancesByRoots(ENodeContent subscribeType, IEnumerable<Guid> roots, IDbTransaction transaction = null);

        IEnumerable<NodeTemplate> LoadObjTemplate(IEnumerable<Guid> ids = null, IDbTransaction transaction = null);

        IEnumerable<Node> LoadBranchesByTemplateId(ENodeContent subscribeType, Guid templateId, IDbTransaction transaction = null);

        IEnumerable<NodeTemplate> LoadObjTmplsByInstance(Guid tmplInstanceId, IDbTransaction transaction = null);

        IEnumerable<NodeTemplate> LoadObjTmplsByTask(Guid fbId, IDbTransaction transaction = null);

        IEnumerable<FbTemplate> LoadFbTmplsByInstance(Guid fbId, IDbTransaction transaction = null);

        IEnumerable<NodeTemplate> LoadObjTmplsByPres(Guid presId, IDbTransaction transaction = null);

        IEnumerable<FbTemplate> LoadFbTemplates(IEnumerable<Guid> ids = null, IDbTransaction transaction = null);

        IEnumerable<PresentationTemplate> LoadPresTemplates(IEnumerable<Guid> ids = null, IDbTransaction transaction = null);

        /// <summary>
        /// Applies one DomainOperation to the node with the given id.
        /// </summary>
        void DoOperation(DomainOperation operation, Guid nodeId, IDbTransaction transaction = null);

        /// <summary>
        /// Batch form of DoOperation: each tuple pairs an id with its operation, and the Type
        /// argument is shared by all tuples in the call.
        /// </summary>
        void DoEntityOperations(Type entity, IEnumerable<Tuple<Guid, DomainOperation>> operations, IDbTransaction transaction = null);

        /// <summary>
        /// Takes root ids together with a node sequence to update node paths.
        /// </summary>
        void UpdateNodePathForRoots(IEnumerable<Guid> roots, IEnumerable<Node> nodes, IDbTransaction transaction = null);

        void SaveValues(IEnumerable<PropertyValue> values, IDbTransaction transaction = null);

        /// <summary>
        /// Saves values given as property templates, unlike SaveValues, which takes plain
        /// PropertyValue items.
        /// </summary>
        void SaveTemplatedValues(IEnumerable<NodePropertyTemplate> propTemplates, IDbTransaction transaction = null);

        /// <summary>
        /// Takes no transaction, like IsOpen.
        /// </summary>
        bool HasEntity();

        bool IsOpen();

        IEnumerable<Node> LoadNodeByTags(NodeByTags nbt, IDbTransaction transaction = null);
    }
}
