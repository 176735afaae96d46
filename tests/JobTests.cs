/*
 * Drives each terminal job end to end through a connected USBSendDataUtil and checks the JSON
 * fields of each reply. Connected opens the reader and loads working keys at index 1, so every
 * test except Reader starts with PIN, MAC and track keys in place. J parses each reply so fields
 * are read by name and compared as strings such as 3030, 1000 or 1010. The tests run in sequence
 * against static state, so Purchase deletes all AIDs before it returns.
 */
using System;
using System.Collections.Generic;
using JALRITIX;
using Newtonsoft.Json.Linq;
using Xunit;

// One terminal, and USBSendDataUtil keeps static state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALRITIX.Tests
{
	/// <summary>
	/// One test for each job, through a connected USBSendDataUtil and the terminal stand-in
	/// (stubs/winscard.c, loaded as winscard.dll).
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Each working key is 40 hex digits: a 16-byte key followed by its 4-byte check value,
		/// matching the check-value length 4 passed in Connected.
		/// </summary>
		const String PIN_KEY = "1111111111111111222222222222222211111111";
		const String MAC_KEY = "3333333333333333444444444444444433333333";
		const String TRACK_KEY = "5555555555555555666666666666666655555555";
		/// <summary>
		/// A 16-byte key and a 10-byte KSN of 20 hex digits, shared by the BDK and IPEK loads in
		/// Dukpt.
		/// </summary>
		const String DUKPT_KEY = "0123456789ABCDEFFEDCBA9876543210";
		const String DUKPT_KSN = "FFFF9876543210E00000";

		/// <summary>
		/// Parses a reply into a JObject so each test reads fields by name; a reply that is not
		/// JSON makes JObject.Parse throw, which fails the test.
		/// </summary>
		static JObject J(String json)
		{
			return JObject.Parse(json);
		}

		/// <summary>
		/// Asserts both the connection and the working-key load, so a test fails here rather than
		/// later on a missing key.
		/// </summary>
		static USBSendDataUtil Connected()
		{
			USBSendDataUtil util = new USBSendDataUtil();
			Assert.True(util.ConnectToReader());
			// Working keys (PIN, MAC, track) at index 1, each with a 4-byte check value.
			Assert.Equal("3030", (String)J(util.afUpdateWorkingKey(PIN_KEY, MAC_KEY, TRACK_KEY, 4, 1))["errCode"]);
			return util;
		}

		[Fact]
		public void Reader()
		{
			// A fresh util has not connected, so its first call must report the not-connected
			// error.
			USBSendDataUtil util = new USBSendDataUtil();
			JObject notConnected = J(util.afGetDevicesInfo());
			Assert.Equal("3036", (String)notConnected["errCode"]);
			Assert.Equal("Not connected to a reader", (String)notConnected["errmsg"]);

			Assert.True(util.ConnectToReader());
			Assert.Equal("3030", (String)J(util.afGetDateTime())["errCode"]);
			// The same error after disconnect shows that disconnecting returns the util to its
			// unconnected state.
			util.DisconnectFromReader();
			Assert.Equal("3036", (String)J(util.afGetDevicesInfo())["errCode"]);
		}

		[Fact]
		public void DeviceInformation()
		{
			USBSendDataUtil util = Connected();
			// The KSN set here is the one afGetDevicesInfo must read back below.
			Assert.Equal("1000", (String)J(util.afSetDeviceKsn("FFFF9876543210E00001"))["responseCode"]);
			JObject info = J(util.afGetDevicesInfo());
			Assert.Equal("3030", (String)info["errCode"]);
			Assert.Equal("FFFF9876543210E00001", (String)info["ksn"]);
			Assert.Equal("SN0000000001", (String)info["sn"]);
			Assert.Equal("V1.0.0", (String)info["firmwareVersion"]);
			// Only the length is pinned: 16 hex digits, 8 bytes.
			Assert.Equal(16, ((String)info["devRandom"]).Length);

			JObject battery = J(util.afGetBatteryInfo());
			Assert.Equal("64", (String)battery["batteryPower"]);
			Assert.Equal("00", (String)battery["batteryChargetatus"]);
		}

		[Fact]
		public void DeviceSettings()
		{
			USBSendDataUtil util = Connected();
			Assert.Equal("1000", (String)J(util.afSetDeviceBluetoothName("POS-1"))["responseCode"]);
			Assert.Equal("1000", (String)J(util.afSetDeviceTitleName("Corner Shop"))["responseCode"]);
			// The 14-digit value set here comes back in data behind 0107, a tag 01 with a length
			// of 7 bytes.
			Assert.Equal("1000", (String)J(util.afSetDateTime("20261214103000"))["responseCode"]);
			JObject dateTime = J(util.afGetDateTime());
			Assert.Equal("3030", (String)dateTime["errCode"]);
			Assert.Equal("010720261214103000", (String)dateTime["data"]);
		}

		[Fact]
		public void EmvData()
		{
			USBSendDataUtil util = Connected();
			// Both TLVs come back lowercase behind 010a, ten bytes of TLV data, while the unset
			// tag 9F33 gets 1010.
			Assert.Equal("3030", (String)J(util.afSetEMVTlvData("9F1A0201565F2A020156"))["errCode"]);
			JObject list = J(util.afGetEMVTlvDataList("9F1A5F2A"));
			Assert.Equal("010a9f1a0201565f2a020156", (String)list["data"]);
			Assert.Equal("1010", (String)J(util.afGetEMVTlvDataList("9F33"))["errCode"]);
		}

		[Fact]
		public void Keys()
		{
			USBSendDataUtil util = Connected();
			String masterKey = "0123456789ABCDEFFEDCBA9876543210";
			// The trailing 8 hex digits are the check value, which afPosGetKcv(2, 0) returns as
			// 0104 plus 01234567.
			Assert.Equal("1000", (String)J(util.afUpdateMasterKey(masterKey + "01234567", 4, 2))["responseCode"]);
			Assert.Equal("010401234567", (String)J(util.afPosGetKcv(2, 0))["data"]);
			// 11111111 is the check value at the end of PIN_KEY, loaded by Connected.
			Assert.Equal("010411111111", (String)J(util.afPosGetKcv(1, 1))["data"]);
			Assert.Equal("1000", (String)J(util.afImportProtectKey("AABBCCDDEEFF00112233445566778899AABB", 2))["responseCode"]);
			// AABB equals the last two bytes of the protect key imported on the line above; AABC,
			// below, is refused with 1021.
			Assert.Equal("1000", (String)J(util.afRestoreTransKey("AABB"))["responseCode"]);

			// A wrong check value is refused, and a key never loaded does not exist.
			JObject wrong = J(util.afUpdateMasterKey(masterKey + "00000000", 4, 2));
			Assert.Equal("1021", (String)wrong["errCode"]);
			Assert.Equal("Failed to import key", (String)wrong["errMsg"]);
			Assert.Equal("1021", (String)J(util.afRestoreTransKey("AABC"))["errCode"]);
			JObject missing = J(util.afPosGetKcv(9, 0));
			Assert.Equal("1010", (String)missing["errCode"]);
			Assert.Equal("does not exist", (String)missing["errMsg"]);
		}

		[Fact]
		public void EncryptionAndMac()
		{
			// The expected track reply traces as 01^55=54 through 08^55=5D using the key's 55
			// bytes, then the IV's last byte 01 turns 5D into 5C; 0108 in front is tag 01 with
			// length 8.
			USBSendDataUtil util = Connected();
			// Stand-in cipher: data XOR the track key's first 8 bytes XOR the IV.
			Assert.Equal("0108545756515053525c", (String)J(util.afGetEncTrack("0102030405060708", 1, "0000000000000001", "11"))["data"]);
			// An IV of one byte instead of eight is refused with errCode 0000 and message -9000.
			JObject badIv = J(util.afGetEncTrack("0102030405060708", 1, "01", "11"));
			Assert.Equal("0000", (String)badIv["errCode"]);
			Assert.Equal("-9000", (String)badIv["errMsg"]);
			// The expected MAC is the 10 bytes split into 8-byte blocks, the second zero-padded,
			// XORed together: 01^09=08, 02^0A=08, then 03 to 08 unchanged.
			Assert.Equal("01080808030405060708", (String)J(util.afGetMac("0102030405060708090A", 0, 1))["data"]);
		}

		[Fact]
		public void Purchase()
		{
			USBSendDataUtil util = Connected();
			// One configuration for every purchase, so each PIN block below is compared with the
			// same value.
			int[] pinConfig = new int[] { 6 };
			String cardInfo, pinblock;

			// Card type 1 at 12.50 returns a cardNumber and no PIN block.
			JObject magnetic = J(util.afTransPay(2, "12.50", "", 30, "1", 0, pinConfig, "", 1, "", "", out cardInfo, out pinblock));
			Assert.Equal("false", (String)magnetic["needPinResult"]);
			Assert.Equal("4000123412341234", (String)J(cardInfo)["cardNumber"]);
			Assert.Equal("", pinblock);
			// A PIN asked for after a swipe is asked for a magnetic card.
			Assert.Equal("150324cdafcdafcd", (String)J(util.afGetPinBlock(30, pinConfig, true, 1, "", "", out cardInfo))["pinBlock"]);

			// Type 2 puts the amount in icData as tag 9F02 with six bytes, 000000001250 for 12.50,
			// and returns no PIN block.
			JObject contact = J(util.afTransPay(2, "12.50", "", 30, "2", 0, pinConfig, "", 1, "", "", out cardInfo, out pinblock));
			Assert.Equal("9000", (String)contact["pinType"]);
			Assert.Contains("9F0206000000001250", (String)J(cardInfo)["icData"]);
			Assert.Equal("", pinblock);

			// Over 100.00 the contact card asks for an online PIN; the PIN block is the keypad's
			// PIN and the card's PAN (ISO 9564 format 0) under PIN key 1.
			JObject contactPin = J(util.afTransPay(2, "150.00", "", 30, "2", 0, pinConfig, "", 1, "", "", out cardInfo, out pinblock));
			// Comparisons are exact, so the contact reply's True and the contactless reply's true
			// are each pinned as spelled.
			Assert.Equal("True", (String)contactPin["needPinResult"]);
			Assert.Equal("150324cdafcdafcd", (String)J(pinblock)["pinBlock"]);
			Assert.Contains("9F0206000000015000", (String)J(cardInfo)["icData"]);

			// Type 4 at 150.00 also asks for a PIN and returns the same block, with cardNumber
			// read from cardInfo.
			JObject contactless = J(util.afTransPay(2, "150.00", "", 30, "4", 0, pinConfig, "", 1, "", "", out cardInfo, out pinblock));
			Assert.Equal("true", (String)contactless["needPinResult"]);
			Assert.Equal("150324cdafcdafcd", (String)J(pinblock)["pinBlock"]);
			Assert.Equal("4000123412341234", (String)J(cardInfo)["cardNumber"]);

			// With none of its AIDs loaded, the card reports an EMV error status (DF57).
			util.afLoadDeviceParam(new List<String> { "019F0607A0000000041010DF0101009F09020002" });
			util.afTransPay(2, "12.50", "", 30, "2", 0, pinConfig, "", 1, "", "", out cardInfo, out pinblock);
			Assert.Equal("6a82", (String)J(cardInfo)["errCode"]);
			util.afTransPay(2, "150.00", "", 30, "4", 0, pinConfig, "", 1, "", "", out cardInfo, out pinblock);
			Assert.Equal("6a82", (String)J(cardInfo)["errCode"]);
			// Deleting all AIDs undoes the load above, so later tests, which share the util's
			// static state, do not start with this AID.
			util.afDeleteAllAID();
		}

		[Fact]
		public void OnlineResult()
		{
			USBSendDataUtil util = Connected();
			// The result is tag 8A with length 02; its value comes back as authResponse, and 3030
			// maps to trans_result 1 while 3035 maps to 2.
			JObject approved = J(util.afSendOnlineTransResult(2, "8A023030"));
			Assert.Equal("1", (String)approved["trans_result"]);
			Assert.Equal("3030", (String)approved["authResponse"]);
			JObject rejected = J(util.afSendOnlineTransResult(2, "8A023035"));
			Assert.Equal("2", (String)rejected["trans_result"]);
			Assert.Equal("3035", (String)rejected["authResponse"]);
			// XY is not hex, and the result is refused with 1007.
			Assert.Equal("1007", (String)J(util.afSendOnlineTransResult(2, "8A02XY"))["errCode"]);
		}

		[Fact]
		public void Pin()
		{
			USBSendDataUtil util = Connected();
			// The PAN is passed directly here and yields the same block as the purchases with card
			// 4000123412341234.
			JObject block = J(util.afGetPinBlock_Ex(30, new int[] { 6 }, true, "4000123412341234", 1, "", ""));
			Assert.Equal("150324cdafcdafcd", (String)block["pinBlock"]);
			// A PIN change carries no PAN.
			Assert.Equal("150325eeeeeeeeee", (String)J(util.afChangePin(30, 0, new int[] { 6 }, 1, "", ""))["pinBlock"]);
		}

		[Fact]
		public void EmvParameters()
		{
			USBSendDataUtil util = Connected();
			// Starting from an empty AID list makes the replies below depend only on this test.
			util.afDeleteAllAID();
			List<String> aids = new List<String> {
				"019F0607A0000000031010DF0101009F09020096",
				"019F0607A0000000041010DF0101009F09020002"
			};
			Assert.Equal("1000", (String)J(util.afLoadDeviceParam(aids))["responseCode"]);
			// A CA key whose packet passes 255 bytes goes to the terminal in pieces.
			String caKey = "00019F0605A0000000039F220109DF0281F8" + new String('A', 496) + "DF040103";
			// DF02 81 F8 gives a 248-byte value, the 496 A digits; with the other fields the key
			// is 540 hex digits, 270 bytes, over 255.
			Assert.Equal("1000", (String)J(util.afLoadCAData(new List<String> { caKey }))["responseCode"]);
			// The same AID is replaced, not added.
			Assert.Equal("010102", (String)J(util.afUpdateAID("019F0607A0000000031010DF0101019F09020096"))["data"]);
			// The update above and this delete both return 010102; its trailing 02 matches the two
			// AIDs loaded, so the update did not raise it.
			Assert.Equal("010102", (String)J(util.afDeleteAllAID())["data"]);

			// XY is not hex, so the AID string cannot be parsed and the load returns 2007.
			JObject malformed = J(util.afLoadDeviceParam(new List<String> { "019F06XY" }));
			Assert.Equal("2007", (String)malformed["errCode"]);
			Assert.Equal("Aid Data Error", (String)malformed["errMsg"]);
		}

		[Fact]
		public void Dukpt()
		{
			USBSendDataUtil util = Connected();
			// Index 11 takes the key as a BDK and 12 as an IPEK with the same KSN; getCurrentKSN
			// returns that KSN in lowercase.
			Assert.Equal("1000", (String)J(util.setBDKey(11, DUKPT_KEY, DUKPT_KSN))["responseCode"]);
			Assert.Equal("1000", (String)J(util.setIpekey(12, DUKPT_KEY, DUKPT_KSN))["responseCode"]);
			Assert.Equal("ffff9876543210e00000", (String)J(util.getCurrentKSN(12))["data"]);
			Assert.Equal("01", (String)J(util.dukptKeyExist(11))["data"]);
			Assert.Equal("00", (String)J(util.dukptKeyExist(15))["data"]);

			// Mode 11 encrypts and mode 10 decrypts with the same index and IV, so the second call
			// must give back the original data.
			String encrypted = (String)J(util.dukptEncDec(11, 0, "0102030405060708", "1122334455667788", "11", 0))["data"];
			Assert.NotEqual("0102030405060708", encrypted);
			Assert.Equal("0102030405060708", (String)J(util.dukptEncDec(11, 0, encrypted, "1122334455667788", "10", 0))["data"]);

			// The counter is the KSN's low 21 bits: the increment carries into its top bits.
			Assert.Equal("1000", (String)J(util.dukptSetKSN(11, "FFFF9876543210E1FFFF"))["responseCode"]);
			// Traced: E1FFFF masked to 21 bits is 01FFFF; adding 1 gives 020000, and the kept top
			// bits E0 make E20000.
			Assert.Equal("ffff9876543210e20000", (String)J(util.dukptIncreasesKSN(11))["data"]);

			// Index 15 holds no key and reports 1010, while index 10 gets the separate 0000 and
			// -9000 reply.
			Assert.Equal("1010", (String)J(util.getCurrentKSN(15))["errCode"]);
			JObject outside = J(util.getCurrentKSN(10));
			Assert.Equal("0000", (String)outside["errCode"]);
			Assert.Equal("-9000", (String)outside["errMsg"]);
		}
	}
}
