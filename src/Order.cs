/*
 * Turns the order listing XML into a flat list of files to download. ProcessHashAsync fetches the
 * XML for a hash, loads it into OrderXML and calls ProcessXML, which finds the "download" element
 * and walks its folder tree recursively. Folder names are joined into a relative path as the walk
 * goes down. Each file element becomes an OrderFile that carries that path, its name and its URL
 * suffix. Any failure in loading or walking is reported to the window and yields null instead of
 * an order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;

namespace WelteDex
{
    class OrderFile
    {
        public string Filename;
        public string RelPath;
        public string FileURL;
    }
    class Order
    {
        public XmlDocument OrderXML;
        public List<OrderFile> OrderFiles;
        /// <summary>
        /// Kept equal to OrderFiles.Count by ProcessFileNode; DownloadOrder and the progress bars
        /// read it.
        /// </summary>
        public int TotalDownloads;

        public Order()
        {
            OrderXML = new XmlDocument();
            OrderFiles = new List<OrderFile>();
            this.TotalDownloads = 0;
        }

        // Process the Order XML into the File List
        public void ProcessXML()
        {
            WelteDexShared.AddMessage("Reading Order Info...");

            //get to the actual order node
            XmlNodeList nodes = this.OrderXML.ChildNodes;
            // Only top-level nodes are scanned, and if several are named "download" the last one
            // wins.
            XmlNode order_node = null;
            foreach (XmlNode node in nodes) {
                if (node.Name == "download") {
                    order_node = node;
                }
            }
            if (order_node == null) {
                throw new Exception("XML improperly formatted");
            }

            foreach (XmlNode node in order_node.ChildNodes) {
                // Top-level children are treated as folders whatever their element name, and each
                // starts with an empty parent path.
                ProcessFolderNode(node, "");
            }

            WelteDexShared.AddMessage("Done.");
        }

        public void ProcessFolderNode(XmlNode FolderNode, string ParentDownloadPath) {

            // Text and whitespace nodes have no attributes, so they are skipped here.
            if (FolderNode.Attributes != null)
            {
                string CurrDownloadPath;
                // A folder without a "name" attribute makes GetNamedItem return null and this line
                // throw. That ends the whole walk in ProcessHashAsync's catch.
                string FolderName = FolderNode.Attributes.GetNamedItem("name").Value;

                if (string.IsNullOrEmpty(ParentDownloadPath))
                {
                    CurrDownloadPath = FolderName;
                }
                else
                {
                    // For example, the parent "Prints" and the folder "Large" give "Prints/Large"
                    // on macOS.
                    CurrDownloadPath = ParentDownloadPath + System.IO.Path.DirectorySeparatorChar + FolderName;
                }

                foreach (XmlNode folder_child in FolderNode.ChildNodes) {
                    if (folder_child.Name == "folder")
                    {
                        this.ProcessFolderNode(folder_child,CurrDownloadPath);
                    }
                    if (folder_child.Name == "file")
                    {
                        this.ProcessFileNode(folder_child, CurrDownloadPath);
                    }
                }
            }
        }

        public void ProcessFileNode(XmlNode FileNode, string DownloadPath) { 
            if (FileNode.Attributes != null)
            {
                OrderFile ofile = new OrderFile();
                ofile.RelPath = DownloadPath;
                // File names are unescaped, so "My%20Photo.jpg" becomes "My Photo.jpg"; folder
                // names are not unescaped.
                ofile.Filename = Uri.UnescapeDataString(FileNode.Attributes.GetNamedItem("name").Value);
                // The first child's text is a path relative to NetworkConn's root URL, which
                // DownloadFile puts in front of it.
                ofile.FileURL = FileNode.FirstChild.InnerText;

                OrderFiles.Add(ofile);
                this.TotalDownloads = this.OrderFiles.Count;
            }
        }

        public static async Task<Order> ProcessHashAsync(string Hash) {
            Order newOrder = new Order();
            string Xml = await NetworkConn.getOrderXMLAsync(Hash);
            try
            {
                // Loading and walking share one try, so bad XML, a null response or a missing
                // attribute all end as a logged message and a null order.
                newOrder.OrderXML.LoadXml(Xml);
                WelteDexShared.SetMessage("Order Info Received");
                newOrder.ProcessXML();
            } catch (Exception e) {
                WelteDexShared.SetMessage("Could not load Order Info - "+e.Message);
                return null;
            }
           
            return newOrder;
        }
    }
   
    
}
