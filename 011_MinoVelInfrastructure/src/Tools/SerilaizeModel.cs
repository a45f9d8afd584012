/*
 * Converts an attribute container and its nested items into a tree of plain models and back. The
 * constructor records the container's runtime type name and recurses into attributes and child
 * items. ToEntity resolves that name, creates an instance through its parameterless constructor,
 * restores ids and creation time, then attaches attributes and recursively rebuilt children.
 */
using System;
using System.Linq;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Infrastructure.Tools
{
    internal class SerilaizeModel
    {
        public Guid Id { get; set; }
        public Guid SourceId { get; set; }
        public DateTime CreationTime { get; set; }
        public string EntityType { get; set; }
        public AttributeSerializeModel[] Attributes { get; set; }
        public SerilaizeModel[] Items { get; set; }

        public SerilaizeModel()
        {
        }

        public SerilaizeModel(AttributeContainer cont)
        {
            Id = cont.Id;
            SourceId = cont.SourceId;
            CreationTime = cont.CreationTime;
            Attributes = cont.Attributes.Select(a => new AttributeSerializeModel(a)).ToArray();
            Items = cont.GetAllItems().Select(c => new SerilaizeModel(c)).ToArray();
            EntityType = TypeHelper.GetTypeFullName(cont.GetType());
        }

        public AttributeContainer ToEntity()
        {
            // Type.GetType returns null for an unresolvable name, which the next line turns into
            // an exception.
            var type = Type.GetType(EntityType);
            if (type == null) throw new Exception("Не удалось найти тип " + EntityType);
            var dev = Activator.CreateInstance(type) as AttributeContainer;
            if (dev == null) throw new Exception("Не удалось создать экземпляр типа " + EntityType);
            dev.Id = Id;
            dev.SourceId = SourceId;
            dev.CreationTime = CreationTime;
            // Attributes receive this container's Id as their owner, not SourceId.
            dev.Initialize(Attributes.Select(a => a.ToEntity(Id)));
            foreach (var item in Items) dev.AddItem(item.ToEntity());
            return dev;
        }
    }
}
