using System;
using System.Collections.Generic;
using JALRITIX;
using Xunit;

namespace JALRITIX.Tests
{
	/// <summary>
	/// The rules the jobs rest on: the request frame, the reply's status mapping, TLV parsing and
	/// encoding, and amounts.
	/// </summary>
	public class RuleTests
	{
		// A reply as the terminal sends it (lowercase hex, zero tail); the LRC is not checked.
		static Dictionary<string, object> Unpack(String cmd, String status, String body = "")
		{
			String middle = "4f" + cmd + "00" + status + body;
			return USBSendDataUtil.ResponseUnpackingMethod("4146" + (middle.Length / 2).ToString("D4") + middle + "0300" + new String('0', 64));
		}

		[Fact]
		public void RequestFrame()
		{
			String packet = USBSendDataUtil.afGetPacket("F101", "0100");
			Assert.StartsWith("414600062FF101", packet);
			Assert.EndsWith("010003", packet.Substring(0, packet.Length - 2));
			// LRC: the XOR of the bytes from the length through the data.
			int serial = Convert.ToInt32(packet.Substring(14, 2), 16);
			Assert.Equal((0x00 ^ 0x06 ^ 0x2F ^ 0xF1 ^ 0x01 ^ serial ^ 0x01 ^ 0x00).ToString("X2"), packet.Substring(packet.Length - 2));

			Assert.Equal("8088FFFF02ABCD", USBSendDataUtil.formatCmdPackage("ABCD"));
			Assert.StartsWith("8088FFFF012C", USBSendDataUtil.formatCmdPackage(new String('A', 600)));
		}

		[Fact]
		public void StatusMapping()
		{
			Dictionary<string, object> ok = Unpack("1c01", "3030", "0101aa");
			Assert.Equal(3030, ok["errCode"]);
			Assert.Equal("0101aa", ok["data"]);
			Assert.Equal(1000, Unpack("1e03", "3030")["responseCode"]);
			Assert.Equal(1020, Unpack("1c01", "3030")["errCode"]);
			Assert.Equal(1010, Unpack("1e27", "3031")["errCode"]);
			Assert.Equal(1021, Unpack("1e03", "3036")["errCode"]);
			Assert.Equal(1011, Unpack("d121", "3036")["errCode"]);
			Dictionary<string, object> unknown = Unpack("1c01", "3034");
			Assert.IsType<string>(unknown["errCode"]);
			Assert.Equal("EMV communication abnormal", unknown["errMsg"]);

			// The body ends where the length says, even when the LRC after the 03 is itself 03.
			String reply = "4146" + "0013" + "4f1c01003030" + "01059f1a0200c1" + "03" + "03" + new String('0', 64);
			Assert.Equal("01059f1a0200c1", USBSendDataUtil.ResponseUnpackingMethod(reply)["data"]);

			// A 1D08 answering a D121 is a cancel, for that exchange only.
			USBSendDataUtil.afGetPacket("D121", "");
			Assert.Equal(1015, Unpack("1d08", "3030")["errCode"]);
			USBSendDataUtil.afGetPacket("1C01", "");
			Assert.Equal(3030, Unpack("1c01", "3030", "0101aa")["errCode"]);
		}

		[Fact]
		public void TlvParsing()
		{
			String value128 = new String('b', 256);
			String value256 = new String('c', 512);
			List<TLVObject> tlvs = TLVParser.ParseTLV("9F0206000000001250 DF028180" + value128 + "01820100" + value256);
			Assert.Equal(3, tlvs.Count);
			Assert.Equal("9F02", tlvs[0].Tag);
			Assert.Equal("000000001250", tlvs[0].Val);
			Assert.Equal("DF02", tlvs[1].Tag);
			Assert.Equal(value128, tlvs[1].Val);
			Assert.Equal("01", tlvs[2].Tag);
			Assert.Equal(value256, tlvs[2].Val);
		}

		[Fact]
		public void TlvEncodingLengths()
		{
			USBSendDataUtil util = new USBSendDataUtil();
			Assert.Equal("9C0101", util.EncodeDGI("9C", "01"));
			Assert.StartsWith("017F", util.EncodeDGI("01", new String('A', 254)));
			Assert.StartsWith("018180", util.EncodeDGI("01", new String('A', 256)));
			Assert.StartsWith("0181FF", util.EncodeDGI("01", new String('A', 510)));
			Assert.StartsWith("01820100", util.EncodeDGI("01", new String('A', 512)));
		}

		[Fact]
		public void Amounts()
		{
			USBSendDataUtil util = new USBSendDataUtil();
			Assert.Equal("000000001200", util.Deam("12"));
			Assert.Equal("000000001250", util.Deam("12.5"));
			Assert.Equal("000000001234", util.Deam("12.345"));
		}
	}
}
