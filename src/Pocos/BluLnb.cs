/*
 * Holds one LNB's status as a single serializable string.
 */
namespace BluBoxControlServer.Pocos
{
    using System.Runtime.Serialization;

    [DataContract]
    public class BluLnb
    {
        [DataMember]
        public string Status { get; set; }
    }
}
