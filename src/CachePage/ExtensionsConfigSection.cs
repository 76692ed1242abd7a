/*
 * Reads a custom configuration section by loading its raw XML into an XmlDocument and collecting
 * the path attribute of each add and remove child under a cachePageAdapter element into two lists.
 */
using System.Xml;

using System.Collections.Generic;

using System.Configuration;



namespace CachePage

{
    public class ExtensionsConfigSection : System.Configuration.ConfigurationSection

    {

        public List<string> CachePageAdapterAddPath = new List<string>();

        public List<string> CachePageAdapterRemovePath = new List<string>();



        protected override void DeserializeSection(System.Xml.XmlReader reader)

        {

            XmlDocument Doc = new XmlDocument();



            Doc.Load(reader);



            // If there is no cachePageAdapter element, both lists stay empty.
            if (Doc.DocumentElement["cachePageAdapter"] != null)

                foreach (System.Xml.XmlNode Node in Doc.DocumentElement["cachePageAdapter"].ChildNodes)

                {

                    // Nodes with null Attributes, no path attribute or another name are skipped;
                    // duplicate paths are kept.
                    if (Node.Attributes != null && Node.Attributes["path"] != null)

                    {

                        if (Node.Name == "add")

                            CachePageAdapterAddPath.Add(Node.Attributes["path"].InnerText);

                        else if (Node.Name == "remove")

                            CachePageAdapterRemovePath.Add(Node.Attributes["path"].InnerText);

                    }

                }



        }

    }

}
