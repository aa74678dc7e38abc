/*
 * Serializes values of several kinds with ParametersSerializer to text and reads them back with
 * the generic and the Type-taking Deserialize. It also checks that text which does not fit the
 * target type throws.
 */
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class ParametersSerializerTests
{
    public class Order
    {
        public string Number { get; set; }
        public List<decimal> Lines { get; set; }
    }

    [Fact]
    public void StoredParameterValuesRoundTrip()
    {
        var when = new DateTime(2026, 12, 14, 8, 30, 0, DateTimeKind.Utc);
        var id = Guid.NewGuid();

        Assert.Equal("text", ParametersSerializer.Deserialize<string>(ParametersSerializer.Serialize("text")));
        Assert.Equal(42.5m, ParametersSerializer.Deserialize<decimal>(ParametersSerializer.Serialize(42.5m)));
        Assert.Equal(when, ParametersSerializer.Deserialize<DateTime>(ParametersSerializer.Serialize(when)));
        // The Type overload returns object, so the value is compared as a boxed Guid.
        Assert.Equal(id, ParametersSerializer.Deserialize(ParametersSerializer.Serialize(id), typeof(Guid)));
        Assert.Equal(new List<string> { "a", "b" },
            ParametersSerializer.Deserialize<List<string>>(ParametersSerializer.Serialize(new List<string> { "a", "b" })));

        // A class with a nested list must round-trip through the same text form as the simple
        // values.
        var order = ParametersSerializer.Deserialize<Order>(
            ParametersSerializer.Serialize(new Order { Number = "A-1", Lines = new List<decimal> { 1, 2.5m } }));
        Assert.Equal("A-1", order.Number);
        Assert.Equal(new List<decimal> { 1, 2.5m }, order.Lines);

        // Null is serialized as null.
        Assert.Null(ParametersSerializer.Serialize(null));
    }

    [Fact]
    public void BadValueFailsToDeserialize()
    {
        // Both a non-number for int and JSON cut off after a property name must throw; the test
        // does not pin the exception type.
        Assert.ThrowsAny<Exception>(() => ParametersSerializer.Deserialize("not a number", typeof(int)));
        Assert.ThrowsAny<Exception>(() => ParametersSerializer.Deserialize("{\"Number\":", typeof(Order)));
    }
}
