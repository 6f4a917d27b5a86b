/*
 * Records one error with its ID, its creation time in UTC and its message text, for data-contract
 * serialization.
 */
namespace BluBoxControlServer.Pocos
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class Error
    {
        [DataMember]
        public long ID { get; set; }

        [DataMember]
        public DateTime DateCreatedUtc { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
