/*
 * Builds read-side view models for user groups, users and tree nodes from entity and cache
 * objects. Group and user models are flat copies filled in by static Create factories.
 * ReadNodeViewModel.CreateModel turns a NodeCache into a model for one user. It picks an icon URL,
 * keeps only the presentations that user may read, adds built-in presentations the node lacks, and
 * sorts the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using Beldeno.Tools;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;

namespace MinoVel.Service.Models.ViewModels.Read
{
    public class UserGroupReadModel
    {
        public Guid Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }

        /// <summary>
        /// The group's DisplayName is copied into Name, and no user list is attached.
        /// </summary>
        public static UserGroupReadModel Create(IUserGroup group)
        {
            return new UserGroupReadModel
            {
                Id = group.Id,
                Name = group.DisplayName,
                Description = group.Description
            };
        }
    }

    public class FullUserGroupReadModel: UserGroupReadModel
    {
        public IEnumerable<ShortUserModel> Users { get; set; }

        /// <summary>
        /// The declared return type is the base class, so callers reach Users only after a cast.
        /// The users are converted and stored as an array when the model is built.
        /// </summary>
        public static UserGroupReadModel Create(IUserGroup group, IEnumerable<IUser> users)
        {
            return new FullUserGroupReadModel
            {
                Id = group.Id,
                Name = group.DisplayName,
                Description = group.Description,
                Users = users.Select(u => ShortUserModel.Create(u)).ToArray(),
            };
        }
    }


    public class UserReadModel
    {
        public string Login { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public string Patronymic { get; set; }
    }

    public class ShortUserModel
    {
        public Guid Id { get; set; }
        public string ShortName { get; set; }
        public static ShortUserModel Create(IUser user)
        {
            return new ShortUserModel
            {
                Id = user.Id,
                ShortName = user.ShortName,
            };
        }
    }

    public class FullUserReadModel : UserReadModel
    {
        public Guid Id { get; set; }
        public string ShortName { get; set; }
        public string Position { get; set; }
        public string Department { get; set; }
        public bool CanViewObjects { get; set; }
        public bool CanViewChannels { get; set; }
        public bool CanViewPreference { get; set; }
    }



    public class ReadNodeViewModel
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? TemplateId { get; set; }
        public string IconUrl { get; set; }
        public bool TemplateInstance { get; set; }
        public bool CanExport { get; set; }
        public bool CanImport { get; set; }
        public bool Invisible { get; set; }
        public IEnumerable<PresReadModel> Presentations { get; set; }
        public IEnumerable<string> Tags { get; set; }
        public object Online { get; set; }
        public NodeProperty OnlineProp { get; set; }
        public object ShouldConnect { get; set; }
        public NodeProperty ShouldConnectProp { get; set; }
        public IEnumerable<AttributeCache> Attributes { get; set; }

        /// <summary>
        /// Works in three stages: choosing the icon, one pass over the presentations, and then
        /// appending missing built-in presentations and sorting. The single pass both filters the
        /// presentations and records which built-in templates are already present. The user
        /// supplies the access keys for the permission checks and the admin test for the event log.
        /// </summary>
        internal static ReadNodeViewModel CreateModel(NodeCache node, IUser user, IWebCache webCache)
        {
            // Template nodes get the template icon before IconType is checked. For a custom icon
            // with no original template and Id X, the URL is Tree/GetTreeNodeIcon?id=X.
            string iconUrl;
            if (node.IsTemplate)
            {
                iconUrl = "icon://template";
            }
            else if (node.IconType == EIconType.None)
            {
                iconUrl = "icon://node";
            }
            else if (node.IconType == EIconType.System)
            {
                iconUrl = webCache.GetIcon(node.OriginalTemplateId ?? node.Id);
            }
            else
            {
                iconUrl = string.Format("Tree/GetTreeNodeIcon?id={0}", (node.OriginalTemplateId ?? node.Id));
            }

           

            // CanExport and CanImport are set to true for every node, and Description, Invisible
            // and the online fields are left unset.
            var model = new ReadNodeViewModel
            {
                Id = node.Id,
                DisplayName = node.DisplayName,
                ParentId = node.ParentId,
                IconUrl = iconUrl,
                TemplateId = node.OriginalTemplateId,
                Tags = node.Tags,
                CanExport = true,
                CanImport = true,
                TemplateInstance = node.TemplateInstance,
                Attributes = node.Attributes
            };

            var list = new List<PresReadModel>();
            var reports = new List<PresCache>();
            // Each flag starts true, meaning its built-in presentation still has to be added. It
            // turns false once any presentation's OriginalTemplateId equals that template id.
            bool existProps = true;
            bool existTrend = true;
            bool existAlarm = true;
            bool existEventLog = true;
            bool existSecurity = true;
            if (node.Presentations != null)
            {
                foreach (var p in node.Presentations)
                {
                    // These checks run before the permission checks, so an unreadable or hidden
                    // presentation still stops its built-in counterpart from being added.
                    if (existProps && p.OriginalTemplateId != null && p.OriginalTemplateId == TemplateIds.PROPS_TEMPLATE_ID)
                    {
                        existProps = false;
                    }

                    if (existTrend && p.OriginalTemplateId != null && p.OriginalTemplateId == TemplateIds.TREND_TEMPLATE_ID)
                    {
                        existTrend = false;
                    }

                    if (existAlarm && p.OriginalTemplateId != null && p.OriginalTemplateId == TemplateIds.ALARM_TEMPLATE_ID)
                    {
                        existAlarm = false;
                    }

                    if (existEventLog && p.OriginalTemplateId != null && p.OriginalTemplateId == TemplateIds.EVENT_LOG_TEMPLATE_ID)
                    {
                        existEventLog = false;
                    }

                    if (existSecurity && p.OriginalTemplateId != null && p.OriginalTemplateId == TemplateIds.SECURITY_TEMPLATE_ID)
                    {
                        existSecurity = false;
                    }

                    // NoInherit presentations need an explicit allowed Read record for one of the
                    // user's access keys. Other presentations are dropped only when a denied Read
                    // record matches.
                    if (p.NoInherit && !p.HasAllowedRecord( EPermissionType.Read, user.AccessKeys))
                        continue;

                    if (!p.NoInherit && p.HasDeniedRecord(EPermissionType.Read, user.AccessKeys))
                        continue;

                    // Report-tagged presentations are collected even when hidden, and all of them
                    // are later added as a single reports entry.
                    if (p.HasTag("Report"))
                    {
                        reports.Add(p);
                    }
                    else if (!p.IsHidden)
                        list.Add(PresReadModel.Create(p, node.Id));
                }
            }

            // The built-in property view is added only when the node has at least one property,
            // and a null Properties map counts as none.
            if (existProps)
            {
                if (node.Properties != null)
                {
                    if (node.Properties.Any())
                    {
                        list.Add(PresReadModel.GetPropsPresentationViewModel(node.Id));
                    }

                }
            }

            if (reports.Any())
            {
                list.Add(PresReadModel.GetReportsPresentationViewModel(reports, node.Id));
            }

            // The trend view needs at least one archived property that is not tagged
            // $AlarmInstance.
            if (existTrend && node.Properties != null && node.Properties.Values.Any(p => p.IsArchive && !p.HasTag("$AlarmInstance")))
            {
                list.Add(PresReadModel.GetTrendPresentationViewModel(node.Id));
            }

            // The alarm archive is added for nodes tagged $Object, and the event log only for
            // administrators.
            if (existAlarm && node.HasTag("$Object"))
            {
                list.Add(PresReadModel.GetAlarmsArchiveModel(node));
            }

            if (existEventLog && SecurityHelper.IsAdmin(user))
            {
                list.Add(PresReadModel.GetEventLogModel(node));
            }

            if (node.HasTag("ChannelAddresser"))
            {
                // Routing takes precedence: an OPC browser is added only when no property carries
                // the RetranslationDict tag. A null Properties map counts as carrying no such tag.
                if (node.Properties != null && node.Properties.Any(p => p.Value.HasTag("RetranslationDict")))
                {
                    list.Add(PresReadModel.GetRoutePresentationViewModel(node.Id));
                }
                else if (node.HasTag("OpcUASource"))
                {
                    list.Add(PresReadModel.GetOpcBrowserPresentationViewModel(node.Id));
                }
            }

            // Entries left after WhereNotNull are sorted with IsSystem false before true, then by
            // Order, then by DisplayName using NumberedStringComparer.
            list = list.WhereNotNull().OrderBy(p => p.IsSystem).ThenBy(p => p.Order).ThenBy(p=>p.DisplayName, new NumberedStringComparer(false)).ToList();
            model.Presentations = list;
            return model;
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
