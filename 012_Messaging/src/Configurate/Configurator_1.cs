/*
 * Builds a GateManager from an XML configuration element in a fixed order. Storage drivers are
 * registered first, then transports are created and started, then a converter is created, and last
 * one gate is added for each gate element, each pairing a channel with a queue. Storage driver
 * types and transport servers are kept in static dictionaries keyed by their configured names.
 * Gate elements therefore find their channel and storage only through names registered in the
 * earlier steps. All types are loaded by reflection from the qualified names given in the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Common.Converters;
using Common.Interfaces;
using Common.Utils;
using Messaging.Gates;

namespace Messaging.Configurate
{
    /// <summary>
    /// конфигурирует по схеме Management conf 1.0
    /// </summary>
    internal class Configurator_1 : IConfigurator
    {
        /// <summary>
        /// возвращает сконфигурированные менеджеры
        /// </summary>
        public GateManager Configurate(XElement xel)
        {
            // The order matters: CreateChannel and CreateQueue look up _dicTransport and
            // _dicStorage, which only the first two steps fill.
            ConfigurateStorageDrivers(xel.Element("storage-drivers"));
            var transports = ConfigurateTransports(xel.Element("transports"));
            var conv = ConfigurateConverter(xel.Element("converter"));
            return ConfigurateGates(transports, conv, xel.Element("gates"));
        }

        /// <summary>
        /// создаёт канал связи
        /// </summary>
        private static IChannel CreateChannel(XElement channel)
        {
            // A missing channel element or type attribute yields a null channel. Otherwise the
            // type value must match a transport name registered by ConfigurateTransports, or the
            // dictionary lookup throws.
            if (channel == null) return null;

            var attr = channel.Attribute("type");
            if (attr == null) return null;
            var qn = attr.Value;

            // The end-point text is converted by Construct.Convert and given to the named server,
            // which creates and returns the channel.
            return _dicTransport[qn].AddChannel(Construct.Convert(channel.Attribute("end-point").Value));
        }

        /// <summary>
        /// создаёт очередь
        /// </summary>
        private static INativeMessageQueue CreateQueue(XElement channel)
        {
            var qn = channel.Attribute("type").Value;

            // Creates the registered storage type through its single-string constructor, passing
            // the name attribute. A type without that constructor makes the call throw, and a type
            // that is not an INativeMessageQueue yields null.
            return _dicStorage[qn].GetConstructor(new[] { typeof(string) }).Invoke(new object[] { channel.Attribute("name").Value }) as INativeMessageQueue;
        }

        private static GateManager ConfigurateGates(IServer[] srv, IConverter conv, XElement element)
        {
            // A missing name attribute casts to null and becomes an empty string, which
            // GateManager receives as its id.
            var name = (string)element.Attribute("name");
            var man = new GateManager(srv, name ?? "", conv);
            // Descendants finds gate elements at any depth under the gates element, not only
            // direct children.
            foreach (var gate in element.Descendants("gate"))
            {
                var ch = CreateChannel(gate.Element("channel"));

                var q = CreateQueue(gate.Element("storage"));
                man.Add(ch, q);
            }
            return man;
        }

        private static IConverter ConfigurateConverter(XElement element)
        {
            var qn = element.Attribute("qualified-name").Value;

            // The converter type must have a public parameterless constructor.
            return Type.GetType(qn).GetConstructor(new Type[] { }).Invoke(new object[] { }) as IConverter;
        }

        /// <summary>
        /// словарь имён классов хранилищ
        /// </summary>
        private static IDictionary<string, Type> _dicStorage = new Dictionary<string, Type>();

        private static void ConfigurateStorageDrivers(XElement element)
        {
            foreach (var driver in element.Descendants("storage-driver"))
            {
                // A repeated name overwrites the earlier type. The dictionary is static, so names
                // from an earlier configuration stay visible.
                _dicStorage[driver.Attribute("name").Value] = Type.GetType(driver.Attribute("qualified-name").Value);
            }
        }

        /// <summary>
        /// словарь имён классов и типов транспортов
        /// </summary>
        private static IDictionary<string, Type> _dicTransportType = new Dictionary<string, Type>();

        /// <summary>
        /// словарь имён и серверов
        /// </summary>
        private static IDictionary<string, IServer> _dicTransport = new Dictionary<string, IServer>();

        /// <summary>
        /// конфигурирование транспортов и запуск их на обмен информацией
        /// </summary>
        private static IServer[] ConfigurateTransports(XElement element)
        {
            var ret = new List<IServer>();
            foreach (var t in element.Descendants("transport"))
            {
                var n = t.Attribute("name").Value;
                var qn = t.Attribute("qualified-name").Value;
                var type = Type.GetType(qn);
                _dicTransportType[n] = type;
                // Each transport is built through its int constructor from listen-port and started
                // at once, so servers are listening before any gate exists.
                var si = type.GetConstructor(new[] { typeof(int) }).Invoke(new object[] { int.Parse(t.Attribute("listen-port").Value) }) as IServer;
                _dicTransport[n] = si;
                si.Start();
                ret.Add(si);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// на входе гамма стратегий
        /// </summary>
        public bool CanConfigurate(XElement xel)
        {
            // A root with no version attribute is treated as version 1.0.
            return xel.Attribute("version") == null || xel.Attribute("version").Value == "1.0";
        }
    }
}
