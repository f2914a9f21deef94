/*
 * Wraps one tree base record's key/value dictionary together with its type definition, and derives
 * a display name and number from fixed keys.
 */
using Torbeno.Interface;
using System.Collections.Generic;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class TreeBaseItemInfo
    {
        public Dictionary<string, string> Values { get;  set; }
        public TreeBaseType TypeInfo { get; set; }

        /// <summary>
        /// Keys are checked in the order treeName, treeNameGe, treeXf_Char004, Char004. The result
        /// is "_" when none of them exists.
        /// </summary>
        public string Name { get { if (Values.ContainsKey("treeName")) { return Values["treeName"]; } else if (Values.ContainsKey("treeNameGe")) { return Values["treeNameGe"]; } else if (Values.ContainsKey("treeXf_Char004")) { return Values["treeXf_Char004"]; } else if (Values.ContainsKey("Char004")) { return Values["Char004"]; } else { return "_"; } } }

        public string Num { get { if (Values.ContainsKey("treeNum1")) { return Values["treeNum1"]; } else { return "_"; } } }
    }
}
