using System.IO;
using System.Xml.Serialization;

namespace WELTAREL.PrinterLib.Customize
{
    /// <summary>
    /// The customization data of a product, as PrvCap.xml holds it:
    /// &lt;PrvCap&gt;&lt;Settings&gt;&lt;RegistryPath name="..."/&gt;&lt;/Settings&gt;&lt;/PrvCap&gt;
    /// </summary>
    [XmlRoot("PrvCap")]
    public class PrvCap
    {
        public PrvCapSettings Settings;
    }

    public class PrvCapSettings
    {
        public PrvCapRegistryPath RegistryPath;
    }

    public class PrvCapRegistryPath
    {
        /// <summary>
        /// The registry key, under HKEY_CURRENT_USER, where pipe names are registered.
        /// </summary>
        [XmlAttribute]
        public string name;
    }

    public static class PrvCapFactory
    {
        private const string FileName = "PrvCap.xml";

        /// <summary>
        /// The customization data from PrvCap.xml beside this assembly; null where there is none.
        /// </summary>
        public static PrvCap GetPrvCapData()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(PrvCapFactory).Assembly.Location), FileName);
            if (!File.Exists(path))
            {
                return null;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return (PrvCap)new XmlSerializer(typeof(PrvCap)).Deserialize(stream);
            }
        }
    }
}
