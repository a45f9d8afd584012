namespace MinoVel.OPC
{
    using System;
    using System.Linq;

    public static class AttribExtender
    {
        /// <summary>
        /// Returns the first matching attribute, inherited ones included, and throws
        /// InvalidOperationException when the type has none.
        /// </summary>
        public static T GetAttrib<T>(this Type who)
            where T : class
        {
            T at = who.GetCustomAttributes(typeof(T), true).OfType<T>().FirstOrDefault();
            if (at != null)
            {
                return at;
            }

            throw new InvalidOperationException("Атрибут " + typeof(T).Name + " не задан для класса сервера");
        }
    }
}
