/*
 * Loads the XML at path and asks each registered configurator in turn whether it understands the
 * document; the first one that accepts it builds the GateManager.
 */
#region

using System;
using System.Xml.Linq;
using Messaging.Configurate;
using Messaging.Gates;

#endregion

namespace Common
{
    public static class Configurator
    {
        private static IConfigurator[] _configurators = new IConfigurator[]
                                                            {
                                                                new Configurator_1(),
                                                            };

        public static GateManager Configurate(string path)
        {
            var el = XElement.Load(path);
            foreach (var c in _configurators)
                if (c.CanConfigurate(el))
                    return c.Configurate(el);

            // Reached only when no configurator accepts the document. Load or parse errors from
            // XElement.Load surface as their own exceptions.
            throw new ArgumentException("Невозможно загрузить конфиг из указанного адреса.");
        }
    }
}
