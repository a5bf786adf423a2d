/*
 * Contract for configuration objects that load from, and save to, XML elements.
 */
using System.Xml;

namespace ValnoRel.RightPairs.Config
{
    public interface IRightPairsConfig
    {
        bool ParseXml(XmlElement xe);

        XmlElement ToXml(XmlDocument rootDocument);
    }
}
