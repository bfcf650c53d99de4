/*
 * Describes one selectable server location as plain settable properties: its name, free and full
 * server lists, host name, flag image link, category, Premium value and tags.
 */
using System.Collections.Generic;

namespace DalvaTor.Models
{
    public class LocationData
    {
        public string LocationName { get; set; }
        public IEnumerable<string> FreeServers { get; set; }
        public IEnumerable<string> Servers { get; set; }
        public string HostName { get; set; }
        public string FlagURL { get; set; }
        public string Category { get; set; }
        public int Premium { get; set; }
        public string Tags { get; set; }
    }   
}
