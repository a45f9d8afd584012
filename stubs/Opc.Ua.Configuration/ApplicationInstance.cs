// Stand-in for the OPC UA stack's application setup (package Opc.Ua.Configuration, not served):
// loads the configuration file and keeps the application's certificate record, as MinoVel's OPC UA
// server (026) calls them. There is no wire protocol, so no key is made: the record in the
// certificate store folder holds the subject, key size and validity that a certificate would.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Opc.Ua.Configuration
{
    public class ApplicationInstance
    {
        private ApplicationConfiguration _configuration;

        public string ApplicationName { get; set; }

        public ApplicationType ApplicationType { get; set; }

        /// <summary>Reads the file, looked up in the current folder and then beside the program.</summary>
        public Task<ApplicationConfiguration> LoadApplicationConfiguration(string filePath, bool silent)
        {
            var path = File.Exists(filePath) ? filePath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath);
            if (!File.Exists(path))
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "Configuration file not found: " + filePath);

            var root = XDocument.Load(path).Root;
            string Text(params string[] names) =>
                names.Aggregate(root, (e, n) => e?.Element(n))?.Value.Trim();

            var config = new ApplicationConfiguration
            {
                ApplicationName = Text("ApplicationName") ?? ApplicationName,
                ApplicationUri = Text("ApplicationUri"),
                ApplicationType = Text("ApplicationType") is string type
                    ? (ApplicationType)Enum.Parse(typeof(ApplicationType), type)
                    : ApplicationType
            };
            config.SecurityConfiguration.ApplicationCertificate.StorePath =
                Text("SecurityConfiguration", "ApplicationCertificate", "StorePath");
            config.SecurityConfiguration.ApplicationCertificate.SubjectName =
                Text("SecurityConfiguration", "ApplicationCertificate", "SubjectName") ?? "CN=" + config.ApplicationName;
            var addresses = root.Element("ServerConfiguration")?.Element("BaseAddresses")?.Elements("BaseAddress");
            foreach (var address in addresses ?? Enumerable.Empty<XElement>())
                config.ServerConfiguration.BaseAddresses.Add(address.Value.Trim());

            _configuration = config;
            return Task.FromResult(config);
        }

        /// <summary>Makes the certificate record when the store has none; false when the record
        /// there is unreadable, expired or has a smaller key than asked.</summary>
        public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize, ushort lifeTimeInMonths)
        {
            var certificate = _configuration.SecurityConfiguration.ApplicationCertificate;
            var store = Environment.ExpandEnvironmentVariables(certificate.StorePath);
            var file = Path.Combine(store, _configuration.ApplicationName + ".cert");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(store);
                File.WriteAllLines(file, new[]
                {
                    certificate.SubjectName,
                    minimumKeySize.ToString(CultureInfo.InvariantCulture),
                    DateTime.UtcNow.AddMonths(lifeTimeInMonths).ToString("o", CultureInfo.InvariantCulture)
                });
                return Task.FromResult(true);
            }

            var lines = File.ReadAllLines(file);
            var valid = lines.Length == 3 && lines[0] == certificate.SubjectName &&
                        int.TryParse(lines[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var keySize) &&
                        keySize >= minimumKeySize &&
                        DateTime.TryParse(lines[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var notAfter) &&
                        notAfter > DateTime.UtcNow;
            return Task.FromResult(valid);
        }
    }
}
