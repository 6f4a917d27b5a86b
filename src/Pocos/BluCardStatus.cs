/*
 * Builds the serializable status snapshot of one card and defines the bit positions used in its
 * error bitmap. The constructor copies the card and box IDs from the given card, then looks the
 * box up by ID to get its customer ID. It therefore needs a non-null card and a working box lookup
 * at construction time. The snapshot starts with no error, a placeholder description and empty
 * channel and LNB lists. Individual error conditions are recorded in the bitmap at the positions
 * listed in ErrorDetailsFlag.
 */
namespace BluBoxControlServer.Pocos
{
    using BluBoxControlServer.Business;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class BluCardStatus
    {
        public BluCardStatus(BluCard bluCard)
        {
            // All 150 bits start cleared, so no condition counts as flagged until its bit is set.
            this.ErrorDetailsType = new System.Collections.BitArray(150, false);
            this.BluChannels = new List<BluChannel>();
            this.BluLbns = new List<BluLnb>();
            this.HasError = false;
            this.ErrorDescription = "Status has not been verified.";
            this.BluCardID = bluCard.ID;
            this.BluBoxID = bluCard.BluBoxID;
            // The box is fetched again by ID only to read its CustomerID; the constructor does not
            // use bluCard.BluBox for this.
            this.CustomerID = BluBoxController.GetByID(this.BluBoxID).CustomerID;
        }

        [DataMember]
        public long CustomerID { get; set; }

        [DataMember]
        public long BluBoxID { get; set; }
        [DataMember]
        public long BluCardID { get; set; }
        [DataMember]
        public List<BluChannel> BluChannels { get; set; }
        [DataMember]
        public List<BluLnb> BluLbns { get; set; }
        /// <summary>
        /// The constructor sets neither BluSystem nor BluLeds, so both stay null until something
        /// assigns them.
        /// </summary>
        [DataMember]
        public BluSystem BluSystem { get; set; }
        [DataMember]
        public List<BluLed> BluLeds { get; set; }

        [DataMember]
        public bool HasError { get; set; }

        [DataMember]
        public string ErrorDescription { get; set; }

        /// <summary>
        /// Neither the bitmap nor ErrorType carries DataMember, so the data-contract serializer
        /// leaves both out.
        /// </summary>
        public System.Collections.BitArray ErrorDetailsType { get; set; }

        public BluCardStatusError ErrorType { get; set; }
    }

    static class ErrorDetailsFlag
    {
        public const int PowerOff = 0;
        public const int CardWarningFPGATemperatureExceeds = 1;
        public const int CardWarningFPGATemperatureFallsBelow = 2;
        public const int CardWarningBoardTemperatureFallsBelow = 3;
        public const int CardWarningBoardTEmperatureExceeds = 4;
        public const int CardWarningHighTemperature = 5;
        public const int CardErrorCriticalTemperature = 6;
        public const int CardErrorModuleNotReadyToWork = 7;
        public const int CNWarningLevelConfig = 8;
        public static int ErrorRateWarningLevelConfig = 9;

        public const int ChannelStart = 40;
        public const int ChannelDistance = 10;
        public const int OffsetChannelWarningCN = 0;
        public const int OffsetChannelWarningErrorRate = 1;
        public const int OffsetChannelErrorHardwareDefect = 2;
        public const int OffsetChannelWarningChannelOff = 3;
        public const int OffsetChannelErrorSignalDependetMalfunction = 4;
        public static int OffsetChannelErrorBitErrorValueCantTranlatedIntoNumeric = 5;
        public static int OffsetChannelWarningBitErrorRateExceeds = 6;

        public const int LnbStart = 20;
        public const int LnbDistance = 10;
        public const int OffsetLnbErrorLedColorAmber = 1;
        public const int OffsetLnbErrorShortCircuit = 2;
        public const int OffsetLnbErrorNotLocked = 3;

    }
}
