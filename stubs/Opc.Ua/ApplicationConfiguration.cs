// Stand-in for the OPC UA stack's application configuration (package Opc.Ua, not served): the
// settings MinoVel's OPC UA server (026) reads from MinoVel.OPCUA.Config.xml, and the few helpers
// it calls. Loading the file is Opc.Ua.Configuration's ApplicationInstance.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Opc.Ua
{
    public enum ApplicationType
    {
        Server = 0,
        Client = 1,
        ClientAndServer = 2
    }

    public class CertificateIdentifier
    {
        /// <summary>Folder of the application's own certificate.</summary>
        public string StorePath { get; set; }

        public string SubjectName { get; set; }
    }

    public class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; } = new CertificateIdentifier();
    }

    public class ServerConfiguration
    {
        /// <summary>Endpoint URLs the server answers on.</summary>
        public List<string> BaseAddresses { get; } = new List<string>();
    }

    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; } = new SecurityConfiguration();
        public ServerConfiguration ServerConfiguration { get; } = new ServerConfiguration();

        /// <summary>Fails when the configuration cannot serve as the given application type.</summary>
        public Task Validate(ApplicationType applicationType)
        {
            if (string.IsNullOrEmpty(ApplicationName))
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "ApplicationName must be set");
            if (string.IsNullOrEmpty(SecurityConfiguration.ApplicationCertificate.StorePath))
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "ApplicationCertificate StorePath must be set");
            if (applicationType != ApplicationType.Client && ServerConfiguration.BaseAddresses.Count == 0)
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "A server needs at least one BaseAddress");
            return Task.CompletedTask;
        }
    }

    public static class CertificateFactory
    {
        public const ushort DefaultKeySize = 2048;

        /// <summary>Months.</summary>
        public const ushort DefaultLifeTime = 12;
    }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
    }

    public static class Utils
    {
        private static Assembly Assembly => typeof(Utils).Assembly;

        public static string GetAssemblySoftwareVersion() => Assembly.GetName().Version.ToString();

        public static string GetAssemblyBuildNumber() => Assembly.GetName().Version.Build.ToString();

        public static DateTime GetAssemblyTimestamp() => File.GetLastWriteTimeUtc(Assembly.Location);
    }
}
