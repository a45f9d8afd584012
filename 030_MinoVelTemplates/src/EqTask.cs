/*
 * Mirrors a network variable into a property output and sends a property input back to the network
 * variable, as a function block whose inputs and outputs are legs created with defaults. OnExecute
 * runs three checks in order. First it reads: it copies ChannelIn into PropOut when the channel is
 * dirty and newer than PropOut. Second it writes: it forwards PropIn to ChannelOut, gated on the
 * inherited Executed flag. Third it ages: when neither input is dirty, a good PropOut older than
 * LifeTime seconds is downgraded to an uncertain quality.
 */
using System;
using MinoVel.CalcController;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using QualityConverter = MinoVel.Infrastructure.Common.QualityConverter;

namespace MinoVel.Templates
{
    /// <summary>
    /// Задача чтения и/или записи сетевой переменной. При первом запуске запись не сработает
    /// </summary>
    [Version("1.1", "70A7B7A4-BF7F-4C9F-BF24-64D4CDBFEB68")]
    [Id("44B59D56-92D0-450F-9D67-56A9EEA35A80")]
    [Description("Задача чтения и/или записи сетевой переменной. При первом запуске запись не сработает")]
    [DisplayName("Чтение/запись СП")]
    public sealed class EqTask : NativeTask
    {
        /// <summary>
        /// These aliases are both the names given to the legs and the keys looked up in the
        /// defaultValues dictionary by the second constructor.
        /// </summary>
        private const string AliasBlockBadInit = "BlockBadInit";
        private const string AliasChannelIn = "ChannelIn";
        private const string AliasChannelOut = "ChannelOut";
        private const string AliasPropIn = "PropIn";
        private const string AliasPropOut = "PropOut";
        private const string AliasLifeTime = "LifeTime";

        private readonly InputFbLeg<bool> _blockBadInit;
        private readonly InputFbLeg<object> _propIn;
        private readonly OutputFbLeg<object> _propOut;
        private readonly InputFbLeg<object> _channelIn;
        private readonly OutputFbLeg<object> _channelOut;
        private readonly InputFbLeg<UInt32> _lifeTime;

        /// <summary>
        /// Default constructor
        /// </summary>
        public EqTask()
        {
            // Defaults: BlockBadInit starts true, so BAD channel values are ignored unless
            // configured otherwise. LifeTime starts at 0, which turns off the aging check in
            // OnExecute.
            _blockBadInit = new InputFbLeg<bool>(AliasBlockBadInit, this, ValueContainer.Create(true, true));
            _propIn = new InputFbLeg<object>(AliasPropIn, this, ValueContainer.Create((object)null, true));
            _propOut = new OutputFbLeg<object>(AliasPropOut, this, ValueContainer.Create((object)null, true));
            _channelIn = new InputFbLeg<object>(AliasChannelIn, this, ValueContainer.Create((object)null, true));
            _channelOut = new OutputFbLeg<object>(AliasChannelOut, this, ValueContainer.Create((object)null, true));
            _lifeTime = new InputFbLeg<UInt32>(AliasLifeTime, this, ValueContainer.Create((UInt32) 0, true));
        }

        /// <summary>
        /// Constructor for native function blocks
        /// </summary>
        /// <param name="defaultValues">Default values for inputs</param>
        public EqTask(System.Collections.Generic.IDictionary<string, string> defaultValues)
        {
            string blockBadInitText;
            // A configured default is used only when its key is present and Parse returns
            // non-null. A missing key or an unparsable text falls back to the same default as the
            // parameterless constructor.
            _blockBadInit = new InputFbLeg<bool>(AliasBlockBadInit, this, defaultValues.TryGetValue(AliasBlockBadInit, out blockBadInitText) ? ValueContainer.Parse(blockBadInitText, EDataType.Boolean, true) ?? ValueContainer.Create(true, true) : ValueContainer.Create(true, true));
            string propInText;
            // The object-typed legs parse their default text as EDataType.String, so a configured
            // default reaches them as a string value.
            _propIn = new InputFbLeg<object>(AliasPropIn, this, defaultValues.TryGetValue(AliasPropIn, out propInText) ? ValueContainer.Parse(propInText, EDataType.String, true) ?? ValueContainer.Create((object)null, true) : ValueContainer.Create((object)null, true));
            string propOutText;
            _propOut = new OutputFbLeg<object>(AliasPropOut, this, defaultValues.TryGetValue(AliasPropOut, out propOutText) ? ValueContainer.Parse(propOutText, EDataType.String, true) ?? ValueContainer.Create((object)null, true) : ValueContainer.Create((object)null, true));
            string channelInText;
            _channelIn = new InputFbLeg<object>(AliasChannelIn, this, defaultValues.TryGetValue(AliasChannelIn, out channelInText) ? ValueContainer.Parse(channelInText, EDataType.String, true) ?? ValueContainer.Create((object)null, true) : ValueContainer.Create((object)null, true));
            string channelOutText;
            _channelOut = new OutputFbLeg<object>(AliasChannelOut, this, defaultValues.TryGetValue(AliasChannelOut, out channelOutText) ? ValueContainer.Parse(channelOutText, EDataType.String, true) ?? ValueContainer.Create((object)null, true) : ValueContainer.Create((object)null, true));
            string lifeTimeText;
            _lifeTime = new InputFbLeg<UInt32>(AliasLifeTime, this, defaultValues.TryGetValue(AliasLifeTime, out lifeTimeText) ? ValueContainer.Parse(lifeTimeText, EDataType.UInt32, true) ?? ValueContainer.Create((UInt32) 0, true) : ValueContainer.Create((UInt32) 0, true));
        }

