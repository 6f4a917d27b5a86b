/*
 * Holds one channel's input, satellite, rate and output values for a card status, each as a
 * string, marked for data-contract serialization.
 */
namespace BluBoxControlServer.Pocos
{
    using System.Runtime.Serialization;

    [DataContract]
    public class BluChannel
    {
        /// <summary>
        /// Values are kept as text exactly as they were set; this class neither parses nor
        /// validates them, so any numeric comparison needs parsing elsewhere.
        /// </summary>
        [DataMember]
        public string Lock { get; set; }

        [DataMember]
        public string FrequencyInput { get; set; }

        [DataMember]
        public string SymbolrateInput { get; set; }                  

        [DataMember]
        public string SatStandard { get; set; }

        [DataMember]
        public string SatPuncture { get; set; }

        [DataMember]
        public string SatModcode { get; set; }

        [DataMember]
        public string SatModulation { get; set; }

        [DataMember]
        public string SatPilots { get; set; }

        [DataMember]
        public string SatFramelength { get; set; }

        [DataMember]
        public string SatSpectrum { get; set; }

        [DataMember]
        public string SatRolloff { get; set; }

        [DataMember]
        public string SatPower { get; set; }

        /// <summary>
        /// SatCN and SatBER are strings too, so any threshold check against them has to convert
        /// them first and handle text that is not a number.
        /// </summary>
        [DataMember]
        public string SatCN { get; set; }

        [DataMember]
        public string SatBER { get; set; }

        /// <summary>
        /// The OUT-prefixed rates and the Output-prefixed settings are separate groups of members,
        /// and nothing here ties them together.
        /// </summary>
        [DataMember]
        public string OUTInputrate { get; set; }

        [DataMember]
        public string OUTFilterrate { get; set; }

        [DataMember]
        public string OUTBruttorate { get; set; }

        [DataMember]
        public string OUTReserve { get; set; }

        [DataMember]
        public string OutputFrequency { get; set; }

        [DataMember]
        public string OutputLevelOffset { get; set; }

        [DataMember]
        public string OutputQamConstellation { get; set; }

        [DataMember]
        public string OutputSymbolRate { get; set; }

        [DataMember]
        public string OutputRfSignal { get; set; }

        [DataMember]
        public string OutputSectrumPosition { get; set; }

        [DataMember]
        public string OutputMode { get; set; }
    }
}
