using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;

namespace SPImportHelper.Helper
{
    /// <summary>
    /// Define structure of Termstore termvalue
    /// Used to deserialize the return value
    /// </summary>
    public class TermInfo
    {
        /// <summary>
        /// The property names are kept exactly as they are, because deserialization matches them to
        /// the returned value.
        /// </summary>
        public string hiddenTextFieldInternalName { get; set; }
        public string termHTVal { get; set; }
        public string termid { get; set; }
        public Object itemValue { get; set; }

    }

}
