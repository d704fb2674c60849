/*
 * Data holder for one element: its descriptive fields, package location, dates and tagged values,
 * plus flags and operator strings that mark its name, alias and tag values as keys.
 */
using System;
using System.Collections.Generic;

namespace SyncAD.Model
{
    class Element
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Stereotype { get; set; }
        public string Author { get; set; }
        public string PackageGUID { get; set; }
        public string GUID { get; set; }
        public string Notes { get; set; }
        public string Alias { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public string Phase { get; set; }
        public string Keywords { get; set; }
        public List<string> PackageURL { get; set; }
        public List<string> AttributesToSync { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public List<TagValue> TagValues { get; set; }
        /// <summary>
        /// TagValuesKey and TagValuesKeyOperator are separate lists; nothing here ties their
        /// lengths or positions together.
        /// </summary>
        public List<string> TagValuesKey { get; set; }
        public List<string> TagValuesKeyOperator { get; set; }
        public bool AliasIsKey { get; set; }
        public string AliasKeyOperator { get; set; }
        public bool NameIsKey { get; set; }
        public string NameKeyOperator { get; set; }
    }
}
