/*
 * Carries a card's system info text and its board and FPGA temperatures, each as a serializable
 * string.
 */
namespace BluBoxControlServer.Pocos
{
    using System.Runtime.Serialization;

    [DataContract]
    public class BluSystem
    {
        [DataMember]
        public string Info { get; set; }

        [DataMember]
        public string TemperatureBoard { get; set; }

        [DataMember]
        public string TemperatureFpga { get; set; }
    }
}
