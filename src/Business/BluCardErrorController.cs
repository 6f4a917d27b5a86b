/*
 * Turns a parsed card status into warning and error text plus detail flags, and stores, prunes and
 * reads those messages in a SQLite Errors table. EvaluateStatus walks the card's LEDs, channels
 * and system temperatures. Each Evaluate helper appends one line per finding to a shared
 * StringBuilder and sets a bit in the status's ErrorDetailsType BitArray. The joined text then
 * becomes ErrorDescription and decides HasError. LogError later splits that text back into lines
 * and writes one row per line, so EvaluateStatus must run before it. Every database method holds
 * the inherited Lock for as long as its connection is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data.SQLite;
using System.Collections;
using System.Configuration;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools.SQLLite;

namespace BluBoxControlServer.Business
{
	/// <summary>
	/// All members are static and use the connectionString and Lock inherited from
	/// SQLiteControllerBase.
	/// </summary>
	public class BluCardErrorController : SQLiteControllerBase
	{
		#region Write

		/// <summary>
		/// Writes nothing when HasError is false, so a status that was never evaluated, or had no
		/// findings, leaves the table untouched. Each non-empty line of ErrorDescription becomes
		/// its own row tagged with the card, box and customer IDs. For example, a description of
		/// two lines with a blank line between them yields two rows.
		/// </summary>
		public static void LogError(BluCardStatus status)
		{
			if (!status.HasError)
				return;

			// Splitting on Environment.NewLine matches the separator that StringBuilder.AppendLine
			// wrote in EvaluateStatus. RemoveEmptyEntries drops the empty piece after the final
			// newline.
			var errorMessages = status.ErrorDescription.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

			lock (Lock)
			{
				// One connection serves every insert, and the lock is held until all lines are
				// written, so rows from two concurrent calls are not interleaved.
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					connection.Open();
					foreach (var errorMessage in errorMessages)
					{
						using (SQLiteCommand command = new SQLiteCommand(connection))
						{
							command.CommandText = @"PRAGMA foreign_keys = ON; INSERT INTO Errors (DateCreatedUtc, ErrorMessage, BluCardID, BluBoxID, CustomerID) 
										VALUES (@DateCreatedUtc, @ErrorMessage, @BluCardID, @BluBoxID, @CustomerID)";

							// UtcNow is read once per row, so the lines of one status can carry
							// slightly different timestamps.
							command.Parameters.Add(new SQLiteParameter("@DateCreatedUtc") { Value = DateTime.UtcNow });
							command.Parameters.Add(new SQLiteParameter("@ErrorMessage") { Value = errorMessage });
							command.Parameters.Add(new SQLiteParameter("@BluCardID") { Value = status.BluCardID });
							command.Parameters.Add(new SQLiteParameter("@BluBoxID") { Value = status.BluBoxID });
							command.Parameters.Add(new SQLiteParameter("@CustomerID") { Value = status.CustomerID });

							command.ExecuteNonQuery();
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes rows created more than GlobalSettingsController.ErrorBacklogDays days before
		/// now. With 30 days, every row older than exactly 30 days before the moment of the call is
		/// deleted.
		/// </summary>
		public static void DeleteOldValues()
		{
			lock (Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					using (SQLiteCommand command = new SQLiteCommand(connection))
					{
						command.CommandText = "PRAGMA foreign_keys = ON; DELETE FROM Errors WHERE DateCreatedUtc < @DateCreatedUtc";
						command.Parameters.Add(new SQLiteParameter("@DateCreatedUtc") { Value = DateTime.UtcNow.AddDays(-GlobalSettingsController.ErrorBacklogDays) });

						connection.Open();
						command.ExecuteNonQuery();
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds ErrorDescription and HasError from scratch on each call. It only sets bits in
		/// ErrorDetailsType and never clears them, so flags from an earlier call on the same status
		/// remain. ErrorType is set to Data whether or not anything was found.
		/// </summary>
		public static void EvaluateStatus(BluCardStatus status)
		{
			StringBuilder errorDescription = new StringBuilder();
			// Channel checks ride on the LED loop: the i-th channel is evaluated only when there
			// are more than i LEDs. Each LED name is tested against all four patterns
			// independently, so a name containing both 'channel' and 'lnb' runs both checks.
			for (int i = 0; i < status.BluLeds.Count; i++)
			{
				if (status.BluLeds[i].Name.ToLowerInvariant() == "power")
				{
					EvaluatePowerLed(status.BluLeds[i], errorDescription, status.ErrorDetailsType);
				}

				if (status.BluLeds[i].Name.ToLowerInvariant() == "system")
				{
					EvaluateSystemLed(status.BluLeds[i], errorDescription, status.ErrorDetailsType);
				}

				if (status.BluLeds[i].Name.ToLowerInvariant().Contains("channel"))
				{
					EvaluateChannelLed(status.BluLeds[i], errorDescription, status.ErrorDetailsType);
				}

				if (status.BluLeds[i].Name.ToLowerInvariant().Contains("lnb"))
				{
					// Only lnb1 reads its LNB's status, and lnb1 is the first LNB, so the first
					// entry of BluLbns is passed.
					EvaluateLbnLed(status.BluLeds[i], status.BluLbns.FirstOrDefault(), errorDescription, status.ErrorDetailsType);
				}

				if (i < status.BluChannels.Count)
				{
					// Channel numbers handed on are 1-based, so BluChannels[0] is reported and
					// flagged as Channel 1.
					EvaluateChannelCN(status.BluChannels[i], i + 1, errorDescription, status.ErrorDetailsType);
					EvaluateChannelErrorRate(status.BluChannels[i], i + 1, errorDescription, status.ErrorDetailsType);
				}
			}

			// Temperature checks run once after the loop, so their lines always follow the LED and
			// channel lines in the description.
			EvaluateTemperature(status.BluSystem, errorDescription, status.ErrorDetailsType);

			status.ErrorDescription = errorDescription.ToString();
			status.HasError = status.ErrorDescription.Length > 0;
			status.ErrorType = BluCardStatusError.Data;
		}

		#region EvaluateChannelCN

		/// <summary>
		/// Does nothing when CNWarningLevel is missing or blank. It runs once per channel, so a
		/// non-numeric setting adds the configuration line once for each channel. An unreadable
		/// SatCN gets the same warning text and flag, but without a current value. The comparison
		/// is strict: with a limit of 8, a value of 7.9 warns and 8 does not.
		/// </summary>
		private static void EvaluateChannelCN(BluChannel channel, int channelID, StringBuilder errorDescription, BitArray errorFlags)
		{
			if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["CNWarningLevel"]))
			{
				double cnValue;
				double warningLimit;
				// Both the setting and SatCN are parsed with the invariant culture, so they must
				// use a dot as the decimal separator.
				if (!double.TryParse(ConfigurationManager.AppSettings["CNWarningLevel"], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out warningLimit))
				{
					errorDescription.AppendLine(@"BluBoxControlServer-Error: The configuration of the BluBoxControlServer is misconfigured. The value of 'CNWarningLevel' must be a number");
					errorFlags[ErrorDetailsFlag.CNWarningLevelConfig] = true;
				}
				else if (!double.TryParse(channel.SatCN, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out cnValue))
				{
					errorDescription.AppendLine(String.Format(@"Channel {0}-Warning: The Sat C/N falls below the warning limit of {1} dB", channelID, warningLimit));
					// The flag index is built from blocks: channel blocks start at ChannelStart
					// and are ChannelDistance bits apart, and the offset picks the finding within
					// the channel's block.
					errorFlags[ErrorDetailsFlag.ChannelStart + channelID * ErrorDetailsFlag.ChannelDistance + ErrorDetailsFlag.OffsetChannelWarningCN] = true;
				}
				else if (cnValue < warningLimit)
				{
					// F1 rounds to one decimal, so 7.46 is shown as 7.5, written with the current
					// culture's decimal separator.
					errorDescription.AppendLine(String.Format(@"Channel {0}-Warning: The Sat C/N falls below the warning limit of {1} dB. Current value: {2:F1} dB", channelID, warningLimit, cnValue));
					errorFlags[ErrorDetailsFlag.ChannelStart + channelID * ErrorDetailsFlag.ChannelDistance + ErrorDetailsFlag.OffsetChannelWarningCN] = true;
				}
			}
		}

		#endregion

		#region EvaluateTemperature

		/// <summary>
		/// Checks run in the order FPGA max, FPGA min, board min, board max, which is the order
		/// their lines appear in the description. Each check parses the temperature string again on
		/// its own.
		/// </summary>
		private static void EvaluateTemperature(BluSystem bluSystem, StringBuilder errorDescription, BitArray errorFlags)
		{
			EvaluateFPGAMaxTemperature(bluSystem, errorDescription, errorFlags);
			EvaluateFPGAMinTemperature(bluSystem, errorDescription, errorFlags);
			EvaluateBordMinTemperature(bluSystem, errorDescription, errorFlags);
			EvaluateBordMaxTemperature(bluSystem, errorDescription, errorFlags);
		}

		private static void EvaluateBordMinTemperature(BluSystem bluSystem, StringBuilder errorDescription, BitArray errorFlag)
		{
			var boardTemperature = TranslateTemperature(bluSystem.TemperatureBoard);
			var result = IsTemperatureValid(boardTemperature, "BordTemperatureMinWarningLevel", true, errorDescription);
			if (!result)
			{
				// The message quotes the raw setting text, not the number that IsTemperatureValid
				// parsed from it.
				errorDescription.AppendLine(String.Format(@"Card-Warning: Board temperature falls below the warning limit of {0} C. Current temperature: {1} C.", 
					ConfigurationManager.AppSettings["BordTemperatureMinWarningLevel"],
					boardTemperature));
				errorFlag[ErrorDetailsFlag.CardWarningBoardTemperatureFallsBelow] = true;
			}
		}

		private static void EvaluateBordMaxTemperature(BluSystem bluSystem, StringBuilder errorDescription, BitArray errorFlag)
		{
			var boardTemperature = TranslateTemperature(bluSystem.TemperatureBoard);
			var result = IsTemperatureValid(boardTemperature, "BordTemperatureMaxWarningLevel", false, errorDescription);
			if (!result)
			{
				errorDescription.AppendLine(String.Format(@"Card-Warning: Board temperature exceeds the warning limit of {0} C. Current temperature: {1} C.", 
					ConfigurationManager.AppSettings["BordTemperatureMaxWarningLevel"],
					boardTemperature));

				errorFlag[ErrorDetailsFlag.CardWarningBoardTEmperatureExceeds] = true;
			}
		}

		/// <summary>
		/// Returns false only when a numeric warning level is set and the temperature is on the
		/// wrong side of it. A missing or blank setting counts as valid. A non-numeric setting
		/// appends a configuration line but still returns true, so no flag bit is set for it. Both
		/// bounds are strict: with a minimum of 5, a temperature of 5 is invalid, and with a
		/// maximum of 70, a temperature of 70 is invalid.
		/// </summary>
		private static bool IsTemperatureValid(double temperature, string configValueName, bool checkMin, StringBuilder errorDescription)
		{
			if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[configValueName]))
			{
				double temperatureWarningLevel;

				if (!double.TryParse(ConfigurationManager.AppSettings[configValueName], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out temperatureWarningLevel))
				{
					errorDescription.AppendLine(String.Format("BluBoxControlServer-Error: The configuration of the BluBoxControlServer is misconfigured. The value of '{0}' must be a number", configValueName));

					return true;
				}
				if(checkMin)
				{
					return temperature > temperatureWarningLevel;
				}

				return temperature < temperatureWarningLevel;
			}
			return true;
		}

		private static void EvaluateFPGAMaxTemperature(BluSystem bluSystem, StringBuilder errorDescription, BitArray errorFlag)
		{
			double fpgaTemperature = TranslateTemperature(bluSystem.TemperatureFpga);
			if (!IsTemperatureValid(fpgaTemperature, "FPGATemperatureMaxWarningLevel", false, errorDescription))
			{
				errorDescription.AppendLine(String.Format(@"Card-Warning: FPGA temperature exceeds the warning limit of {0} C. Current temperature: {1} C.",
					ConfigurationManager.AppSettings["FPGATemperatureMaxWarningLevel"],
					fpgaTemperature));

				errorFlag[ErrorDetailsFlag.CardWarningFPGATemperatureExceeds] = true;
			}
		}

		private static void EvaluateFPGAMinTemperature(BluSystem bluSystem, StringBuilder errorDescription, BitArray errorFlag)
		{
			double fpgaTemperature = TranslateTemperature(bluSystem.TemperatureFpga);
			if (!IsTemperatureValid(fpgaTemperature, "FPGATemperatureMinWarningLevel", true, errorDescription))
			{
				errorDescription.AppendLine(String.Format(@"Card-Warning: FPGA temperature falls below the warning limit of {0} C. Current temperature: {1} C.",
					ConfigurationManager.AppSettings["FPGATemperatureMinWarningLevel"],
					fpgaTemperature));

				errorFlag[ErrorDetailsFlag.CardWarningFPGATemperatureFallsBelow] = true;
			}
		}

		/// <summary>
		/// Drops the last two characters (the unit suffix) and parses the rest with German number
		/// rules, so '41,5°C' becomes '41,5' and then 41.5. The German group separator is a dot and
		/// NumberStyles.Number allows group separators, so '41.5°C' would parse as 415. A string
		/// shorter than two characters makes Remove throw, and a non-numeric remainder makes
		/// double.Parse throw. Either exception ends EvaluateStatus.
		/// </summary>
		private static double TranslateTemperature(string temperature)
		{
			temperature = temperature.Remove(temperature.Length - 2, 2).Trim();
			return double.Parse(temperature, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("de"));
		}

		#endregion

		#region EvaluateChannelErrorRate

		/// <summary>
		/// Does nothing when ErrorRateWarningLevel is missing or blank. The setting and SatBER must
		/// both be plain integers; a value such as '1.2E-07' fails int.TryParse and is reported as
		/// untranslatable. The limit is strict: with a limit of 100, a value of 101 warns and 100
		/// does not.
		/// </summary>
		private static void EvaluateChannelErrorRate(BluChannel channel, int channelID, StringBuilder errorDescription, BitArray errorFlag)
		{
			if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["ErrorRateWarningLevel"]))
			{
				int bitErrorRateValue;
				int warningLimit;

				if (!int.TryParse(ConfigurationManager.AppSettings["ErrorRateWarningLevel"], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out warningLimit))
				{
					errorDescription.AppendLine(@"BluBoxControlServer-Error: The configuration of the BluBoxControlServer is misconfigured. The value of 'ErrorRateWarningLevel' must be a number");
					errorFlag[ErrorDetailsFlag.ErrorRateWarningLevelConfig] = true;
				}
				else
				{
					if (!int.TryParse(channel.SatBER, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out bitErrorRateValue))
					{
						errorDescription.AppendLine(String.Format(@"Channel {0}-Error: The value of the Bit Error value can't translated into a numeric value.", channelID));
						errorFlag[ErrorDetailsFlag.ChannelStart + channelID * ErrorDetailsFlag.ChannelDistance + ErrorDetailsFlag.OffsetChannelErrorBitErrorValueCantTranlatedIntoNumeric] = true;
					}
					
					if(bitErrorRateValue > warningLimit)
					{
						errorDescription.AppendLine(String.Format(@"Channel {0}-Warning: Bit error rate exceeds the warning limit of {1}. Current Bit error rate: {2}", channelID, warningLimit, bitErrorRateValue));
						errorFlag[ErrorDetailsFlag.ChannelStart + channelID * ErrorDetailsFlag.ChannelDistance + ErrorDetailsFlag.OffsetChannelWarningBitErrorRateExceeds] = true; 
					}
				}
			}
		}

		#endregion

		#region EvaluateLbnLed

		/// <summary>
		/// The LED name must be lowercase 'lnb' followed by a number, otherwise Convert.ToInt32
		/// throws; that number selects the LNB's block of flag bits. Amber on lnb1 is accepted
		/// without an error when the first LNB's status is in_out. Amber on any other LNB, flashing
		/// and off each add one error line, and any other value adds nothing.
		/// </summary>
		private static void EvaluateLbnLed(BluLed led, BluLnb bluLbn, StringBuilder errorDescription, BitArray errorFlag)
		{
			var lnbID = Convert.ToInt32(led.Name.Replace("lnb", string.Empty).Trim());

			switch (led.Value.ToLowerInvariant())
			{
				case "amber":
					if (led.Name.ToLowerInvariant() == "lnb1" && bluLbn.Status.ToLowerInvariant() == "in_out")
					{
						return;
					}
					errorDescription.AppendLine(string.Format(@"Card-Error: {0} error. Led color amber", led.Name));
					errorFlag[ErrorDetailsFlag.LnbStart + lnbID * ErrorDetailsFlag.LnbDistance + ErrorDetailsFlag.OffsetLnbErrorLedColorAmber] = true;
					break;

				case "flashing":
					errorDescription.AppendLine(string.Format(@"Card-Error: {0} short circuit. Led flashing", led.Name));
					errorFlag[ErrorDetailsFlag.LnbStart + lnbID * ErrorDetailsFlag.LnbDistance + ErrorDetailsFlag.OffsetLnbErrorShortCircuit] = true;
					break;

				case "off":
					errorDescription.AppendLine(string.Format(@"Card-Error: {0} not locked. Led off", led.Name));
					errorFlag[ErrorDetailsFlag.LnbStart + lnbID * ErrorDetailsFlag.LnbDistance + ErrorDetailsFlag.OffsetLnbErrorNotLocked] = true;
					break;
			}
		}

		#endregion

		#region EvaluateChannelLed

		/// <summary>
		/// The LED name carries a 0-based number: "channel0" is shown as Channel 1, and its flags
		/// use the block of Channel 1 that the C/N check uses, so channel0 amber sets bit 54.
		/// </summary>
		private static void EvaluateChannelLed(BluLed led, StringBuilder errorDescription, BitArray errorFlag)
		{
			// Only lowercase 'channel' is stripped, so the name must be 'channel' followed by a
			// number, or Convert.ToInt32 throws.
			var channelId = Convert.ToInt32(led.Name.Replace("channel", string.Empty).Trim());

			switch (led.Value.ToLowerInvariant())
			{
				case "amber":
					errorDescription.AppendLine(String.Format(@"Channel {0}-Error: signal dependent malfunction. Led color amper", channelId + 1));
					errorFlag[ErrorDetailsFlag.ChannelStart + (channelId + 1) * ErrorDetailsFlag.ChannelDistance + ErrorDetailsFlag.OffsetChannelErrorSignalDependetMalfunction] = true;
					break;

				case "flashing":
					errorDescription.AppendLine(String.Format(@"Channel {0}-Error: Hardware defect. Led flashing", channelId + 1));
					errorFlag[ErrorDetailsFlag.ChannelStart + (channelId + 1) * ErrorDetailsFlag.ChannelDistance + ErrorDetailsFlag.OffsetChannelErrorHardwareDefect] = true;
					break;

				case "off":
					errorDescription.AppendLine(String.Format(@"Channel {0}-Warning: Channel is off.", channelId + 1));
					errorFlag[ErrorDetailsFlag.ChannelStart + (channelId + 1) * ErrorDetailsFlag.ChannelDistance + ErrorDetailsFlag.OffsetChannelWarningChannelOff] = true;
					break;
			}
		}

		#endregion

		#region EvaluateSystemLed

		/// <summary>
		/// Each of the three LED values maps to one card-level finding and flag, and any other
		/// value adds nothing.
		/// </summary>
		private static void EvaluateSystemLed(BluLed led, StringBuilder errorDescription, BitArray errorFlag)
		{
			switch (led.Value.ToLowerInvariant())
			{
				case "amber":
					errorDescription.AppendLine(@"Card-Warning: High temperature. Fan was turned on. Led color amber");
					errorFlag[ErrorDetailsFlag.CardWarningHighTemperature] = true;
					break;

				case "flashing":
					errorDescription.AppendLine(@"Card-Error: Critical temperature, forced shutdown. Led flashing");
					errorFlag[ErrorDetailsFlag.CardErrorCriticalTemperature] = true;
					break;

				case "off":
					errorDescription.AppendLine(@"Card-Error: Module not ready to work. Led off");
					errorFlag[ErrorDetailsFlag.CardErrorModuleNotReadyToWork] = true;
					break;
			}
		}

		#endregion

		#region EvaluatePowerLed

		/// <summary>
		/// Only an 'off' power LED is reported; every other value is ignored.
		/// </summary>
		private static void EvaluatePowerLed(BluLed led, StringBuilder errorDescription, BitArray errorFlag)
		{
			switch (led.Value.ToLowerInvariant())
			{
				case "off":
					errorDescription.AppendLine(@"Power off. Led off");
					errorFlag[ErrorDetailsFlag.PowerOff] = true;
					break;
			}
		}

		#endregion

		#endregion

		#region READ

		/// <summary>
		/// Returns at most the 50 newest rows for the card, newest first, or an empty list when the
		/// card has none.
		/// </summary>
		public static List<Error> GetAllByBluCard(BluCard bluCard)
		{
			lock (Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					using (SQLiteCommand command = new SQLiteCommand(connection))
					{
						command.CommandText = @"SELECT *
							FROM Errors WHERE BluCardID = @BluCardID
							ORDER BY DateCreatedUtc DESC
							LIMIT 50";

						command.Parameters.Add(new SQLiteParameter("@BluCardID") { Value = bluCard.ID });

						connection.Open();

						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							// The reader is fully consumed inside the using blocks, before the
							// connection closes and the lock is released.
							return LoadTable(reader);
						}
					}
				}
			}
		}

		/// <summary>
		/// An empty result gives an empty list, never null.
		/// </summary>
		private static List<Error> LoadTable(SQLiteDataReader reader)
		{
			var returnValue = new List<Error>();
			if (reader.HasRows)
			{
				while (reader.Read())
				{
					returnValue.Add(LoadError(reader));
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Only ID, creation time and message are read. A NULL DateCreatedUtc becomes
		/// DateTime.MinValue instead of being passed to Convert.ToDateTime.
		/// </summary>
		private static Error LoadError(SQLiteDataReader reader)
		{
			Error error = new Error()
			{
				ID = reader.GetInt64(reader.GetOrdinal("ID")),
				DateCreatedUtc = reader.GetValue(reader.GetOrdinal("DateCreatedUtc")) == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(reader.GetOrdinal("DateCreatedUtc"))),
				Message = reader.GetString(reader.GetOrdinal("ErrorMessage")),
			};
			return error;
		}

		#endregion
	}
}
