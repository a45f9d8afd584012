/*
 * Wraps one loaded function-block instance for a calculation node and routes property values into
 * and out of it by alias name. Aliases from a NodeTask are split into input bindings (one property
 * id to the alias names it feeds) and output bindings (one output alias name to the property id it
 * writes). Constant aliases are pushed straight into the instance. InitializeFunction must run
 * before values flow, because SetValue, GetValue and Equate all return early while no instance
 * exists. It can be called again to swap the implementation type, carrying the current input
 * values over. Equate feeds cached values in, executes, and reports the changed bound outputs;
 * Dispose releases the instance.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using MinoVel.CalcController;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using Beldeno.Tools;

#endregion

namespace MinoVel.Calculator
    {
        /// <summary>
        ///     Задача - функциональный блок, который может быть вычислен
        /// </summary>
        public sealed class ObjectTask : IDisposable
            {
                /// <summary>
                ///     Логгер
                /// </summary>
                private readonly ILog _logger;

                /// <summary>
                /// Task display name and owner name, used in log messages and ToString; _taskName
                /// also becomes the instance's Name.
                /// </summary>
                private string _ownerName;
                private string _taskName;

                /// <summary>
                ///     Экземпляр загруженной библиотеки задачи
                /// </summary>
                private IFbFunction _fbInstance;

                /// <summary>
                ///     Загрузилась ли библиотека
                /// </summary>
                private bool _isSuccessLoad;

                /// <summary>
                ///     Текст ошибки загрузки библиотеки
                /// </summary>
                private string _textErrorLoad;

                /// <summary>
                ///     Признак, следует ли запускать задачу всегда
                /// </summary>
                private bool _alwaysRun;

                /// <summary>
                ///     Константы для задания входных вводов
                /// </summary>
                private IEnumerable<TaskAlias> _constAliases;

                /// <summary>
                ///     Соответствия входных алиасов
                /// </summary>
                private readonly Dictionary<Guid, List<string>> _inputAliasBindings =
                    new Dictionary<Guid, List<string>>();

                /// <summary>
                ///     Соответствия выходных алиасов
                /// </summary>
                private readonly Dictionary<string, Guid> _outputAliasBindings = new Dictionary<string, Guid>();

                #region Свойства

                /// <summary>
                ///     Ид задачи
                /// </summary>
                public Guid Id { get; private set; }

                /// <summary>
                ///     Загрузилась ли библиотека
                /// </summary>
                public bool IsSuccessLoad
                    {
                        get
                            {
                                return _isSuccessLoad;
                            }
                    }

                /// <summary>
                ///     Текст ошибки загрузки библиотеки
                /// </summary>
                public string TextErrorLoad
                    {
                        get
                            {
                                return _textErrorLoad;
                            }
                    }

                /// <summary>
                ///     Экземпляр загруженной библиотеки задачи
                /// </summary>
                public IFbFunction Task
                    {
                        get
                            {
                                return _fbInstance;
                            }
                    }

                /// <summary>
                ///     Занята ли задача
                /// </summary>
                public bool IsBusy { get; private set; }

                /// <summary>
                ///     Первый проход выполнения функции
                /// </summary>
                public bool FirstLap
                    {
                        get
                            {
                                // Reads false while no instance is loaded, and writes are dropped
                                // in that state; the flag is not copied to a new instance by
                                // InitializeFunction.
                                return _fbInstance != null && _fbInstance.FirstLap;
                            }
                        set
                            {
                                if (_fbInstance != null)
                                        _fbInstance.FirstLap = value;
                            }
                    }

                /// <summary>
                ///     Свойства, которые необходимо отслеживать
                /// </summary>
                public IEnumerable<Guid> Subscribes
                    {
                        get
                            {
                                // Dictionary.Keys is a live view, so callers see later binding
                                // changes made by UpdateInput or Initialize.
                                return _inputAliasBindings.Keys;
                            }
                    }

                #endregion

                /// <summary>
                ///     .ctor
                /// </summary>
                public ObjectTask(NodeTask functionalBlock, string ownerName, log4net.ILog logger)
                    {
                        if (logger == null)
                                throw new ArgumentNullException("logger");

                        // Id is fixed at construction; Initialize can later reapply names,
                        // bindings and flags from another NodeTask but never changes Id.
                        Id = functionalBlock.Id;
                        _ownerName = ownerName;
                        Initialize(functionalBlock);
                        _logger = logger;
                    }

                /// <summary>
                /// Rebuilds all alias state from the block without touching a loaded instance, so
                /// new constants and AlwaysRun reach an existing function only when
                /// InitializeFunction runs again.
                /// </summary>
                public void Initialize(NodeTask functionalBlock)
                    {
                        _taskName = functionalBlock.DisplayName;
                        CreateBindings(functionalBlock.Aliases);
                        InitializeConstantAliases(functionalBlock.Aliases);
                        _alwaysRun = functionalBlock.AlwaysRun;
                    }

                private void InitializeConstantAliases(IEnumerable<TaskAlias> aliases)
                    {
                        // Where is lazy, so the stored query re-filters the original alias
                        // sequence each time InitializeFunction enumerates it.
                        _constAliases = aliases.Where(a => a.IsConstant());
                    }

                private void CreateBindings(IEnumerable<TaskAlias> aliases)
                    {
                        // Both maps are cleared first so that a repeated Initialize leaves no
                        // stale bindings behind.
                        _inputAliasBindings.Clear();
                        _outputAliasBindings.Clear();
                        foreach (var alias in aliases)
                            {
                                // Aliases without a property id are unbound and never appear in
                                // either map.
                                if (!alias.PropertyId.HasValue)
                                        continue;
                                
                                // Several input aliases may share one property id, hence a list
                                // per key, while each output alias name maps to exactly one
                                // property id.
                                if (alias.IsInput)
                                    {
                                        _inputAliasBindings.AddOrUpdateCollection(alias.PropertyId.Value,alias.NameInternal);
                                    }
                                else
                                        _outputAliasBindings.AddOrUpdate(alias.NameInternal, alias.PropertyId.Value);
                            }
                    }

                /// <summary>
                /// Applies a change to a single alias and returns true when its input binding
                /// changed; oldBinding returns the property the alias was bound to before, or null.
                /// </summary>
                public bool UpdateInput(TaskAlias alias, out Guid? oldBinding)
                    {
                        oldBinding = null;

                        if (!alias.IsInput)
                                return false;

                        // Constants are sent to the loaded instance immediately and never enter
                        // the binding map, so the result is false.
                        if (alias.IsConstant())
                            {
                                if (_fbInstance != null)
                                        _fbInstance.UpdateConstants(new List<TaskAlias> {alias});
                                return false;
                            }

                        // Finds the current property for this alias name by scanning every binding
                        // list, and the first list containing the name wins.
                        foreach (var binding in _inputAliasBindings)
                            {
                                if (!binding.Value.Contains(alias.NameInternal))
                                        continue;
                                oldBinding = binding.Key;
                                break;
                            }


                        // Nullable comparison: an unchanged binding, including both being null,
                        // means there is nothing to do. For example, an alias bound to P and still
                        // bound to P returns false with oldBinding set to P.
                        if (oldBinding == alias.PropertyId)
                                return false;

                        // PropertyId is non-null here, because a null value with a null old
                        // binding already returned above.
                        if (!oldBinding.HasValue)
                            {
                                _inputAliasBindings.AddOrUpdateCollection(alias.PropertyId.Value, alias.NameInternal);
                                return true;
                            }

                        // Moves the alias off its old property and drops that key once its list is
                        // empty, so Subscribes stops listing a property that no alias reads.
                        var aliases = _inputAliasBindings[oldBinding.Value];
                        aliases.Remove(alias.NameInternal);
                        if (!aliases.Any())
                                _inputAliasBindings.Remove(oldBinding.Value);
                        // A null PropertyId only unbinds the alias, and this is still reported as
                        // a change.
                        if (alias.PropertyId.HasValue)
                                _inputAliasBindings.AddOrUpdateCollection(alias.PropertyId.Value, alias.NameInternal);
                        return true;
                    }

                /// <summary>
                /// Output counterpart: looks up the alias name's current target property, then
                /// rebinds it, unbinds it when PropertyId is null, or returns false when nothing
                /// changed.
                /// </summary>
                public bool UpdateOutput(TaskAlias alias, out Guid? oldBinding)
                    {
                        oldBinding = null;

                        if (alias.IsInput)
                                return false;

                        Guid binding;
                        if (_outputAliasBindings.TryGetValue(alias.NameInternal, out binding))
                                oldBinding = binding;

                        if (oldBinding == alias.PropertyId)
                                return false;

                        if (!alias.PropertyId.HasValue)
                            {
                                _outputAliasBindings.Remove(alias.NameInternal);
                                return true;
                            }

                        _outputAliasBindings.AddOrUpdate(alias.NameInternal, alias.PropertyId.Value);
                        return true;
                    }

                /// <summary>
                /// Replaces the function instance with a new object of funcType. Order matters:
                /// current input values are read before the old instance is disposed, then the new
                /// one is configured, initialized, given those values and finally given the
                /// constants.
                /// </summary>
                public void InitializeFunction(Type funcType)
                    {
                        var previousValues = new Dictionary<string, List<PropertyValue>>();
                        //Запоминаем значения свойств функции
                        if (_fbInstance != null)
                            {
                                // Each input's value is captured with an empty property id and
                                // keyed by input name, so SetValues can hand it to the new
                                // instance's input of the same name.
                                foreach (var input in _fbInstance.Inputs)
                                        previousValues.Add(input.Name,
                                            new List<PropertyValue> {input.ExtractPropertyValue(Guid.Empty)});
                                DisposeFunction();
                            }

                        try
                            {
                                // The as-cast yields null rather than throwing when funcType does
                                // not implement IFbFunction. A constructor failure lands in the
                                // catch and leaves _fbInstance null, since DisposeFunction already
                                // cleared it.
                                _fbInstance = Activator.CreateInstance(funcType) as IFbFunction;
                            }
                        catch (Exception ex)
                            {
                               _logger.Error(string.Format("Не удалось создать экземпляр класса, task={0}, node={1}", _taskName, _ownerName),ex);
                                return;
                            }

                        /*чтобы не падало, если в либе не FbFunction*/
                        if (_fbInstance == null)
                            {
                                _logger.ErrorFormat("Не удалось создать экземпляр класса, task={0}, node={1}",
                                    _taskName, _ownerName);
                                return;
                            }

                        try
                            {
                                _fbInstance.AlwaysRun = _alwaysRun;
                                _fbInstance.Name = _taskName;
                                _fbInstance.Initialize();
                                // The values are restored after Initialize so they are the last
                                // ones written; on a first load the dictionary is empty.
                                _fbInstance.SetValues(previousValues);

                                // The constructor always runs Initialize, which assigns
                                // _constAliases, so in practice this holds.
                                if (_constAliases != null)
                                        _fbInstance.UpdateConstants(_constAliases);

                                _isSuccessLoad = true;
                            }
                        catch (Exception ex)
                            {
                                var msgError = "Не удалось загрузить библиотеку ФБ: " + _taskName + " для объекта " +
                                               _ownerName;
                                // A type-load failure carries per-loader messages, which are
                                // appended one per line to the log text; TextErrorLoad keeps only
                                // the outer message.
                                if (ex is ReflectionTypeLoadException)
                                    {
                                        msgError += ". Причины: ";
                                        foreach (var ldrEx in (ex as ReflectionTypeLoadException).LoaderExceptions)
                                                msgError += (ldrEx.Message + Environment.NewLine);
                                    }





                                _logger.Error(msgError, ex);
                                _isSuccessLoad = false;
                                _textErrorLoad = ex.Message;
                            }
                    }

                /// <summary>
                /// Pushes one property value into every input alias bound to that property; a null
                /// value, a missing instance or an unbound property is ignored silently.
                /// </summary>
                public void SetValue(PropertyValue value)
                    {
                        if (value == null)
                                return;

                        if (_fbInstance == null)
                                return;

                        List<string> aliases;
                        if (!_inputAliasBindings.TryGetValue(value.PropertyId, out aliases))
                                return;

                        // Distinct keeps ToDictionary from throwing on a repeated alias name, and
                        // each alias receives a one-element list holding the same value.
                        _fbInstance.SetValues(aliases.Distinct().ToDictionary(v => v, v => new List<PropertyValue> {value}));
                    }

                /// <summary>
                /// Reads a bound property's value back from the instance and returns null when
                /// there is no instance, no binding, or no initialized input.
                /// </summary>
                public PropertyValue GetValue(Guid propertyId)
                    {
                        if (_fbInstance == null)
                                return null;

                        List<string> aliases;
                        if (!_inputAliasBindings.TryGetValue(propertyId, out aliases))
                                return null;


                        // выбираем первый вход, который уже проинициализирован
                        foreach (var alias in aliases.Distinct())
                            {
                                // Alias names with no matching input are skipped, and the
                                // requested property id is passed to ExtractPropertyValue.
                                var leg = _fbInstance.Inputs.FirstOrDefault(i => i.Name == alias);
                                if (leg!=null && leg.IsInitailized)
                                    return leg.ExtractPropertyValue(propertyId);
                            }

                        return null;
                    }

                /// <summary>
                /// True exactly when the property is one of the Subscribes keys.
                /// </summary>
                public bool PropSubscribed(Guid propertyId)
                    {
                        return _inputAliasBindings.ContainsKey(propertyId);
                    }
                /// <summary>
                /// Runs one calculation step: maps cached property values onto input aliases,
                /// executes, collects the changed bound outputs, then resets the instance. The
                /// result is false with null changedAliases when there is no instance or when
                /// preparing the inputs throws.
                /// </summary>
                public bool Equate(Dictionary<Guid, List<PropertyValue>> valuesCache,out IEnumerable<PropertyValue> changedAliases)
                    {
                        var res = false;
                        changedAliases = null;
                        if (_fbInstance == null)
                                return false;
                        try
                            {
                                // IsBusy stays true for the whole step, and the finally block
                                // clears it on every path.
                                IsBusy = true;
                                var inputs = PrepareInputs(valuesCache);
                                // An execution failure is caught and logged here, but outputs are
                                // still read afterwards, so any outputs marked dirty before the
                                // failure are still reported and the step returns true.
                                try
                                    {
                                        _fbInstance.SetValues(inputs);
                                        var errResult = _fbInstance.Execute();
                                        if (!String.IsNullOrEmpty(errResult))
                                                _logger.ErrorFormat("{0}: Ошибки при исполнении функции {1}", this, errResult);
                                    }
                                catch (Exception ex)
                                    {
                                        _logger.Error(String.Format("{0}: Ошибки при исполнении функции", this), ex);
                                    }
                                changedAliases = PrepareChangedAliases();
                                res = true;
                                // ResetValues runs only after outputs are collected; res is
                                // already true, so a failure here is logged at debug level and the
                                // method still returns true.
                                _fbInstance.ResetValues();
                            }
                        catch (Exception ex)
                            {
                                _logger.Debug(String.Format("{0}: Ошибки при вычислении", this), ex);
                            }
                        finally
                            {
                                IsBusy = false;
                            }

                        return res;
                    }

                /// <summary>
                /// Returns null when there is no instance or no outputs collection, and otherwise a
                /// list that may be empty.
                /// </summary>
                private IEnumerable<PropertyValue> PrepareChangedAliases()
                    {
                        if (_fbInstance == null || _fbInstance.Outputs == null)
                                return null;

                        var tmpChangedAliases = new List<PropertyValue>();

                        foreach (var output in _fbInstance.Outputs)
                            {
                                Guid propertyId;

                                // An output is reported only if it is dirty, not in error, and its
                                // name is bound to a property; its value is extracted under that
                                // property id.
                                if (output.IsDirty && !output.IsError && _outputAliasBindings.TryGetValue(output.Name, out propertyId))
                                        tmpChangedAliases.Add(output.ExtractPropertyValue(propertyId));
                            }


                        return tmpChangedAliases;
                    }

                /// <summary>
                /// Builds the alias-name-to-values map for SetValues. Example: the cache holds P1
                /// -&gt; [v] and P1 is bound to aliases a and b, so both a and b receive [v].
                /// Properties missing from the cache leave their aliases out, and a null cache
                /// yields null.
                /// </summary>
                private Dictionary<string, List<PropertyValue>> PrepareInputs(Dictionary<Guid, List<PropertyValue>> cache)
                    {
                        if (cache == null)
                                return null;

                        var inputs = new Dictionary<string, List<PropertyValue>>();

                        foreach (var binding in _inputAliasBindings)
                            {
                                List<PropertyValue> propValues;
                                if (!cache.TryGetValue(binding.Key, out propValues))
                                        continue;

                                foreach (var alias in binding.Value)
                                    
                                        inputs.AddOrUpdateCollection(alias, propValues);
                            }

                        return inputs;
                    }

                /// <summary>
                /// Dispose failures are logged and swallowed, and the field is cleared regardless,
                /// so InitializeFunction can always continue with a fresh instance.
                /// </summary>
                public void DisposeFunction()
                    {
                        if (_fbInstance != null)
                            {
                                try
                                    {
                                        _fbInstance.Dispose();
                                    }
                                catch
                                    {
                                   _logger.Error(String.Format("{0}: Ошибка при уничтожении задачи", this));
                                    }
                            }
                        _fbInstance = null;
                    }

                public void Dispose()
                    {
                        DisposeFunction();
                    }

                /// <summary>
                /// Serves as the prefix in this class's log messages.
                /// </summary>
                public override string ToString()
                    {
                        return String.Format("{0} в {1} {2}", _taskName, _ownerName,
                            Task == null ? "функции нет" : "функция есть");
                    }
            }
    }
