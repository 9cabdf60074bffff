// Stand-in for the Pilot server SDK's common helpers: the licence file's place and an attribute's
// parsed configuration.
using System;
using System.IO;
using System.Xml.Linq;
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.Common
{
    public static class SpecialDirectoryProvider
    {
        /// <summary>
        /// The server's licence file, beside the server.
        /// </summary>
        public static string LicenseFileName => Path.Combine(AppContext.BaseDirectory, "license.xml");
    }

    public class AttributeConfiguration
    {
        public string Format { get; set; }
        public string Culture { get; set; }
    }

    public static class AttributeConfigurationExtensions
    {
        /// <summary>
        /// Reads the Format and Culture elements of the attribute's configuration XML; an empty
        /// configuration gives empty settings.
        /// </summary>
        public static AttributeConfiguration ParsedConfiguration(this INAttribute attribute)
        {
            if (string.IsNullOrEmpty(attribute.Configuration))
                return new AttributeConfiguration();
            var root = XElement.Parse(attribute.Configuration);
            return new AttributeConfiguration
            {
                Format = (string)root.Element("Format"),
                Culture = (string)root.Element("Culture")
            };
        }
    }
}