        #region Inputs

        /// <summary>
        /// Инициализация чтения
        /// </summary>
        [Description("Блокировка значений с качеством BAD при чтении ")]
        [DisplayName("Инициализация")]
        [Id("B255F6FB-1C74-4B44-8863-1BB8A6683D80")]
        public InputFbLeg<bool> BlockBadInit
        {
            get { return _blockBadInit; }
        }

        /// <summary>
        /// Значение для записи
        /// </summary>
        [Description("Вход для свойства. Используется для сравнения значения и при записи")]
        [DisplayName("Свойство")]
        [Id("0D52513F-DB82-4DE2-A6F7-E014E6320BDA")]
        public InputFbLeg<object> PropIn
        {
            get { return _propIn; }
        }

        /// <summary>
        /// Значение при чтении
        /// </summary>
        [Description("Выход для свойства. Сюда записывается значение при чтении из сетевой переменной")]
        [DisplayName("Свойство")]
        [Id("D4C68339-4B37-4513-ACD2-6E802684C486")]
        public OutputFbLeg<object> PropOut
        {
            get { return _propOut; }
        }

        /// <summary>
        /// Вход сетевой переменной
        /// </summary>
        [Description("Вход для сетевой переменной")]
        [DisplayName("Сетевая переменная")]
        [Id("30E5583C-51FD-4BF1-BF95-9BD9F163B121")]
        public InputFbLeg<object> ChannelIn
        {
            get { return _channelIn; }
        }

        /// <summary>
        /// Выход для записи значения
        /// </summary>
        [Description("Выход для сетевой переменной, используется при записи в СП")]
        [DisplayName("Сетевая переменная")]
        [Id("711D8647-1F50-460C-92CB-059659FC877C")]
        public OutputFbLeg<object> ChannelOut
        {
            get { return _channelOut; }
        }        


        /// <summary>
        /// Время жизни значения
        /// </summary>
        [Description("Время жизни значения в секундах")]
        [DisplayName("Время жизни")]
        [Id("9C3C62F9-907B-4207-8958-693F35103D5F")]
        public InputFbLeg<UInt32> LifeTime
        {
            get { return _lifeTime; }
        }

        #endregion
        
        /// <summary>
        /// Control logics execution body
        /// </summary>
        protected override void OnExecute()
        {
            //Проверка необходимости чтения из СП
            if (_channelIn.IsDirty && (!BlockBadInit.Value || _channelIn.Quality != Quality.BAD))
            {
                //Проверка наличия нового значения в СП
                if (_channelIn.UpdateTime > _propOut.UpdateTime)
                {
                    // object.Equals treats two nulls as equal and compares boxed values by value,
                    // so an unchanged number counts as a repeat rather than a change.
                    if (_propOut.Quality == _channelIn.Quality
                        && object.Equals(_propOut.Value, _channelIn.Value))
                    {
                        // For a repeat of the same value and quality, Value is assigned again but
                        // the original CreationTime is put back. The net effect is that the
                        // lifetime check keeps measuring age from when this value first arrived.
                        var creationTime = _propOut.CreationTime;
                        _propOut.Value = _channelIn.Value;
                        _propOut.CreationTime = DateTime.UtcNow;
                        _propOut.CreationTime = creationTime;
                    }
                    else
                    {
                        // A changed value or quality is taken from the channel leg as a whole
                        // through SetValue, instead of assigning the fields one by one.
                        _propOut.SetValue(_channelIn);
                    }
                }
            }

            //Проверка необходимости записи
            if (_propIn.IsDirty && Executed)
            {
                //Если есть изменения запись
                if (_propIn.Quality != _propOut.Quality
                    || _propIn.CreationTime != _propOut.CreationTime
                    || !object.Equals(_propIn.Value, _propOut.Value))
                {
                    // Nothing is written when PropIn matches PropOut on quality, creation time and
                    // value. A value equal to the last one read is therefore not sent back to the
                    // network variable.
                    _channelOut.SetValue(_propIn);
                }
            }
            //Проверка жизни
            if (!_channelIn.IsDirty && !_propIn.IsDirty && _lifeTime.IsInitailized && _propOut.IsInitailized && QualityConverter.IsGood(_propOut.Quality) && _propOut.Quality!= Quality.BAD_NOT_CONNECTED)
            {
                // Example: with LifeTime 30 and a PropOut created 31 seconds ago, 31 >= 30, so the
                // value is downgraded. With LifeTime 0 the second condition fails and no downgrade
                // ever happens.
                if ((DateTime.UtcNow - _propOut.CreationTime).TotalSeconds >= _lifeTime.Value && _lifeTime.Value>0)
                {
                    // Only the quality changes; the last value stays on PropOut so it can still be
                    // used.
                    _propOut.Quality = Quality.UNCERTAIN_LAST_USABLE;
                    // Resetting CreationTime restarts the age count from the moment of the
                    // downgrade.
                    _propOut.CreationTime = DateTime.UtcNow;
                }
            }

        }

        /// <summary>
        /// Nothing needs setting up here, because all state lives in the legs created by the
        /// constructors.
        /// </summary>
        protected override void OnInitailize()
        {
        }
    }
}
