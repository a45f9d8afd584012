/*
 * Time discretization steps, from None (0) up to Month.
 */
namespace MinoVel.Entities
{
    public enum EDiscreteType
    {
        None, //Переодчитывать нет смысла
        Second,
        Minute,
        Hour,
        Day,
        Month
    }
}
