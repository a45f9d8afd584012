/*
 * Projects a node property to its id, display name and tag names; both constructors are private,
 * so instances come from GetPropReadModel.
 */
using System;
using MinoVel.Entities;
using MinoVel.Entities.Main;
using System.Linq;



namespace MinoVel.Service.ViewModels.Read
{
    public class PropReadModel
    {
        public static PropReadModel GetPropReadModel (NodeProperty prop)
        {
            return new PropReadModel (prop);
        }


        private PropReadModel ()
        {
        }


        private PropReadModel (NodeProperty prop)
        {
            Id = prop.Id;
            DisplayName = prop.DisplayName;
            // prop.Tags must be non-null; ToArray takes a snapshot of the names at creation.
            Tags = prop.Tags.Select (t => t.Name).ToArray ();
        }

        public Guid Id { get; set; }
        public string DisplayName { get; set; }

        public string[] Tags { get; set; }
    }
}
