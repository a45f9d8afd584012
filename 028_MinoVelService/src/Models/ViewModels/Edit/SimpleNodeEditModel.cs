/*
 * Defines the basic node edit model and an internal full variant that adds properties, tags,
 * parent id, an access list and a rights flag. The full variant can be built only through its
 * Create factory. That factory reads a Node entity together with the web cache and security
 * provider.
 */
using System.Linq;
using MinoVel.Entities;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.ViewModels.Edit;
using System.Collections.Generic;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class SimpleNodeEditModel
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string IconUrl { get; set; }
        public bool NoInherit { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
    class FullSimpleNodeEditModel : SimpleNodeEditModel
    {
        public IEnumerable<FullSimplePropEditModel> Properties { get; set; }
        public IEnumerable<string> Tags { get; set; }
        public string ParentId { get; set; }
        public IEnumerable<FullAccessControlModel> AccessControlList { get; set; }
        public bool CanEditRights { get; set; }

        private FullSimpleNodeEditModel()
        {
        }
        /// <summary>
        /// ParentId and Tags come out null when the node has none, and tags are copied to an array
        /// at once. CanEditRights is not set here, so it stays false.
        /// </summary>
        internal static FullSimpleNodeEditModel Create(Entities.Main.Node obj, IWebCache webCache, ISecurityProvider securityProvider)
        {
            return new FullSimpleNodeEditModel
            {
                Id = obj.Id.ToString(),
                DisplayName = obj.DisplayName,
                Description = obj.Description,
                ParentId = obj.ParentId?.ToString(),
                Tags = obj.Tags?.Select(t => t.Name).ToArray(),
                Properties = FullSimplePropEditModel.CreateModels(obj, webCache),
                AccessControlList = FullAccessControlModel.CreateForNode(obj, webCache, securityProvider),
                NoInherit = obj.NoInherit
            };
        }
    }
}
