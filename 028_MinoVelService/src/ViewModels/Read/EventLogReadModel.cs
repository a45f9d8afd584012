/*
 * Turns raw event log entries into display rows for a given user. CreateModels walks the entries
 * and looks up each event's node and user in the web cache with the caller's access keys. It works
 * out a user name and drops entries the caller may not read. Node-deletion events become a reduced
 * row carrying only the node id, while the others get node and property names and old and new
 * values formatted with the property's display format.
 */
using System;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Tools;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Service.Models.ViewModels.Read;
using Beldeno.Tools;



namespace MinoVel.Service.ViewModels.Read
{
    /// <summary>
    ///  Для отображения журнала событий
    /// </summary>
    internal class EventLogReadModel
    {
        public Guid? UserId { get; set; }
        public string UserName { get; set; }

        public DateTime CreationTime { get; set; }

        public EEventLogType EventType { get; set; }

        public string Description { get; set; }


        public Guid NodeId { get; set; }
        public string NodeName { get; set; }

        public Guid? PropertyId { get; set; }
        public string PropertyName { get; set; }

        public EDataType? OldValueDataType { get; set; }
        public object OldValue { get; set; }

        public EDataType? NewValueDataType { get; set; }
        public object NewValue { get; set; }



        /// <summary>
        /// nodeCache is dereferenced unchecked; CreateModels calls this only after confirming the
        /// node was found and is readable.
        /// </summary>
        public static EventLogReadModel Create (EventDesc eventDesc, NodeCache nodeCache, string userName)
        {
            // A missing property id or an absent property leaves propCache null, so the property
            // fields stay null and values are formatted with the default format.
            var propCache = eventDesc.PropertyId == null ? null :
                nodeCache.Properties.GetValueOrDefault ( eventDesc.PropertyId.Value );

            var result = new EventLogReadModel()
            {
                UserId          = eventDesc.UserId,
                UserName        = userName,
                CreationTime    = eventDesc.CreationTime,
                EventType       = eventDesc.EventType,
                Description     = eventDesc.Description,
                NodeId          = nodeCache.Id,
                NodeName        = nodeCache.DisplayName,

                PropertyId      = propCache?.Id,
                PropertyName    = propCache?.DisplayName,

                OldValueDataType = eventDesc.OldValue?.DataType,
                OldValue         = eventDesc.OldValue != null 
                                   ? ValueReadModel.FormatValue(eventDesc.OldValue, eventDesc.OldValue.DataType, propCache != null ? propCache.Format : default)
                                   : null,

                NewValueDataType = eventDesc.NewValue?.DataType,
                NewValue         = eventDesc.NewValue  != null ? 
                                   ValueReadModel.FormatValue(eventDesc.NewValue,  eventDesc.NewValue.DataType, propCache != null ? propCache.Format : default ) 
                                   : null
            };

            return result;
        }


        /// <summary>
        /// Builds the row from the event alone, with no node lookup, so NodeName, the property
        /// fields and the values stay null.
        /// </summary>
        public static EventLogReadModel CreateEventNodeDel (EventDesc eventDesc, string userName)
        {
            var result = new EventLogReadModel()
            {
                UserId          = eventDesc.UserId,
                UserName        = userName,
                CreationTime    = eventDesc.CreationTime,
                EventType       = eventDesc.EventType,
                Description     = eventDesc.Description,
                NodeId          = eventDesc.NodeId,
            };

            return result;
        }

        
        public static IEnumerable<EventLogReadModel> CreateModels (IEnumerable<EventDesc> eventDescs, 
            IWebCache webCache, IUser user, ISecurityProvider securityProvider)
        {
            // Rows are collected eagerly into a list, so every cache and security lookup happens
            // during this call.
            var result = new List<EventLogReadModel>();

            foreach (var eventDesc in eventDescs)
            {
                // The node is looked up first, but its permission is checked only for events that
                // are not node deletions.
                var nodeCache = webCache.FindNode (eventDesc.NodeId, user.AccessKeys, out var nodePermission);

                var userName = "";
                
                // An event without a user, or whose user node is not found, is labelled Не
                // определен; a found user node the caller cannot read drops the whole event.
                if (eventDesc.UserId  == null)
                {
                    userName = "Не определен";
                }
                else
                {
                    var userCache = webCache.FindNode (eventDesc.UserId.Value, user.AccessKeys, out var userPermission);
                    
                    if (userCache== null)
                    {
                        userName = "Не определен";
                    }
                    else
                    {
                        if (userPermission.HasFlag (EPermissionType.Read) == false)
                            continue;

                        // If the security provider returns no IUser for that id, the label falls
                        // back to Не определен as well.
                        userName = securityProvider.GetUser (userCache.Id) is IUser foundUser ? GetUserName (foundUser) : "Не определен";
                    }
                }

                // Обрабатываем случай если удаляют узел

                if (eventDesc.EventType == EEventLogType.NodeDeleted)
                {
                    result.Add (CreateEventNodeDel (eventDesc, userName));
                }
                else
                {
                    // Other events are skipped when their node is not found or lacks Read
                    // permission.
                    if (nodeCache == null  ||  nodePermission.HasFlag (EPermissionType.Read) == false)
                        continue;

                    result.Add (Create (eventDesc,  nodeCache, userName ));
                }
            }
            
            return result;
        }

        /// <summary>
        /// Picks the fullest name available but always needs FirstName: Surname S, FirstName F and
        /// no Patronymic give "S F", FirstName F with Patronymic P gives "F P", and without
        /// FirstName the Login is used even when Surname is set.
        /// </summary>
        private static string GetUserName (IUser user)
        {
            string userName = string.Empty;

            if (!string.IsNullOrEmpty (user.FirstName) &&
                !string.IsNullOrEmpty (user.Surname) &&
                !string.IsNullOrEmpty (user.Patronymic))
            {
                userName = user.Surname + " " + user.FirstName + " " + user.Patronymic;
            }
            else if (!string.IsNullOrEmpty (user.FirstName) &&
                     !string.IsNullOrEmpty (user.Surname))
            {
                userName = user.Surname + " " + user.FirstName;
            }
            else if (!string.IsNullOrEmpty (user.FirstName) &&
                     !string.IsNullOrEmpty (user.Patronymic))
            {
                userName = user.FirstName + " " + user.Patronymic;
            }
            else if (!string.IsNullOrEmpty (user.FirstName))
            {
                userName = user.FirstName ?? "";
            }
            else
            {
                userName = user.Login;
            }

            return userName;
        }
    }
}
