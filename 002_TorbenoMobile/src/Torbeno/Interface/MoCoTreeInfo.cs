/*
 * Plain data shapes for a tree-base API, with settable properties and ToString overrides for
 * logging. A definition maps int keys to types, and each type maps string keys to properties. A
 * list carries its rows as string dictionaries and may hold the record view and definition that
 * describe them. TreeBaseProperty and TreeBaseType share the empty TreeBaseNode base, which lets
 * either be handled through one reference type. Only TreeBaseProperty carries a .NET Type as well
 * as its TypeString text, and nothing here keeps the two in step or checks that keys match the
 * stored objects' names.
 */
using System;
using System.Collections.Generic;

namespace Torbeno.Interface
{
    #region Tree-Base Api

    public class TreeBaseNode
    {}

    public class TreeBaseRecordView
    {
        public int TreeId { get; set; }
        public string InternalName { get; set; }
        public string Name { get; set; }
        public string LocalizedName { get; set; }

        /// <summary>
        /// Field values are held as strings keyed by string.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }
    }

    public class TreeBaseDefinition
    {
        public int TreeId { get; set; }
        public string InternalName { get; set; }
        public string Name { get; set; }
        public string LocalizedName { get; set; }

        public Dictionary<int, TreeBaseType> Types { get; set; }
    }

    public class TreeBaseProperty : TreeBaseNode
    {
        public int TreeId { get; set; }
        public string Path { get; set; }
        public string InternalName { get; set; }
        public string Name { get; set; }
        public string LocalizedName { get; set; }
        public string TypeString { get; set; }
        public Type Type { get; set; }

        public override string ToString()
        {
            // Includes TypeString but not the Type object or LocalizedName.
            return string.Format("TreeId = {0}, Name = {1}, InternalName = {2}, Path = {3}, TypeString = {4}", TreeId, Name, InternalName, Path, TypeString);
        }
    }

    public class TreeBaseType : TreeBaseNode
    {
        public int TreeId { get; set; }
        public string Path { get; set; }
        public string InternalName { get; set; }
        public string Name { get; set; }
        public string LocalizedName { get; set; }

        public Dictionary<string, TreeBaseProperty> Properties { get; set; }

        public override string ToString()
        {
            return string.Format("TreeId = {0}, Name = {1}, InternalName = {2}, Path = {3}", TreeId, Name, InternalName, Path);
        }
    }

    public class TreeBaseList
    {
        public int TreeId { get; set; }
        public string ParentName { get; set; }
        public string InternalName { get; set; }
        public string Name { get; set; }
        public string LocalizedName { get; set; }

        /// <summary>
        /// Each row is a string-to-string dictionary. Nothing here requires every row to have the
        /// same keys.
        /// </summary>
        public List<Dictionary<string, string>> Items { get; set; }

        public TreeBaseRecordView RecordView { get; set; }
        public TreeBaseDefinition Definition { get; set; }

        public override string ToString()
        {
            // Leaves out ParentName, LocalizedName and the item count, so two lists may print the
            // same.
            return string.Format("TreeId = {0}, Name = {1}, InternalName = {2}", TreeId, Name, InternalName);
        }
    }
    #endregion
}
