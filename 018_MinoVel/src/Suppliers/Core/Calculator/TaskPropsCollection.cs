/*
 * Keeps a two-way index between tasks and the property ids they subscribe to, using dictionaries
 * with unused byte values as sets. UpdateTask is the only method that changes the index. It
 * compares a task's new property list with its stored one and reports which properties gained
 * their first subscribing task and which lost their last. AddTask and RemoveTask return one of
 * those two results each. Both maps are kept in step, so a task is listed under a property exactly
 * when that property is listed under the task.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Beldeno.Tools;

#endregion

namespace MinoVel.Suppliers.Core.Calculator
    {
        internal class TaskPropsCollection
            {
                /// <summary>
                /// Task id to the set of property ids it uses; a task whose set becomes empty is
                /// removed.
                /// </summary>
                private readonly Dictionary<Guid, Dictionary<Guid, byte>> _tasks =
                    new Dictionary<Guid, Dictionary<Guid, byte>>();

                /// <summary>
                /// Property id to the set of tasks using it; a key exists only while at least one
                /// task holds the property, which is what ContainsProps and TryGetTasks test.
                /// </summary>
                private readonly Dictionary<Guid, Dictionary<Guid, byte>> _props =
                    new Dictionary<Guid, Dictionary<Guid, byte>>();

                /// <summary>
                /// Only the newly needed properties are returned; if the task already existed, the
                /// properties it dropped are released but not reported.
                /// </summary>
                public IEnumerable<Guid> AddTask(Guid taskId, IEnumerable<Guid> props)
                    {
                        IEnumerable<Guid> newProps;
                        IEnumerable<Guid> unusedProps;
                        UpdateTask(taskId, props, out newProps, out unusedProps);
                        return newProps;
                    }

                /// <summary>
                /// Null is treated as an empty list, so every property of the task is released, the
                /// task entry is deleted, and the properties left with no task are returned.
                /// </summary>
                public IEnumerable<Guid> RemoveTask(Guid taskId)
                    {
                        IEnumerable<Guid> newProps;
                        IEnumerable<Guid> unusedProps;
                        UpdateTask(taskId, null, out newProps, out unusedProps);
                        return unusedProps;
                    }

                public void UpdateTask(Guid taskId, IEnumerable<Guid> props, out IEnumerable<Guid> newProps,
                    out IEnumerable<Guid> unusedProps)
                    {
                        var tmpNewProps = new List<Guid>();
                        var tmpUnusedProps = new List<Guid>();

                        if (props == null)
                            props = new List<Guid>();

                        Dictionary<Guid, byte> taskProps;
                        if (!_tasks.TryGetValue(taskId, out taskProps))
                            {
                                taskProps = new Dictionary<Guid, byte>();
                                _tasks.Add(taskId, taskProps);
                            }
                        // oldProps starts as a copy of the stored set, and each property still
                        // listed is struck from it, so what remains is what the task dropped.
                        // Example: task A has {p1, p2} and task B has {p2}; updating A to {p2, p3}
                        // adds p3 as new, keeps p2, and removes p1, which becomes unused.
                        var oldProps = new Dictionary<Guid, byte>(taskProps);

                        foreach (var prop in props)
                            {
                                if (taskProps.ContainsKey(prop))
                                        oldProps.Remove(prop);
                                else
                                    {
                                        taskProps.Add(prop, 0);

                                        Dictionary<Guid, byte> propTasks;
                                        if (!_props.TryGetValue(prop, out propTasks))
                                            {
                                                propTasks = new Dictionary<Guid, byte>();
                                                _props.Add(prop, propTasks);
                                                // A property enters newProps only when no task
                                                // subscribed to it before.
                                                tmpNewProps.Add(prop);
                                            }
                                        propTasks.AddOrUpdate(taskId, (byte)0);
                                    }
                            }

                        foreach (var prop in oldProps)
                            {
                                taskProps.Remove(prop.Key);

                                Dictionary<Guid, byte> propTasks;
                                // A property missing from _props is still reported as unused.
                                if (!_props.TryGetValue(prop.Key, out propTasks))
                                        tmpUnusedProps.Add(prop.Key);
                                else
                                    {
                                        propTasks.Remove(taskId);
                                        if (!propTasks.Any())
                                            {
                                                _props.Remove(prop.Key);
                                                tmpUnusedProps.Add(prop.Key);
                                            }
                                    }
                            }

                        // An empty task entry is dropped, including one created above for a task
                        // given no properties.
                        if (!taskProps.Any())
                                _tasks.Remove(taskId);

                        newProps = tmpNewProps;
                        unusedProps = tmpUnusedProps;
                    }

                public bool TryGetTasks(Guid propertyId, out List<Guid> tasks)
                    {
                        Dictionary<Guid, byte> props;
                        if (_props.TryGetValue(propertyId, out props))
                            {
                                // Returns a new list of task ids, so the caller can keep it while
                                // the index changes.
                                tasks = props.Keys.ToList();
                                return true;
                            }

                        tasks = null;
                        return false;
                    }

                public bool ContainsProps(Guid propertyId)
                    {
                        return _props.ContainsKey(propertyId);
                    }
            }
    }
