using System.Linq;
using System.Xml.Serialization;
using System.IO;

using System.ServiceProcess;

namespace WaFFS
{
    public class WaFFSHelper
    {
        /// <summary>
        /// Saves settings to specified file
        /// </summary>
        /// <param name="strFileNameAndPath"></param>
        public static void SaveSettings(string strFileNameAndPath, waSettings wasettings)
        {
            //XML Serialise the settings back to disk
            XmlSerializer x = new XmlSerializer(typeof(waSettings));
            // Overwrites any existing file. The writer is not closed if Serialize throws.
            TextWriter   tw = new StreamWriter(strFileNameAndPath);
            x.Serialize(tw, wasettings);
            tw.Close();
        }


        /// <summary>
        /// Loads the settings from the specified file
        /// </summary>
        public static waSettings LoadSettings(string strFileNameAndPath)
        {
            waSettings settings;
            
            //Load from xml and deserialise
            XmlSerializer xs = new XmlSerializer(typeof(waSettings));
            // The stream is closed even if Deserialize throws, so a bad settings file stays free.
            using (System.IO.FileStream fs = new FileStream(strFileNameAndPath, FileMode.Open))
            {
                settings = (waSettings)xs.Deserialize(fs);
                fs.Close();
            }
            return settings;
        }
    }
}
