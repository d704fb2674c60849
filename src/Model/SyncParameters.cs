/*
 * Message subclass carrying the stereotype, tag, routing key, queue and product settings of a sync
 * request, plus port rules.
 */
using System;
using System.Collections.Generic;

namespace SyncAD.Model
{
    class SyncParameters: Message
    {
        public String Stereotype { get; set; }
        public String TagName { get; set; }
        public String TagValue { get; set; }
        public String RoutingKey { get; set; }
        public Int32 ObjectID { get; set; }
        public String QueueName { get; set; }
        public String ProductName { get; set; }
        public List<PortRule> PortRules { get; set; }
        /// <summary>
        /// Each rule only pairs a source stereotype string with a target stereotype string; no
        /// matching logic lives here.
        /// </summary>
        public class PortRule
        {
            public String StereotypeSource { get; set; }
            public String StereotypeTarget { get; set; }
        }
    }
}
