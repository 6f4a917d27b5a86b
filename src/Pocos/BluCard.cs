/*
 * Describes one card record for data-contract serialization: its identity, its network endpoint as
 * text, its credentials, its parent box as both an object and an ID, and three UTC timestamps.
 */
namespace BluBoxControlServer.Pocos
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class BluCard
    {
        [DataMember]
        public long ID { get; set; }

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String IP { get; set; }

        [DataMember]
        public String Port { get; set; }

        [DataMember]
        public String SamName { get; set; }

        [DataMember]
        public String Password { get; set; }

        /// <summary>
        /// The object and BluBoxID are set on their own and nothing keeps them in step;
        /// BluCardStatus reads only BluBoxID, so that value is the one that counts there.
        /// </summary>
        [DataMember]
        public BluBox BluBox { get; set; }

        [DataMember]
        public long BluBoxID { get; set; }

        [DataMember]
        public DateTime LastStatusUpdateUtc { get; set; }

        [DataMember]
        public DateTime LastErrorDateUtc { get; set; }

        [DataMember]
        public DateTime LastErrorReadDateUtc { get; set; }

    }
}
