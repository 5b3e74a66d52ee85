/*
 * Sends a fixed MIGRATEWEBSTYLES request through ClientCom.HandleXMLDocument with a 60-second
 * timeout and returns the reply string. WebStylesMigrationService parses that reply for its state
 * attribute.
 */
using log4net;
using Microsoft.Extensions.Configuration;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.WebStyles {
    /// <summary>
    /// Runs the <c>WebStyles</c> value migration through the shared request pipeline.
    /// </summary>
    public sealed class WebStylesMigrationBridge : IWebStylesMigrationBridge {
        internal const int TimeoutSeconds = 60;

        /// <summary>
        /// The request is an empty MIGRATEWEBSTYLES element under an ISO-8859-1 XML declaration.
        /// </summary>
        internal const string RequestXml =
            "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>\r\n" +
            "<MIGRATEWEBSTYLES>\r\n" +
            "</MIGRATEWEBSTYLES>";

        private readonly IConfiguration _configuration;

        public WebStylesMigrationBridge(IConfiguration configuration) {
            _configuration = configuration;
        }

        public string Migrate() {
            // A missing connection string becomes empty rather than throwing.
            // LinkMetadataIdentity.Read receives it before the request is sent.
            string connectionString = _configuration.GetValue<string>("SeltavanConfiguration:ConnectionString")
                ?? string.Empty;
            string answerXml = string.Empty;
            LinkMetadataIdentity.Read(_configuration, connectionString);
            return ClientCom.HandleXMLDocument(
                LogManager.GetLogger("HandleXMLDocument"),
                _configuration, RequestXml, string.Empty, " /DUMMY", string.Empty,
                "FALSE", ref answerXml, TimeoutSeconds);
        }
    }
}
