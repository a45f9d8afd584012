using System;
using System.Collections.Generic;
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Value;
using Xunit;

namespace MinoVel.Tests
{
    public class ValueTests
    {
        [Fact]
        public void ContainersSurviveTheBytesTheyTravelAs()
        {
            var values = new ValueContainer[]
            {
                ValueContainer.Create(-42), ValueContainer.Create(new[] { 1.5, -2.25 }),
                ValueContainer.Create("текст"), ValueContainer.Create(new short[] { 7, -8 }), ValueContainer.Create(new sbyte[] { -1, 5 })
            };
            foreach (var vc in values)
            {
                var back = ValueContainer.Parse(vc.ConvertValueToBytes(), vc.DataType);
                Assert.Equal(vc.GetObject(), back.GetObject());
            }
        }

        [Fact]
        public void TextIsParsedByTheRulesOfTheTargetType()
        {
            Assert.True(ValueContainer.Parse("1", EDataType.Boolean).GetBool());
            Assert.Equal(new[] { true, false }, ValueContainer.Parse("true 0", EDataType.Array | EDataType.Boolean).GetObject());
            Assert.Null(ValueContainer.Parse("abc", EDataType.Int32));
        }

        [Fact]
        public void PropertyValueRoundTripsThroughJson()
        {
            var value = PropertyValue.Create(Guid.NewGuid(), ValueContainer.Create(12.5), new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), Quality.GOOD_LOCAL_OVERRIDE, null, Guid.NewGuid());
            var json = JsonHelper.SerializeObject(new List<PropertyValue> { value });

            var back = JsonHelper.DeserializeObject<List<PropertyValue>>(json)[0];
            Assert.Equal(value.PropertyId, back.PropertyId);
            Assert.Equal(value.UserId, back.UserId);
            Assert.Equal(Quality.GOOD_LOCAL_OVERRIDE, back.Quality);
            Assert.Equal(12.5, back.ValueContainer.GetDouble());
            Assert.Equal(value.CreationTime, back.CreationTime.ToUniversalTime());
        }

        [Fact]
        public void CommandLineBecomesTypedData()
        {
            var clp = new CommandLineParser(new[] { "Install", "-Port", "8080", "-safemode", "-Name", "node" });
            var data = clp.ToDynamicData();

            Assert.Equal(8080, data.GetInt("port"));
            Assert.True(data.GetBoolOrFalse("safemode"));
            Assert.True(data.GetBoolOrFalse("install"));
            Assert.Equal("node", data.GetString("name"));
            Assert.Null(data.GetInt("name"));
        }
    }
}
