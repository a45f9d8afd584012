using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using MinoVel.Templates.Fb;
using Xunit;

namespace MinoVel.Tests
{
    /// <summary>
    /// A native function block driven as the calculator drives it: SetValues, Execute, ResetValues.
    /// </summary>
    public class FunctionBlockTests
    {
        private static Dictionary<string, List<PropertyValue>> Inputs(int seconds, params (string leg, int value, Quality quality)[] values) =>
            values.ToDictionary(v => v.leg, v => new List<PropertyValue>
            {
                PropertyValue.Create(Guid.Empty, ValueContainer.Create(v.value), quality: v.quality, updateTime: DateTime.UtcNow.AddSeconds(seconds))
            });

        [Fact]
        public void SumTakesTheLowestQualityOfItsInputs()
        {
            var sum = new SumTask();
            sum.Initialize();

            sum.SetValues(Inputs(1, Enumerable.Range(1, 10).Select(i => ($"In{i:00}", i, Quality.GOOD)).ToArray()));
            Assert.Equal(string.Empty, sum.Execute());
            Assert.Equal(55, sum.Summ.Value);
            Assert.Equal(Quality.GOOD, sum.Summ.Quality);
            sum.ResetValues();

            sum.SetValues(Inputs(2, ("In03", 30, Quality.UNCERTAIN)));
            sum.Execute();
            Assert.Equal(82, sum.Summ.Value);
            Assert.Equal(Quality.UNCERTAIN, sum.Summ.Quality);
        }
    }
}
