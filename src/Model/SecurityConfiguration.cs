/*
 * Message subclass carrying one configuration object's identity, stereotype and tag values,
 * together with its list of Port objects.
 */
using System;
using System.Collections.Generic;

namespace SyncAD.Model
{
    public class SecurityConfiguration: Message
    {
        public String Name { get; set; }
        public String Guid { get; set; }
        public Int32 ObjectID { get; set; }
        public String Stereotype { get; set; }
        public Dictionary<string, string> TagValues { get; set; }
        /// <summary>
        /// This uses SyncAD.Model.Port, not the nested Port of SyncConfiguration.
        /// </summary>
        public List<Port> Ports { get; set; }
    }
}
