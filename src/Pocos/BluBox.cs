/*
 * Describes one box record for data-contract serialization: its ID, the owning customer's ID,
 * contact details, two UTC error timestamps and a child count.
 */
namespace BluBoxControlServer.Pocos
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class BluBox
    {

        [DataMember]
        public long ID { get; set; }

        [DataMember]
        public long CustomerID { get; set; }

        [DataMember]
        public string ContactPerson { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string EMail { get; set; }

        [DataMember]
        public string Address { get; set; }

        /// <summary>
        /// Both error timestamps are plain DateTime values, and nothing here makes sure their Kind
        /// is UTC.
        /// </summary>
        [DataMember]
        public DateTime LastErrorDateUtc { get; set; }

        [DataMember]
        public DateTime LastErrorReadDateUtc { get; set; }

        [DataMember]
        public int ChildCount { get; set; }
    }
}
