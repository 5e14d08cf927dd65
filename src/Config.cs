/*
 * Holds the product name, version and supported Revit versions, deserialized from the embedded
 * setup.xml resource.
 */
using System.Xml.Serialization;

namespace BimQualitySetup;

public class Config
{
    public string Product, Version;
    public List<string> Versions;

    public static Config Load() =>
        (Config)new XmlSerializer(typeof(Config)).Deserialize(typeof(Config).Assembly.GetManifestResourceStream("setup.xml"));
}
