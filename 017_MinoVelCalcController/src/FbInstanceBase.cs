/*
 * Implements a function block that finds its input legs, output legs and nested blocks by
 * reflection, loads incoming property values into the inputs and runs the derived block's logic.
 * Initialize must run first, and each cycle then calls SetValues, Execute and ResetValues.
 * UpdateConstants writes default values into legs by name. Execute skips the work when no input is
 * dirty, unless AlwaysRun is set, and with ErrorBrake marks every output BAD when an input is bad.
 * The three private lists are rebuilt by Initialize and read by the other members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;

namespace MinoVel.CalcController
{
    public abstract class FbInstanceBase : MarshalByRefObject, IFbFunction
    {
        /// <summary>
        /// Reduces several values that arrive for one input to a single value; the default filter
        /// keeps the last one.
        /// </summary>
        readonly IFilter<PropertyValue> _inputFilter = new DefaultFilter();

        protected FbInstanceBase()
        {
            // Every block starts with the name "root", which ToString and ShowMessage use until a
            // caller assigns another name.
            Name = "root";
        }

        public PropertyValue DoFilterInputValues(IEnumerable<PropertyValue> values)
        {
            return _inputFilter.FilterValues(values);
        }

        protected abstract void OnExecute();
        protected abstract void OnInitailize();

        #region Props

        public bool AlwaysRun { get; set; }

        public string Name { get; set; }

        public bool Executed { get; private set; }

        public bool FirstLap { get; set; }

        public DateTime LastExecuteTime { get; private set; }

        private readonly List<FbLeg> _inputs = new List<FbLeg>();
        public IEnumerable<FbLeg> Inputs
        {
            get { return _inputs; }
        }
        private readonly List<FbLeg> _outputs = new List<FbLeg>();
        public IEnumerable<FbLeg> Outputs
        {
            get { return _outputs; }
        }
        private readonly List<IFbFunction> _innerFbs = new List<IFbFunction>();

        #endregion

        #region IFbFunction implementation

        /// <summary>
        /// Устанавливает значения входящих дублей
        /// Filtering changed for multiple inputs
        /// </summary>
        /// <param name="inputs"></param>
        public void SetValues(Dictionary<string, List<PropertyValue>> inputs)
        {
            if (inputs == null || !inputs.Any())
                return;
            foreach (var input in inputs)
            {
                if (input.Value == null || !input.Value.Any())
                    continue;
                PropertyValue value;

                // A single value skips the filter; with the default filter, the values v1, v2, v3
                // for one key resolve to v3.
                if (input.Value.Count == 1)
                    value = input.Value.FirstOrDefault();
                else
                    value = DoFilterInputValues(input.Value);


                if (value == null)
                    continue;

                // Only the first input leg with this name is set, outputs are never matched, and
                // keys with no matching input are ignored.
                var inputToSet = _inputs.FirstOrDefault(i => i.Name == input.Key);
                if (inputToSet != null)
                    inputToSet.SetPropertyValue(value);
            }
        }

        /// <summary>
        /// Вызывает функцию для расчета
        /// </summary>
        /// <returns></returns>
        public string Execute()
        {
            // An empty string comes back when the block is skipped or succeeds; the exception
            // message comes back when OnExecute throws.
            var errors = string.Empty;

            //Если ни одна входная нога не обновилась, функция не выполняется
            if (!AlwaysRun)
                if (Inputs.All(i => !i.IsDirty))
                    return errors;

            //Проверить включен ли режим блокировки при ошибке
            if (ErrorBrake)
                //и есть ли какие то плохие входные сигналы
                if (Inputs.Any(i => i.IsError))
                {
                    // Outputs go BAD without OnExecute running, and Executed and LastExecuteTime
                    // keep their old values. This path is reached only when some input is dirty or
                    // AlwaysRun is set.
                    SetErrorToOutputs();
                    return errors;
                }

            try
            {
                OnExecute();

                // Executed is only ever assigned true here, so it stays set after a later failure.
                Executed = true;

                LastExecuteTime = DateTime.UtcNow; 
            }
            catch (Exception ex)
            {
                SetErrorToOutputs();
                errors += ex.Message;
            }

            return errors;
        }

        private void SetErrorToOutputs()
        {
            foreach (var output in Outputs)
            {
                output.SetError();
            }
        }

        /// <summary>
        /// Сбросить дурти у входных\выходных ног
        /// </summary>
        public void ResetValues()
        {
            // Clearing the dirty flags lets the next Execute skip when no new input arrives;
            // nested blocks are reset recursively.
            foreach (var input in _inputs)
            {
                input.Reset();
            }

            foreach (var output in _outputs)
            {
                output.Reset();
            }

            foreach (var fb in _innerFbs)
            {
                fb.ResetValues();
            }
        }

        /// <summary>
        /// Читает все ноги блока функции
        /// </summary>
        public void Initialize()
        {
            // These are the runtime type's public and protected fields plus the derived class's
            // own private fields, but not private fields of base classes. Field values are read
            // after OnInitailize, so the derived block must create its legs there.
            var memberInfos = GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            // Clearing first means a repeated call rebuilds the lists instead of appending
            // duplicates.
            _inputs.Clear();
            _outputs.Clear();
            _innerFbs.Clear();

            OnInitailize();

            foreach (var memberInfo in memberInfos)
            {
                var fieldInfoType = memberInfo.FieldType;
                // Matching uses the declared field type, so a field typed only as FbLeg or
                // FbLeg<T> is not collected.
                if (typeof(IFbFunction).IsAssignableFrom(fieldInfoType))
                {
                    var fb = memberInfo.GetValue(this) as IFbFunction;
                    if (fb != null)
                        _innerFbs.Add(fb);
                }
                else if (fieldInfoType.IsGenericType)
                {
                    if (fieldInfoType.GetGenericTypeDefinition() == typeof(InputFbLeg<>))
                    {
                        var fb = memberInfo.GetValue(this) as FbLeg;
                        if (fb != null)
                            _inputs.Add(fb);
                    }
                    else if (fieldInfoType.GetGenericTypeDefinition() == typeof(OutputFbLeg<>))
                    {
                        var fb = memberInfo.GetValue(this) as FbLeg;
                        if (fb != null)
                            _outputs.Add(fb);
                    }
                }
            }
        }

        /// <summary>
        /// Each alias is matched by NameInternal against input and output leg names, and the first
        /// match wins. Its DefaultValue goes through SetPropertyValue, so it still passes that
        /// method's UpdateTime check.
        /// </summary>
        public void UpdateConstants(IEnumerable<TaskAlias> constAliases)
        {
            var legs = _inputs.Concat(_outputs);

            foreach (var tskConstant in constAliases)
            {
                var constant = legs.FirstOrDefault(i => i.Name == tskConstant.NameInternal);
                if (constant != null)
                {
                    constant.SetPropertyValue(
                        PropertyValue.Create(tskConstant.Id, ValueContainer.Create(tskConstant.DefaultValue, false)));
                }
            }
        }
        #endregion

        /// <summary>
        /// Режим блокировки при ошибке - при любом плохом входе не выполняем логику, в выходы сетим BAD
        /// </summary>
        public bool ErrorBrake { get; set; }

        #region Tools

        /// <summary>
        /// Returns whatever TypeHelper.TryParseFromString leaves in its out value; the parse
        /// success flag is discarded.
        /// </summary>
        public static T CreateDefaultValue<T>(string value)
        {
            return Tools.CreateValue<T>(value);
        }

        public override string ToString()
        {
            return Name;
        }

        #endregion

        #region Dispose
        /// <summary>
        /// Subclasses release their resources by overriding Dispose(bool); the base overload does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// For overrides when want to dispose unmanaged resources
        /// </summary>
        /// <param name="allResources"></param>
        protected virtual void Dispose(bool allResources)
        { }
        #endregion

        #region Messages

        /// <summary>
        /// The arguments are formatted first and the block name is prefixed after, so "x={0}" with
        /// 5 in block "root" gives "root says:x=5".
        /// </summary>
        protected void ShowMessage(string message, params object[] pars)
        {
            if (string.IsNullOrEmpty(message))
                return;
            var msg = string.Format(message, pars);
            msg = string.Format("{0} says:{1}", Name, msg);
            Tools.ShowMessage(msg);
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Использовать только для стандартных типов, date, decimal, string, int...
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public T DeserializeFromJson<T>(string json)
        {
            return Core.Tools.JsonHelper.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Возвращает JSON любого объекта
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string SerializeToJson(object obj)
        {
            return Core.Tools.JsonHelper.SerializeObject(obj);
        }

        #endregion

        public Quality GetInputMinQuality()
        {
            // Returns the lowest quality among all inputs, Good ones included, so a block whose
            // inputs are all Good gets Good.
            return Inputs.Min(i => i.Quality);           
        }
    }
}
