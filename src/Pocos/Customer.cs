/*
 * Describes a customer's identity, contact and postal details, error timestamps, boxes and a child
 * count; unlike the other records, it carries no data-contract attributes.
 */
using System.Collections.Generic;

namespace BluBoxControlServer.Pocos
{
    public class Customer
    {
        public long ID { get; set; }

        public string Name { get; set; }

        public string ContactPerson { get; set; }

        public string Street { get; set; }

        public string Zip { get; set; }

        public string City { get; set; }

        public string EMail { get; set; }

        public string Phone { get; set; }

        public string Mobil { get; set; }

        public string Fax { get; set; }

        public string Description { get; set; }

        public System.DateTime LastErrorDateUtc { get; set; }        
        
        
        public System.DateTime LastErrorReadDateUtc { get; set; }

        /// <summary>
        /// Nothing here initializes BluBoxes, so it is null until a list is assigned; ChildCount is
        /// stored separately from it.
        /// </summary>
        public List<BluBox> BluBoxes { get; set; }

        public int ChildCount { get; set; }
    }
}
