/*
 * A named LED with its value, both stored as plain strings.
 */
namespace BluBoxControlServer.Pocos
{
    using System.Runtime.Serialization;

    [DataContract]
    public class BluLed
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
