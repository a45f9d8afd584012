/*
 * Adds ten integer input legs of a function block and publishes their total on one output leg.
 * OnInitailize creates every leg with value 0 and Quality.Best. OnExecute then reads all ten
 * inputs, writes their sum and takes the output quality from GetInputMinQuality in the base class.
 * Both methods override NativeTask hooks, and OnExecute depends on OnInitailize having run first,
 * because each leg property stays null until OnInitailize assigns it.
 */
namespace MinoVel.Templates.Fb
{
    using System;
    using MinoVel.CalcController;
    using MinoVel.Infrastructure.Common;

    [DisplayName("Сумма целых чисел"), Id("40AFD6EE-C291-471E-86A2-342FFFEE03A4"), Version("1.0", "34DC64E6-B768-4CF3-AA62-9206D14C8BD9"), Description("Задача суммы до 10 целых чисел")]
    public sealed class SumTask : NativeTask
    {
        /// <summary>
        /// Each input carries its own Id attribute, and the private setters mean only code inside
        /// the class, here OnInitailize, assigns the legs.
        /// </summary>
        [DisplayName("Вход 1"), Id("17718EFE-DE03-4262-B50E-02ED9628C8EF")]
        public InputFbLeg<int> In01 { get; private set; }

        [DisplayName("Вход 2"), Id("5E7A718C-A0D3-4386-9F66-3BA9A5E8BCF0")]
        public InputFbLeg<int> In02 { get; private set; }

        [DisplayName("Вход 3"), Id("1B474BC2-CDD4-458B-9AFE-F0AB9865D0EB")]
        public InputFbLeg<int> In03 { get; private set; }

        [DisplayName("Вход 4"), Id("193F30F1-5A19-48FB-8219-9B154315C731")]
        public InputFbLeg<int> In04 { get; private set; }

        [DisplayName("Вход 5"), Id("86A32827-6094-42A3-99D7-B6F664F27E85")]
        public InputFbLeg<int> In05 { get; private set; }

        [DisplayName("Вход 6"), Id("6034BBB9-6035-4607-B598-876C62FD0AAA")]
        public InputFbLeg<int> In06 { get; private set; }

        [DisplayName("Вход 7"), Id("483D9FD4-6460-479A-B587-402BF168A07F")]
        public InputFbLeg<int> In07 { get; private set; }

        [DisplayName("Вход 8"), Id("6822F9D1-BD60-4505-8029-EE4A9584AE42")]
        public InputFbLeg<int> In08 { get; private set; }

        [DisplayName("Вход 9"), Id("D00A929E-904B-464C-A1C1-A85089C4203C")]
        public InputFbLeg<int> In09 { get; private set; }

        [DisplayName("Вход 10"), Id("F6C10774-5DED-45E2-BD0A-614E10491049")]
        public InputFbLeg<int> In10 { get; private set; }

        /// <summary>
        /// This is the only output leg, and it holds the sum of In01 through In10.
        /// </summary>
        [DisplayName("Сетевая переменная"), Id("EF70372E-24DE-4ED0-88AE-A9B7A2A235A2")]
        public OutputFbLeg<int> Summ { get; private set; }

        protected override void OnExecute()
        {
            // All ten inputs are added, so inputs holding 1 through 10 give 55. An input still at
            // its initial 0 adds nothing.
            Summ.Value = In01.Value + In02.Value + In03.Value + In04.Value + In05.Value + In06.Value + In07.Value + In08.Value + In09.Value + In10.Value;
            // The quality is set right after the value on each execution, using GetInputMinQuality
            // from the base class.
            Summ.Quality = GetInputMinQuality();
        }

        protected override void OnInitailize()
        {
            // Each input starts at value 0 with Quality.Best, so until something writes to it, it
            // adds 0 to the sum. The name string passed first matches the property name.
            In01 = new InputFbLeg<int>("In01", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In02 = new InputFbLeg<int>("In02", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In03 = new InputFbLeg<int>("In03", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In04 = new InputFbLeg<int>("In04", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In05 = new InputFbLeg<int>("In05", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In06 = new InputFbLeg<int>("In06", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In07 = new InputFbLeg<int>("In07", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In08 = new InputFbLeg<int>("In08", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In09 = new InputFbLeg<int>("In09", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            In10 = new InputFbLeg<int>("In10", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
            // The output is built the same way, so before the first OnExecute it reads 0 with
            // Quality.Best.
            Summ = new OutputFbLeg<int>("Summ", this, Infrastructure.Value.ValueContainer.Create(0, true)) { Quality = Quality.Best, Value = 0 };
        }
    }
}
