/*
 * Data holder for a port: name, GUID, object ID, stereotype and a dictionary of tag values keyed
 * by tag name.
 */
using System;
using System.Collections.Generic;

namespace SyncAD.Model
{
    public class Port
    {
        public String Name { get; set; }
        public String Guid { get; set; }
        public Int32 ObjectID { get; set; }
        public String Stereotype { get; set; }
        public Dictionary<string, string> TagValues { get; set; }
    }
}
