/*
 * Data holder for a sync configuration object: its identity, stereotype and tag values, and two
 * lists of source-to-target connections, one for attributes and one for tag values.
 */
using System;
using System.Collections.Generic;

namespace SyncAD.Model
{
    class SyncConfiguration
    {
        public String Guid { get; set; }
        public Int32 ObjectID { get; set; }
        public String Stereotype { get; set; }
        public Dictionary<string, string> TagValues { get; set; }
        public List<Connection> AttributeConnections { get; set; }
        public List<Connection> TagValueConnections { get; set; }

        /// <summary>
        /// Inside this class, Port means the nested class below, so Source and Target are not
        /// SyncAD.Model.Port and the two types cannot be assigned to each other.
        /// </summary>
        public class Connection
        {
            public Port Source { get; set; }
            public Port Target { get; set; }
        }

        public class Port
        {
            public String Name { get; set; }
            public String Guid { get; set; }
            public Int32 ObjectID { get; set; }
            public String Stereotype { get; set; }
            public Dictionary<string, string> TagValues { get; set; }
        }
    }
}
