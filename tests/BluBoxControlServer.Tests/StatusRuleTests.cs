/*
 * Checks the status rules against the example card documents in the output folder's card
 * directory. status.xml, edited by text replacement, is parsed together with sbl_data.xml into a
 * BluCardStatus. Each rule is checked by the error line it writes and by the single flag it sets
 * in a 150-character flag string. Further tests cover how channels are merged, how sbl codes are
 * translated, how GetStatus reports firmware, a locked card or an unreachable card, and how error
 * lines are stored and aged out.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BluBoxControlServer.Business;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools;
using Xunit;
using static BluBoxControlServer.Tests.TestSupport;

namespace BluBoxControlServer.Tests
{
	/// <summary>
	/// The rules that turn a card's documents into a status and error lines, and the storing of
	/// those lines.
	/// </summary>
	public class StatusRuleTests
	{
		/// <summary>
		/// xUnit creates a new instance for every test, so each test works on a freshly saved card.
		/// </summary>
		private readonly BluCard _card = SaveCard(1);

		private static string document(string name)
		{
			return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "card", name));
		}

		/// <summary>
		/// Parses the example documents, each first occurrence of an old text in status.xml
		/// replaced by the new text that follows it.
		/// </summary>
		private BluCardStatus parse(params string[] oldAndNewTexts)
		{
			var status = document("status.xml");
			for (int i = 0; i < oldAndNewTexts.Length; i += 2)
			{
				// Pairs are applied in order to the text already edited, so a later pair can match
				// text that an earlier pair inserted. An old text that is not found gives -1, and
				// Remove then throws.
				var at = status.IndexOf(oldAndNewTexts[i], StringComparison.Ordinal);
				status = status.Remove(at, oldAndNewTexts[i].Length).Insert(at, oldAndNewTexts[i + 1]);
			}
			return BluCardXmlController.ParseXmlToBluCardStatus(_card, status, document("sbl_data.xml"));
		}

		/// <summary>
		/// The first element of that name in the document, with its tags.
		/// </summary>
		private static string firstElement(string xml, string name)
		{
			var start = xml.IndexOf("<" + name + ">", StringComparison.Ordinal);
			// The end index points past the closing tag: the position of "</name>" plus
			// name.Length + 3 for "</" and ">". For sat, that is the tag's position plus 6.
			var end = xml.IndexOf("</" + name + ">", StringComparison.Ordinal) + name.Length + 3;
			return xml.Substring(start, end - start);
		}

		private static string bits(params int[] set)
		{
			// Builds the expected flag string: 150 characters with '1' at each listed position.
			// For example, bits(5) has '1' at index 5 and '0' everywhere else, and bits() is all
			// zeros.
			return new string(Enumerable.Range(0, 150).Select(bit => set.Contains(bit) ? '1' : '0').ToArray());
		}

		[Theory]
		[InlineData("<power>green", "<power>off", "Power off. Led off", 0)]
		[InlineData("<system>green", "<system>amber", "Card-Warning: High temperature. Fan was turned on. Led color amber", 5)]
		[InlineData("<system>green", "<system>flashing", "Card-Error: Critical temperature, forced shutdown. Led flashing", 6)]
		[InlineData("<system>green", "<system>off", "Card-Error: Module not ready to work. Led off", 7)]
		[InlineData("<channel0>green", "<channel0>amber", "Channel 1-Error: signal dependent malfunction. Led color amper", 54)]
		[InlineData("<channel0>green", "<channel0>flashing", "Channel 1-Error: Hardware defect. Led flashing", 52)]
		[InlineData("<channel0>green", "<channel0>off", "Channel 1-Warning: Channel is off.", 53)]
		[InlineData("<lnb2>green", "<lnb2>amber", "Card-Error: lnb2 error. Led color amber", 41)]
		[InlineData("<lnb1>green", "<lnb1>flashing", "Card-Error: lnb1 short circuit. Led flashing", 32)]
		[InlineData("<lnb2>green", "<lnb2>off", "Card-Error: lnb2 not locked. Led off", 43)]
		[InlineData("<sat_c_n>12.4", "<sat_c_n>3.5", "Channel 1-Warning: The Sat C/N falls below the warning limit of 6 dB. Current value: 3.5 dB", 50)]
		[InlineData("<sat_c_n>12.4", "<sat_c_n>n/a", "Channel 1-Warning: The Sat C/N falls below the warning limit of 6 dB", 50)]
		[InlineData("<sat_ber>0", "<sat_ber>500", "Channel 1-Warning: Bit error rate exceeds the warning limit of 100. Current Bit error rate: 500", 56)]
		[InlineData("<sat_ber>0", "<sat_ber>n/a", "Channel 1-Error: The value of the Bit Error value can't translated into a numeric value.", 55)]
		[InlineData("<temperature_fpga>52,0", "<temperature_fpga>90,0", "Card-Warning: FPGA temperature exceeds the warning limit of 85 C. Current temperature: 90 C.", 1)]
		[InlineData("<temperature_fpga>52,0", "<temperature_fpga>5,0", "Card-Warning: FPGA temperature falls below the warning limit of 5 C. Current temperature: 5 C.", 2)]
		[InlineData("<temperature_board>45,5", "<temperature_board>1,5", "Card-Warning: Board temperature falls below the warning limit of 5 C. Current temperature: 1.5 C.", 3)]
		[InlineData("<temperature_board>45,5", "<temperature_board>70,0", "Card-Warning: Board temperature exceeds the warning limit of 70 C. Current temperature: 70 C.", 4)]
		public void EvaluateStatus_GivesTheLineAndTheFlagOfEachReading(string oldText, string newText, string line, int bit)
		{
			// Each case changes one reading away from its good value. The status must then hold
			// exactly that one line, ending with a newline, and exactly that one flag.
			var status = parse(oldText, newText);

			Assert.True(status.HasError);
			Assert.Equal(BluCardStatusError.Data, status.ErrorType);
			Assert.Equal(line + Environment.NewLine, status.ErrorDescription);
			Assert.Equal(bits(bit), status.ErrorDetailsType.ConvertToString());
		}

		[Fact]
		public void EvaluateStatus_Lnb1AmberIsNoError_OnlyWhileItsLnbIsInOut()
		{
			// The example's LNB status is in_out, where lnb1 amber is no error. Changing that
			// status to in turns the same amber into an error line and flag 31.
			Assert.False(parse("<lnb1>green", "<lnb1>amber").HasError);

			var status = parse("<lnb1>green", "<lnb1>amber", "<status>in_out", "<status>in");
			Assert.Equal("Card-Error: lnb1 error. Led color amber" + Environment.NewLine, status.ErrorDescription);
			Assert.Equal(bits(31), status.ErrorDetailsType.ConvertToString());
		}

		[Theory]
		[InlineData("CNWarningLevel", 8)]
		[InlineData("ErrorRateWarningLevel", 9)]
		[InlineData("BordTemperatureMaxWarningLevel")]
		public void EvaluateStatus_ALevelThatIsNotANumber_IsReportedAsMisconfigured(string level, params int[] bit)
		{
			using (SetAppSetting(level, "high"))
			{
				var status = parse();

				// The same line may be written more than once, so duplicates are removed before
				// the comparison with the single expected line.
				Assert.Equal(new[] { string.Format("BluBoxControlServer-Error: The configuration of the BluBoxControlServer is misconfigured. The value of '{0}' must be a number", level) },
					status.ErrorDescription.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Distinct());
				Assert.Equal(bits(bit), status.ErrorDetailsType.ConvertToString());
			}
		}

		[Fact]
		public void ParseXml_MergesTheChannelsByIndex_AndReadsLnbsSystemAndLeds()
		{
			var status = document("status.xml");
			var sat0 = firstElement(status, "sat");
			// The first sat element is moved to the end of frontend and the first kanal to the end
			// of backend, which reverses the channel order in both documents. The results still
			// come back in index order, so the merge goes by index and not by position.
			status = status.Replace(sat0, "").Replace("</frontend>", sat0 + "</frontend>");
			var sbl = document("sbl_data.xml");
			var kanal0 = firstElement(sbl, "kanal");
			sbl = sbl.Replace(kanal0, "").Replace("</backend>", kanal0 + "</backend>");

			var result = BluCardXmlController.ParseXmlToBluCardStatus(_card, status, sbl);

			Assert.Equal(new[] { "8PSK", "QPSK" }, result.BluChannels.Select(channel => channel.SatModulation));
			Assert.Equal(new[] { "12.4", "11.9" }, result.BluChannels.Select(channel => channel.SatCN));
			Assert.Equal(new[] { "306000", "314000" }, result.BluChannels.Select(channel => channel.OutputFrequency));
			Assert.Equal(new[] { "0", "-2" }, result.BluChannels.Select(channel => channel.OutputLevelOffset));
			Assert.Equal("in_out", result.BluLbns.Single().Status);
			// The board temperature keeps the comma as written in the document, and the unit is
			// appended.
			Assert.Equal("45,5 °C", result.BluSystem.TemperatureBoard);
			Assert.Equal(new[] { "power", "system", "channel0", "channel1", "lnb1", "lnb2" }, result.BluLeds.Select(led => led.Name));
		}

		[Theory]
		[InlineData("1", "0", "0", "On", "Transcoder", "16")]
		[InlineData("0", "1", "1", "Off", "Test signal", "32")]
		[InlineData("1", "2", "2", "On", "Test level", "64")]
		[InlineData("1", "0", "3", "On", "Transcoder", "128")]
		[InlineData("1", "0", "4", "On", "Transcoder", "256")]
		public void ParseXml_TranslatesTheSblCodes(string enabled, string mode, string modulation, string rfSignal, string outputMode, string constellation)
		{
			var sbl = document("sbl_data.xml");
			var kanal0 = firstElement(sbl, "kanal");
			// Only the first kanal is changed. Each replacement includes the following '<' so that
			// only the exact value matches. The rows show the mapping: enabled 1 or 0 gives On or
			// Off; betriebsart 0, 1 or 2 gives Transcoder, Test signal or Test level; modulation 0
			// to 4 gives constellation 16 to 256.
			sbl = sbl.Replace(kanal0, kanal0.Replace("<enabled>1<", "<enabled>" + enabled + "<").Replace("<betriebsart>0<", "<betriebsart>" + mode + "<").Replace("<modulation>4<", "<modulation>" + modulation + "<"));

			var channel = BluCardXmlController.ParseXmlToBluCardStatus(_card, document("status.xml"), sbl).BluChannels[0];

			Assert.Equal(rfSignal, channel.OutputRfSignal);
			Assert.Equal(outputMode, channel.OutputMode);
			Assert.Equal(constellation, channel.OutputQamConstellation);
		}

		[Fact]
		public void GetStatus_ChecksTheFirmware_AndReportsALockedOrUnreachableCard()
		{
			using (new CardStandIn(8050))
			{
				_card.Port = "8050";
				using (SetAppSetting("fpphn", "1"))
				{
					Assert.Equal("Invalid firmware.", BluCardController.GetStatus(_card).ErrorDescription);
				}
			}

			// Serves the image bytes for every request, but with status 200 only for .gif paths
			// and 403 for every other path. GetStatus reports this as a locked card.
			var locked = new HttpListener();
			_card.Port = FreePort().ToString();
			locked.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", _card.Port));
			locked.Start();
			new Thread(() =>
			{
				var logo = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "card", "spaunlogo_b.gif"));
				while (locked.IsListening)
				{
					try
					{
						var context = locked.GetContext();
						context.Response.StatusCode = context.Request.Url.AbsolutePath.EndsWith(".gif") ? 200 : 403;
						context.Response.OutputStream.Write(logo, 0, logo.Length);
						context.Response.Close();
					}
					catch (HttpListenerException)
					{
						// Closed by the test.
					}
				}
			}) { IsBackground = true }.Start();
			var status = BluCardController.GetStatus(_card);
			// Closing the listener ends the loop. The second GetStatus then finds nothing
			// listening on that port, which is also a transport error.
			locked.Close();
			Assert.Equal("The card is currently locked by user.", status.ErrorDescription);
			Assert.Equal(BluCardStatusError.Transport, status.ErrorType);

			status = BluCardController.GetStatus(_card);
			Assert.True(status.HasError);
			Assert.Equal(BluCardStatusError.Transport, status.ErrorType);
		}

		[Fact]
		public void LogError_WritesOneRowALine_AndDeleteOldValuesRemovesOnlyRowsPastTheBacklog()
		{
			// The rows are 11 and 9 days old against a backlog of 10 days, so only the 11-day-old
			// row is past the backlog.
			InsertError(_card, DateTime.UtcNow.AddDays(-11), "Old");
			InsertError(_card, DateTime.UtcNow.AddDays(-9), "Recent");
			// Two replacements give a status with two lines, power off and system off, which
			// LogError stores as two rows.
			var status = parse("<power>green", "<power>off", "<system>green", "<system>off");

			BluCardErrorController.LogError(status);
			GlobalSettingsController.ErrorBacklogDays = 10;
			BluCardErrorController.DeleteOldValues();

			// The messages are sorted so that row order does not matter. The two new lines and
			// Recent remain, and Old has been deleted.
			Assert.Equal(new[] { "Card-Error: Module not ready to work. Led off", "Power off. Led off", "Recent" },
				BluCardErrorController.GetAllByBluCard(_card).Select(error => error.Message).OrderBy(message => message));
		}
	}
}
