/*
 * Builds a BluCardStatus for a card from two XML replies, one with live status and one with
 * channel output settings, and then runs the error evaluation on it. The status XML is read first
 * because it creates the channel list, one BluChannel per /status/backend/kanal element in
 * document order, along with the LNBs, system readings and LEDs. The second document then fills
 * output fields into those existing channels by position. Only after both are applied does
 * BluCardErrorController.EvaluateStatus derive ErrorDescription, HasError and the detail flags.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using BluBoxControlServer.Pocos;

namespace BluBoxControlServer.Business
{
	internal class BluCardXmlController
	{
		/// <summary>
		/// Malformed XML in either string makes LoadXml throw XmlException, so no evaluation runs.
		/// </summary>
		public static BluCardStatus ParseXmlToBluCardStatus(BluCard bluCard, string xmlStatus, string xmlSblData)
		{
			var result = new BluCardStatus(bluCard);

			XmlDocument statusDocument = new XmlDocument();
			// With no resolver, DTDs and external entities referenced in the XML are not fetched.
			statusDocument.XmlResolver = null;
			statusDocument.LoadXml(xmlStatus);
			processStatusXml(ref result, statusDocument);

			XmlDocument sblDataDocument = new XmlDocument();
			sblDataDocument.XmlResolver = null;
			sblDataDocument.LoadXml(xmlSblData);
			processSblDataXml(ref result, sblDataDocument);

			BluCardErrorController.EvaluateStatus(result);

			return result;
		}

		#region XmlStatus

		/// <summary>
		/// Channels and LNBs are appended in document order, so the first lnb element becomes
		/// BluLbns[0], which is the one the lnb1 LED check reads. The system and leds entries are
		/// replaced rather than appended, so only the last such element counts.
		/// </summary>
		private static void processStatusXml(ref BluCardStatus bluCardStatus, XmlDocument xmlDocument)
		{
			var channelNode = xmlDocument.SelectNodes(@"/status/backend/kanal");

			if (channelNode != null)
			{
				foreach (XmlNode node in channelNode)
				{
					bluCardStatus.BluChannels.Add(loadBluCannel(node));
				}
			}

			// Only a root element named status (in any case) is walked, and its direct children
			// are matched case-insensitively.
			foreach (XmlNode backEndNode in xmlDocument.ChildNodes)
			{
				switch (backEndNode.Name.ToLowerInvariant())
				{
					case "status":
						foreach (XmlNode node in backEndNode)
						{
							switch (node.Name.ToLowerInvariant())
							{
								case "lnb":
									bluCardStatus.BluLbns.Add(loadBluLbns(node));
									break;
								case "system":
									bluCardStatus.BluSystem = loadBluSystem(node);
									break;
								case "leds":
									bluCardStatus.BluLeds = loadBluLeds(node);
									break;
								default:
									break;
							}
						}
						break;
				}
			}			
		}

		#endregion

		#region XmlSblData

		/// <summary>
		/// Each kanal's index text is used directly as a position in BluChannels, so index 0
		/// updates the first channel read from the status XML. An index outside the list makes the
		/// indexer throw ArgumentOutOfRangeException. A missing, blank or non-integer index skips
		/// that kanal.
		/// </summary>
		private static void processSblDataXml(ref BluCardStatus result, XmlDocument xmlDocument)
		{
			if (xmlDocument.DocumentElement == null)
			{
				return;
			}

			// The path is relative to the root element, so the root's name is not checked here,
			// unlike the absolute path used for the status XML.
			var outputKanalNodes = xmlDocument.DocumentElement.SelectNodes(@"backend/kanal");

			if (outputKanalNodes != null)
			{
				foreach (XmlNode node in outputKanalNodes)
				{
					var kanalIndexNode = node.SelectSingleNode(@"index");
					if (kanalIndexNode != null && !string.IsNullOrWhiteSpace(kanalIndexNode.InnerText))
					{
						int kanalIndex;
						if (int.TryParse(kanalIndexNode.InnerText, out kanalIndex))
						{
							addSblInfosToChannel(result.BluChannels[kanalIndex], node);
						}
					}
				}
			}
		}

		/// <summary>
		/// Fields are overwritten only when their element is present, except the RF signal and
		/// spectrum fields, which always get a value.
		/// </summary>
		private static void addSblInfosToChannel(BluChannel bluChannel, XmlNode sblChannelNode)
		{
			var outputEnabledNode = sblChannelNode.SelectSingleNode(@"output/enabled");
			// Only the exact text '1' means On; a missing element or any other text gives Off.
			bluChannel.OutputRfSignal = outputEnabledNode != null && outputEnabledNode.InnerText == "1" ? "On" : "Off";

			var outputBetriebsart = sblChannelNode.SelectSingleNode(@"output/betriebsart");
			if (outputBetriebsart != null)
			{
				// Codes other than 0, 1 and 2 leave OutputMode as it was.
				switch (outputBetriebsart.InnerText)
				{
					case "0":
						bluChannel.OutputMode = "Transcoder";
						break;
					case "1":
						bluChannel.OutputMode = "Test signal";
						break;
					case "2":
						bluChannel.OutputMode = "Test level";
						break;
				}
			}
			
			var outputFrequenze = sblChannelNode.SelectSingleNode(@"output/ausgfr");
			if (outputFrequenze != null)
			{
				bluChannel.OutputFrequency = outputFrequenze.InnerText;
			}

			var outputLevelOffset = sblChannelNode.SelectSingleNode(@"output/ausgpg/offset");
			if (outputLevelOffset != null)
			{
				bluChannel.OutputLevelOffset = outputLevelOffset.InnerText;
			}

			var qamModulation = sblChannelNode.SelectSingleNode(@"qam/modulation");
			if (qamModulation != null)
			{
				// Codes 0 to 4 map to QAM orders that double at each step, from 16 to 256; for
				// example, '2' gives '64'. Other codes leave the value unchanged.
				switch (qamModulation.InnerText)
				{
					case "0":
						bluChannel.OutputQamConstellation = "16";
						break;
					case "1":
						bluChannel.OutputQamConstellation = "32";
						break;
					case "2":
                        bluChannel.OutputQamConstellation = "64";
						break;
					case "3":
                        bluChannel.OutputQamConstellation = "128";
						break;
					case "4":
                        bluChannel.OutputQamConstellation = "256";
						break;
				}
			}
			
			var qamSymbolrate = sblChannelNode.SelectSingleNode(@"qam/symbolrate");
			if (qamSymbolrate != null)
			{
				bluChannel.OutputSymbolRate = qamSymbolrate.InnerText;
			}

			var outSpectrumInvert = sblChannelNode.SelectSingleNode(@"qam/symbolrate");
			bluChannel.OutputSectrumPosition = outSpectrumInvert != null && outSpectrumInvert.InnerText == "0" ? "normal" : "invert";
		}

		#endregion

		#region Helpers

		#region Load

		/// <summary>
		/// Each child node becomes one LED, with its name and inner text taken as they are;
		/// lowercasing happens later in EvaluateStatus. A comment child becomes an entry named
		/// '#comment', which none of the LED checks match.
		/// </summary>
		private static List<BluLed> loadBluLeds(XmlNode node)
		{
			List<BluLed> bluLeds = new List<BluLed>();
			if (node == null)
			{
				return bluLeds;
			}

			foreach (XmlNode childNode in node.ChildNodes)
			{
				bluLeds.Add(new BluLed
				{
					Name = childNode.Name,
					Value = childNode.InnerText
				});
			}

			return bluLeds;
		}

		/// <summary>
		/// Unknown children are ignored, and a repeated element overwrites the earlier value. The
		/// temperature strings are kept raw and are converted later by TranslateTemperature.
		/// </summary>
		private static BluSystem loadBluSystem(XmlNode node)
		{
			BluSystem bluSystem = new BluSystem();
			if (node == null)
			{
				return bluSystem;
			}

			foreach (XmlNode childNode in node.ChildNodes)
			{
				switch (childNode.Name.ToLowerInvariant())
				{
					case "info":
						bluSystem.Info = childNode.InnerText;
						break;
					case "temperature_board":
						bluSystem.TemperatureBoard = childNode.InnerText;
						break;
					case "temperature_fpga":
						bluSystem.TemperatureFpga = childNode.InnerText;
						break;
					default:
						break;
				}
			}

			return bluSystem;
		}

		/// <summary>
		/// Only the status child is read; it is what the lnb1 amber check compares against.
		/// </summary>
		private static BluLnb loadBluLbns(XmlNode node)
		{
			BluLnb bluLbn = new BluLnb();
			if (node == null)
			{
				return bluLbn;
			}

			foreach (XmlNode childNode in node.ChildNodes)
			{
				switch (childNode.Name.ToLowerInvariant())
				{
					case "status":
						bluLbn.Status = childNode.InnerText;
						break;
					default:
						break;
				}
			}

			return bluLbn;
		}

		/// <summary>
		/// Each channel combines its kanal element with the sat element whose index text equals the
		/// kanal's index. The kanal's children are read first and the sat's second, so a field
		/// present in both ends up with the sat value. If no sat matches, only the kanal's fields
		/// are set.
		/// </summary>
		private static BluChannel loadBluCannel(XmlNode kanalNode)
		{
			BluChannel bluChannel = new BluChannel();
			if (kanalNode == null)
			{
				return bluChannel;
			}

			var index = kanalNode.SelectSingleNode("index");
			// The lookup starts from the owning document's root, so it searches every
			// /status/frontend/sat entry rather than nodes near the kanal.
			var satNode = kanalNode.OwnerDocument == null ? null : kanalNode.OwnerDocument.SelectSingleNode(string.Format("/status/frontend/sat[index[text()='{0}']]", index == null ? string.Empty : index.InnerText));

			foreach (XmlNode node in new XmlNode[] { kanalNode, satNode })
			{
				if (node != null)
				{
					foreach (XmlNode childNode in node.ChildNodes)
					{
						switch (childNode.Name.ToLowerInvariant())
						{
							case "lock":
								bluChannel.Lock = childNode.InnerText;
								break;
							case "frequency_input":
								bluChannel.FrequencyInput = childNode.InnerText;
								break;
							case "symbolrate_input":
								bluChannel.SymbolrateInput = childNode.InnerText;
								break;
							case "sat_standard":
								bluChannel.SatStandard = childNode.InnerText;
								break;
							case "sat_puncture":
								bluChannel.SatPuncture = childNode.InnerText;
								break;
							case "sat_modcode":
								bluChannel.SatModcode = childNode.InnerText;
								break;
							case "sat_modulation":
								bluChannel.SatModulation = childNode.InnerText;
								break;
							case "sat_pilots":
								bluChannel.SatPilots = childNode.InnerText;
								break;
							case "sat_framelength":
								bluChannel.SatFramelength = childNode.InnerText;
								break;
							case "sat_spectrum":
								bluChannel.SatSpectrum = childNode.InnerText;
								break;
							case "sat_rolloff":
								bluChannel.SatRolloff = childNode.InnerText;
								break;
							case "sat_power":
								bluChannel.SatPower = childNode.InnerText;
								break;
							case "sat_c_n":
								bluChannel.SatCN = childNode.InnerText;
								break;
							case "sat_ber":
								bluChannel.SatBER = childNode.InnerText;
								break;
							case "out_inputrate":
								bluChannel.OUTInputrate = childNode.InnerText;
								break;
							case "out_filterrate":
								bluChannel.OUTFilterrate = childNode.InnerText;
								break;
							case "out_bruttorate":
								bluChannel.OUTBruttorate = childNode.InnerText;
								break;
							case "out_reserve":
								bluChannel.OUTReserve = childNode.InnerText;
								break;
						}
					}
				}
			}

			return bluChannel;
		}

		#endregion
		#endregion
	}
}
