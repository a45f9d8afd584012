/*
 * Rewrites three connection strings in an XML config file named on the command line. Main echoes
 * its arguments, waits for a key and points confPath at args[0]. WriteCS then updates the Main,
 * Event and Arch entries, and SaveXML writes the re-indented document back to that same path. A
 * missing file returns 1 with nothing written.
 */
using System;
using System.IO;
using System.Xml;

namespace MwConfigHandler
{
    class Program
    {
        public static int OK = 0;
        public static int CONF_FILE_NOT_FOUND = 1;
        public static string confPath = @"..\..\..\MinoVel.Manager.exe.Config";
        /// <summary>
        /// Argument positions are the config path, then the Main, Event and Arch strings; fewer
        /// than four arguments throws on the first missing index.
        /// </summary>
        public static int CONF_PATH_IND = 0;
        public static int MAIN_C_S_IND = 1;
        public static int EVENT_C_S_IND = 2;
        public static int ARCH_C_S_IND = 3;

        static int Main(string[] args)
        {
            Console.WriteLine(args[CONF_PATH_IND]);
            Console.WriteLine();
            Console.WriteLine(args[MAIN_C_S_IND]);
            Console.WriteLine();
            Console.WriteLine(args[ARCH_C_S_IND]);
            Console.WriteLine();
            Console.WriteLine(args[EVENT_C_S_IND]);
            Console.Read();
            // SaveXML writes to this field, so it must be set before saving.
            confPath = args[CONF_PATH_IND];
            string text;
            try
            {
                text = File.ReadAllText(confPath);
            }
            catch (FileNotFoundException)
            {
                return CONF_FILE_NOT_FOUND;
            }
            
            XmlDocument text_xml = new XmlDocument();
            text_xml.LoadXml(text);
            WriteCS(text_xml, "Main", args[MAIN_C_S_IND]);
            WriteCS(text_xml, "Event", args[EVENT_C_S_IND]);
            WriteCS(text_xml, "Arch", args[ARCH_C_S_IND]);
            SaveXML(text_xml);
            Console.WriteLine("end programm");
            Console.Read();
            return OK;
        }
        public static void WriteCS(XmlDocument xmlDoc, string name, string value)
        {
            // Only the first add element with a matching name changes; with no match the indexer
            // yields null and this throws.
            xmlDoc.SelectNodes("//add[@name='"+name+"']")[0]
                .Attributes["connectionString"].Value = value;
        }
        public static string FormatXml(string xml)
        {
            try
            {
                // If parsing fails, the unformatted text is saved as is.
                return System.Xml.Linq.XDocument.Parse(xml).ToString();
            }
            catch (Exception) { return xml; }
        }

        public static void SaveXML(XmlDocument xmlDoc){
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            xmlDoc.WriteTo(xw);
            File.WriteAllText(confPath, FormatXml(sw.ToString()));
        }
    }
}
