/*
 * Builds the full edit model of a presentation template, adding its native flag, tag names,
 * property edit models and an access control list to the base fields.
 */
using MinoVel.Entities;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class FullPresTmplEditModel : PresTmplEditModel
    {
        /// <summary>
        /// Private, so instances come only from Create.
        /// </summary>
        private FullPresTmplEditModel()
        {
        }
        public IEnumerable<string> Tags { get; set; }
        public bool IsNative { get; set; }
        public IEnumerable<FullAccessControlModel> AccessControlList { get; set; }
        public IEnumerable<FullPresPropTmplEditModel> Properties { get; set; }

        /// <summary>
        /// The access list comes from FullAccessControlModel.CreateForNode using the web cache and
        /// security provider. Tags and properties are copied into lists at once, so later changes
        /// to the entity's collections do not show here.
        /// </summary>
        internal static FullPresTmplEditModel Create(PresentationTemplate tmpl, IWebCache webCache, ISecurityProvider securityProvider)
        {
            return new FullPresTmplEditModel
            {
                Id = tmpl.Id,
                IsNative = tmpl.NativeTemplate,
                Description = tmpl.Description,
                DisplayName = tmpl.DisplayName,
                Content = tmpl.Content,
                NoInherit = tmpl.NoInherit,
                AccessControlList = FullAccessControlModel.CreateForNode(tmpl, webCache, securityProvider),
                Tags = tmpl.TagTemplates.Select(t => t.Name).ToList(),
                Properties = tmpl.PresentationProperties.Select(FullPresPropTmplEditModel.Create).ToList()
            };
        }
    }
}
