/*
 * Converts objects to JSON and JSON back to typed values.
 */
namespace MinoVel.CalcController
{
    public interface IExternalTools
    {
        T DeserializeFromJson<T>(string json);

        string SerializeToJson(object obj);
    }
}
