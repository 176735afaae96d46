/*
 * Drives a payment card terminal reached as a PC/SC reader through winscard.dll, turning each
 * terminal operation into one hex request and a parsed reply. Operations encode their fields with
 * EncodeDGI, frame them with afGetPacket and formatCmdPackage (or SendAFCommand for long parameter
 * loads), and send the bytes through TransmitData, which maps the reply status in
 * ResponseUnpackingMethod. Most callers read that dictionary back as a Response and, on "3030",
 * walk the body with TLVParser into a JSON result string. ConnectToReader must succeed first.
 * afTransPay stores the card type, trade type and amount so that afGetPinBlock can resume the chip
 * or contactless flow.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using static JALRITIX.TLVParser;
using System.Security.Cryptography;
using System.Linq;

namespace JALRITIX
{
	/// <summary>
	/// Each instance holds one reader connection. The command-code lists and transParamData are
	/// static, so every instance in the process shares them.
	/// </summary>
	public class USBSendDataUtil
	{
        /// <summary>
        /// Every winscard call is checked against this success code. Any other return value is
        /// logged and treated as a failure.
        /// </summary>
        private const int SCARD_S_SUCCESS = 0;
        private const int SCARD_SCOPE_USER = 0;
        /// <summary>
        /// Passed to SCardDisconnect as the card disposition when DisconnectFromReader runs.
        /// </summary>
        private const int SCARD_LEAVE_CARD = 0;

        /// <summary>
        /// Context handle filled by SCardEstablishContext in ConnectToReader. SCardReleaseContext
        /// releases it on the failure paths there and in DisconnectFromReader.
        /// </summary>
        private IntPtr hContext;
        /// <summary>
        /// Card handle from SCardConnect; TransmitData and TransmitData_string send every request
        /// through it.
        /// </summary>
        private IntPtr hCard;
        private int protocol;
        /// <summary>
        /// Set only after SCardConnect succeeds and cleared by DisconnectFromReader. While it is
        /// false, TransmitData and TransmitData_string return an error without sending anything.
        /// </summary>
        private bool isConnected = false;
        private const string MY_GET_DEV_INFO = "MY_GET_DEV_INFO";

        /// <summary>
        /// The command code of the current request, set by afGetPacket (responseCmdArr holds that
        /// of the current reply), so a code seen in an earlier exchange does not classify a later one.
        /// </summary>
        private static List<string> requestCmdArr = new List<string>();
        private static List<string> responseCmdArr = new List<string>();
        /// <summary>
        /// afTransPay sets this from the contact card's tag 02 status. afGetPinBlock reads it to
        /// decide whether a contact card goes on to afdealPBOCStandTransCard after PIN entry. A
        /// status outside the handled codes, or a missing tag 02, leaves the value from the
        /// previous transaction in place.
        /// </summary>
        private bool needPinResult;
        /// <summary>
        /// Card type parsed as a decimal number from tag 01 of the D121 reply, so "02" becomes 2.
        /// afGetPinBlock switches on it to pick the contact or contactless follow-up.
        /// </summary>
        private int currentCardType;
        private int currentTransType;
        /// <summary>
        /// Twelve-digit amount produced by Deam in afTransPay. It is passed again to the chip and
        /// contactless flows started from afGetPinBlock.
        /// </summary>
        private string mFormatAmount;

        /// <summary>
        /// Inclusive range checked by the DUKPT key methods. An index outside 11 to 15 is rejected
        /// before any packet is built.
        /// </summary>
        private const int MIN_KEY_INDEX = 11;
        private const int MAX_KEY_INDEX = 15;
        private const string DES_CBC_ENC = "0x11";
        private const string DES_CBC_DEC = "0x10";
        private const string TDES_CBC_ENC = "0x81";
        private const string TDES_CBC_DEC = "0x80";

        /// <summary>
        /// Callers read the JSON of a TransmitData dictionary back into this type. ErrCode takes
        /// the errCode entry as text, so the int 3030 becomes "3030". Data takes the "data" entry,
        /// which ResponseUnpackingMethod fills only for a 3030 reply that has a body.
        /// </summary>
        public class Response
        {
            public string ErrCode { get; set; }
            public string Data { get; set; }
        }
        /// <summary>
        /// Mirrors the three keys afTransParam writes, so afGetPinBlock can deserialize
        /// transParamData back into typed properties.
        /// </summary>
        public class TransParam
        {
            public string cardType { get; set; }
            public string tradeType { get; set; }
            public string money { get; set; }
        }

        /// <summary>
        /// JSON string written by afTransParam during afTransPay. It stays null until a card type
        /// has been read, and afGetPinBlock answers with error 2007 while it is null. Nothing in
        /// this class clears it, so a later afGetPinBlock reuses the last stored values.
        /// </summary>
        private static object transParamData;

        /// <summary>
        /// These imports declare no CharSet, so strings marshal as ANSI and the runtime binds to
        /// the ANSI variants of these functions.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardEstablishContext")]
        private static extern int SCardEstablishContext(int dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        /// <summary>
        /// ConnectToReader calls this twice. With a null buffer it only reports the needed size in
        /// cchReaders; with a buffer of that size it fills in a list of NUL-separated reader names.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReaders")]
        private static extern int SCardListReaders(IntPtr hContext, string szGroups, byte[] szReaders, ref int cchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardConnect")]
        private static extern int SCardConnect(IntPtr hContext, string szReader, int dwShareMode, int dwPreferredProtocols, out IntPtr phCard, out int ActiveProtocol);

        /// <summary>
        /// The send and receive protocol structures are passed as IntPtr.Zero. pcbRecvLength goes
        /// in as the buffer size and comes back as the number of bytes received.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardTransmit")]
        private static extern int SCardTransmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);

        [DllImport("winscard.dll", EntryPoint = "SCardDisconnect")]
        private static extern int SCardDisconnect(IntPtr hCard, int dwDisposition);

        [DllImport("winscard.dll", EntryPoint = "SCardReleaseContext")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// Decodes pairs of hex digits into bytes and reads them as ASCII text, so "4142" gives
        /// "AB". An odd length throws ArgumentException, and a non-hex pair throws from
        /// Convert.ToByte. afGetDevicesInfo uses it to turn the serial, firmware and KSN fields
        /// into text.
        /// </summary>
        public static String HexToString(String hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException("Hex string must have an even number of characters");
            }

            byte[] byteArray = new byte[hexString.Length / 2];

            for (int i = 0; i < hexString.Length; i += 2)
            {
                byteArray[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }

            return Encoding.ASCII.GetString(byteArray);
        }

        //16进制字符串转数组 如：ABCD → 
        public static byte[] HexStringToByteArray(String hex)
        {
            int hexLen = hex.Length;
            // Unlike HexToString, an odd-length input returns an empty array instead of throwing,
            // so TransmitData would then send a zero-length command.
            if (hexLen % 2 != 0)
            {
                return new byte[] { };
            }
            byte[] bytes = new byte[hexLen / 2];
            for (int i = 0; i < hexLen; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }

        //数组转16进制字符串 如：→ABCD
        public static String ByteArrayToHexString(byte[] bytes)
        {
            // Writes two lower-case hex digits per byte, the inverse of HexStringToByteArray. The
            // capacity of twice the byte count is exact.
            StringBuilder stringBuilder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                stringBuilder.AppendFormat("{0:x2}", b);
            }
            return stringBuilder.ToString();
        }


        /// <summary>
        /// Prefixes an afGetPacket frame with the fixed header and a byte count. For a 10-byte
        /// frame (20 hex characters) the count is "A", which addZeroForNum pads to "0A", giving
        /// "8088FFFF0A" plus the frame. A frame over 255 bytes gets a count of three or four hex
        /// digits, widened to four; for example, 300 bytes gives "012C".
        /// </summary>
        public static string formatCmdPackage(string cmdData)
		{
			StringBuilder cmdDataPacktStr = new StringBuilder();
			cmdDataPacktStr.Remove(0, cmdDataPacktStr.Length);//清除指令

			//指令格式 ： 8088FFFF+cmdData 
            string HeaderLabel = "8088FFFF";
			cmdDataPacktStr.Append(HeaderLabel);

			//报文数据长度
			String cmdDataPacktLen = addZeroForNum((cmdData.Length / 2).ToString("X"), 2, 0);
			cmdDataPacktStr.Append(cmdDataPacktLen);

			//报文指令原数据
			cmdDataPacktStr.Append(cmdData);

			return cmdDataPacktStr.ToString();
		}

		//str前位为0补0;type为0时原字符串在后面补0;1为在前补0;
		public static String addZeroForNum(String str, int strLength, int position)
		{
			// Pads with "0" on the left when position is 0 and on the right otherwise, until the
			// length reaches strLength, then upper-cases the result. Any input longer than two
			// characters raises the target to four, so "12C" becomes "012C" whatever strLength
			// was. Input already at or above the target comes back unchanged apart from case;
			// "ABCDE" stays five characters.
			int strLen = str.Length;
			if (strLen > 2)
			{
				strLength = 4;
			}
			if (strLen < strLength)
			{
				while (strLen < strLength)
				{
					StringBuilder sb = new StringBuilder();
					if (position == 0)
					{
						sb.Append("0").Append(str);//左补0
					}
					else
					{
						sb.Append(str).Append("0");//右补0
					}
					str = sb.ToString();
					strLen = str.Length;
				}
			}
			return str.ToUpper();
		}

		/// <summary>
		/// Builds the inner request frame: header, four decimal length digits, command byte 2F, the
		/// command code, a random one-byte serial, the data, then "03" and an XOR check byte. For
		/// strCmd "F101" with no data and serial 12, the middle part is "2FF10112", which is four
		/// bytes. The length field is therefore "0004", and the check byte is taken over
		/// "00042FF10112".
		/// </summary>
		public static string afGetPacket(string strCmd, string cmdData)
		{
			//测试的时候关闭日志减少耗时
			printLog("Type:【"+ strCmd+ "】");
			// The list is reset to hold only this command on each call, so ResponseUnpackingMethod
			// compares the next reply against the most recent request alone.
			requestCmdArr.Clear();
			requestCmdArr.Add(strCmd);

			String header = "4146";//4146
			String AFCmdCode = "2F";
							  //GeneratingRandomNumbers
			string serialNumber = GenerateRandomHexNumber(2);
			if (serialNumber.Length < 2)
			{
				serialNumber = "0" + serialNumber;
			}

			//确保序列号为2位

			String cmdMiddle = AFCmdCode + strCmd + serialNumber + cmdData;
			// cmdMiddle's length in bytes, as 4 decimal digits, goes ahead of it
			String cmd1 = afPackageLenFormat(cmdMiddle.Length / 2, 4) + cmdMiddle;
			//LRC
			string lrc = RequestDataCRCValidation(cmd1);

			// The check byte covers only the length field and the middle part; the header and the
			// "03" marker lie outside it. The whole frame is upper-cased, including the lower-case
			// serial from GenerateRandomHexNumber.
			string cmd = (header + cmd1 + "03" + lrc).ToUpper();
			
			//测试的时候关闭日志减少耗时
			printLog("********Begin********");
			printLog("Send length:" + cmd.Length / 2);
			return cmd;
		}

		//Generating random hexadecimal numbers of specific lengths
		static string GenerateRandomHexNumber(int length)
		{
			// Generate random bytes, using cryptographically secure random number generation
			byte[] randomBytes = new byte[length / 2]; //Divide by 2 because one byte is equal to two hexadecimal digits
			// Draws length / 2 random bytes from the system cryptographic generator. Length 2
			// gives one byte written as two lower-case hex digits. An odd length drops the last
			// digit, since 3 / 2 is one byte.
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(randomBytes);
			}

			// Convert byte array to hexadecimal string
			StringBuilder hex = new StringBuilder(length);
			foreach (byte b in randomBytes)
			{
				hex.AppendFormat("{0:x2}", b);
			}

			return hex.ToString();
		}

		/// <summary>
		/// Writes the number in decimal, left-padded with zeros to totalLength digits and never
		/// truncated: 5 with 2 gives "05", and 123 with 2 gives "123". Methods that send a key
		/// index through it send decimal digits, so 12 becomes "12". The
		/// addZeroForNum(keyIndex.ToString("X")) form used elsewhere gives "0C" instead.
		/// </summary>
		private static string afPackageLenFormat(int len, int totalLength)
		{
			return len.ToString("D" + totalLength);
		}

		//Verify CRC
		private static string RequestDataCRCValidation(string strCRCData)
		{
			// Every run of two hex digits found by the regex becomes one byte, and the bytes are
			// XORed together. Tracing "00042FF10112": 00^04 = 04, ^2F = 2B, ^F1 = DA, ^01 = DB,
			// ^12 = C9, so the result is "C9". The regex skips non-hex characters between pairs
			// rather than rejecting them.
			byte[] bytes = Regex.Matches(strCRCData, @"[\da-fA-F]{2}")
								 .Cast<Match>()
								 .Select(match => Convert.ToByte(match.Value, 16))
								 .ToArray();
			byte lrc = 0;
			foreach (byte b in bytes)
			{
				lrc ^= b;
			}
			return lrc.ToString("X2");
		}

		/// <summary>
		/// Splits the lower-case reply hex into command code, status and body, then maps the status
		/// to a result dictionary. The four characters after the first "4f" are the reply command
		/// code. The status is the four characters starting six past that code, and the body starts
		/// ten past it. A 3030 status with a body returns errCode 3030 plus data; every other case
		/// goes through the switch below.
		/// </summary>
		public static Dictionary<string, object> ResponseUnpackingMethod(string responseData)
		{
			printLog("******【response_unpacking】******");
			printLog("ResponseData length:" + responseData.Length / 2);
			// Every later offset in this method is measured from the first "4f" found in the reply
			// text.
			int index = responseData.IndexOf("4f");
			// Gets the first four bytes after the response status code
			string stringAfter4f = responseData.Substring(index + 2, 4);
			responseCmdArr.Clear();
			// responseCmdArr is reset to this reply's code, so the merge below pairs exactly one
			// request code with one reply code.
			responseCmdArr.Add(stringAfter4f);
			// Response status code
			int cmdCodeIndex = responseData.IndexOf(stringAfter4f);
			int errCode = 0;
			// The status is read as four decimal digits, so "3030" becomes the int 3030. Text that
			// does not parse leaves errCode at 0, which falls to the default case of the switch.
			int.TryParse(responseData.Substring(cmdCodeIndex + 6, 4), out errCode);
			//合并请求和响应的指令，去重复，确定是否为最后一个数据
			List<string> mergedList = requestCmdArr.Concat(responseCmdArr).Distinct().ToList();
			if (mergedList.Count >= 2) 
			{
				// A 1D08 in the same exchange as D121 or 1E21 is reported as 4002 (cancel).
				if (mergedList.Contains("1D08",StringComparer.OrdinalIgnoreCase) && mergedList.Contains("D121", StringComparer.OrdinalIgnoreCase))
				{
					errCode = 4002;
				}
				else if(mergedList.Contains("1D08",StringComparer.OrdinalIgnoreCase) && mergedList.Contains("1E21", StringComparer.OrdinalIgnoreCase))
				{
					errCode = 4002;
				}
			}

			// The body ends at the "03" that the 4 decimal length digits before "4f" point to (they
			// count the bytes from "4f" to the end of the body), so an LRC of 03 is not taken for it.
			int lastIndex = index + int.Parse(responseData.Substring(index - 4, 4)) * 2;

			//获取校验正确的返回响应数据
			string responseBody = responseData.Substring(cmdCodeIndex + 10, lastIndex - (cmdCodeIndex + 10));
			printLog("response_body length:" + responseBody.Length / 2);
			
			// errCode is stored as an int here, so the serialized result reads "errCode":3030. The
			// default case below stores a string instead.
			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>(){
				{"errCode",errCode}
			};
			printLog(string.Format("response_status_code:{0}", errCode));
			// 如果是处理密文数据，则需要绕过数据判断
			if (responseBody.Length >= 2 && errCode == 3030)
			{
				responseBodyHash["errCode"] = errCode;
				responseBodyHash["data"] = responseBody;
			}
			else
			{
				switch (errCode)
				{
					case 3030: // 3030 成功
						// Commands in this list may succeed with an empty body and then produce
						// exactly {"errCode":3030,"responseCode":1000}. SendAFCommand,
						// afLoadDeviceParam and afLoadCAData compare replies against that text.
						// Any other command answering 3030 with no body is reported as 1020.
						var ListIndex3030 = new List<string> { "D206", "D207", "D205", "D200","1E04","1E03","1C10","1C11", "F103","F104","F105","F106","1E28", "F102"};
						if (ListIndex3030.Contains(stringAfter4f,StringComparer.OrdinalIgnoreCase))
						{
							responseBodyHash["errCode"] = errCode;
							responseBodyHash["responseCode"] = 1000;
							break;
						}
						responseBodyHash["errCode"] = 1020;
						responseBodyHash["errMsg"] = "Receive data abnormal, please try again";
						break;
					case 3031: // 3031 不存在
						responseBodyHash["errCode"] = 1010;
						responseBodyHash["errMsg"] = "does not exist";
						break;
					case 3032: // 3032 计算错误
						responseBodyHash["errCode"] = 1022;
						responseBodyHash["errMsg"] = "Calculation error";
						break;
					case 3036: // 3036 失败
						// For the key commands 1E03, 1E04, 1C10 and 1C11, a 3036 status is
						// reported as a failed key import (1021). For every other command it is a
						// card operation error (1011).
						var ListIndex3036 = new List<string> { "1E04", "1E03", "1C10", "1C11"};
						if (ListIndex3036.Contains(stringAfter4f,StringComparer.OrdinalIgnoreCase))
						{
							responseBodyHash["errCode"] = 1021;
							responseBodyHash["errMsg"] = "Failed to import key";
							break;
						}
						responseBodyHash["errCode"] = 1011;
						responseBodyHash["errMsg"] = "Card operation error";
						break;
					case 3037: // 3037 超时
						responseBodyHash["errCode"] = 1012;
						responseBodyHash["errMsg"] = "Operation timeout";
						break;
					case 3038: // 3038 取消
						responseBodyHash["errCode"] = 1013;
						responseBodyHash["errMsg"] = "Cancel operation";
						break;
					case 3039: // 3039 请插入IC卡
						responseBodyHash["errCode"] = 1014;
						responseBodyHash["errMsg"] = "Please insert IC card";
						break;
					case 4002: // 交易取消
						responseBodyHash["errCode"] = 1015;
						responseBodyHash["errMsg"] = "Cancel the transaction";
						break;
					case 4015: // 未发现设备
					case 4016: // 未发现设备
						responseBodyHash["errCode"] = 1016;
						responseBodyHash["errMsg"] = "No device found";
						break;
					case 4017: // 设备连接失败
						responseBodyHash["errCode"] = 1017;
						responseBodyHash["errMsg"] = "Failed to connect the device";
						break;
					case 4018: // 接收设备响应超时
						responseBodyHash["errCode"] = 1018;
						responseBodyHash["errMsg"] = "Receiving device response timeout";
						break;
					case 4019: // 发送设备响应超时
						responseBodyHash["errCode"] = 1019;
						responseBodyHash["errMsg"] = "Send instructions to device exceptions ";
						break;
					// 3033 shares code 1021 with a failed key import under 3036; only errMsg tells
					// the two apart.
					case 3033: // 设备写入数据超过最大长度
						responseBodyHash["errCode"] = 1021;
						responseBodyHash["errMsg"] = "Modify the device information, exceed the maximum data limit";
						break;
					case 3034: // 终端信息不允许修改
					case 3035: // 终端信息修改密码错误
					// Statuses without their own case, including 3034, 3035 and 0 from a failed
					// parse, replace errCode with a four-character string taken from cmdCodeIndex
					// + 12. Here, unlike the mapped cases, errCode is text rather than an int.
					default: // 其他错误
						responseBodyHash["errCode"] = responseData.Substring(cmdCodeIndex + 12, 4);//errMsg
						responseBodyHash["errMsg"] = "EMV communication abnormal";
						break;
				}
			}
			printLog("********End********");

			return responseBodyHash;
		}

		/// <summary>
		/// All diagnostics go to standard output, with no level or switch to silence them.
		/// </summary>
		private static void printLog(string message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// Opens a user-scope context, sizes and reads the reader list, then connects to the first
		/// name listed. Every failure after the context exists releases it before returning false.
		/// On success, hContext, hCard and protocol hold the live handles and isConnected becomes
		/// true.
		/// </summary>
		public bool ConnectToReader()
		{
			int result = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
			if (result != SCARD_S_SUCCESS)
			{
				Console.WriteLine(String.Format("Error establishing context: {0}", result));
				return false;
			}

			int size = 0;
			// This first call, with a null buffer, only fills size with the length the list needs.
			result = SCardListReaders(hContext, null, null, ref size);
			if (result != SCARD_S_SUCCESS)
			{
				Console.WriteLine(String.Format("Error listing readers: {0}", result));
				SCardReleaseContext(hContext);
				return false;
			}

			byte[] readerNames = new byte[size];
			result = SCardListReaders(hContext, null, readerNames, ref size);
			if (result != SCARD_S_SUCCESS)
			{
				Console.WriteLine(String.Format("Error listing readers: {0}", result));
				SCardReleaseContext(hContext);
				return false;
			}

			// The list is a run of names, each ended by NUL, with an extra NUL at the end.
			// Splitting on '\0' with empty entries removed leaves just the names, and the first
			// one is used.
			string[] readerNamesArray = Encoding.ASCII.GetString(readerNames).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
			if (readerNamesArray.Length == 0)
			{
				Console.WriteLine("No card readers found.");
				SCardReleaseContext(hContext);
				return false;
			}

			Console.WriteLine("Using reader: " + readerNamesArray[0]);
			result = SCardConnect(hContext, readerNamesArray[0], 2, 3, out hCard, out protocol);
			if (result != SCARD_S_SUCCESS)
			{
				Console.WriteLine(String.Format("Error connecting to reader: {0}", result));
				SCardReleaseContext(hContext);
				return false;
			}

			Console.WriteLine("Connected to reader.");
			isConnected = true;
			return true;
		}

		/// <summary>
		/// Sends one command and returns the parsed reply. When not connected, or when
		/// SCardTransmit fails, it returns a dictionary whose errCode is the string "3036" and
		/// whose message key is the lower-case "errmsg". Callers that check for "3030" then pass it
		/// back unchanged.
		/// </summary>
		public Dictionary<string, object> TransmitData(byte[] apdu)
		{
			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>(){
				{"errCode","3036"},
				{"errmsg","Not connected to a reader"}
			};
			if (!isConnected)
			{
				Console.WriteLine("Not connected to a reader.");
				return responseBodyHash;
			}

			// Replies are read into a fixed 256-byte buffer, and all 256 bytes are hex-encoded
			// regardless of receiveLength. ResponseUnpackingMethod relies on the length digits
			// inside the reply to stop before the trailing zeros.
			byte[] receiveBuffer = new byte[256];
			int receiveLength = receiveBuffer.Length;

			int result = SCardTransmit(hCard, IntPtr.Zero, apdu, apdu.Length, IntPtr.Zero, receiveBuffer, ref receiveLength);
			if (result != SCARD_S_SUCCESS)
			{
				Console.WriteLine(String.Format("Error transmitting data: {0}", result));
				return responseBodyHash;
			}

			// The reply is lower-cased before parsing, so comparisons against reply tags in this
			// class use lower-case literals such as "4f", "0c" and "df57".
			return ResponseUnpackingMethod((BitConverter.ToString(receiveBuffer).Replace("-", "").ToLower()));
		}

		/// <summary>
		/// Same send path as TransmitData, but it skips ResponseUnpackingMethod. It returns the raw
		/// 256-byte reply as lower-case hex, or a JSON error with the int 3036 and key errMsg.
		/// </summary>
		public String TransmitData_string(byte[] apdu)
		{
			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>() { };
			if (!isConnected)
			{
				Console.WriteLine("Not connected to a reader.");
				responseBodyHash["errCode"] = 3036;
				responseBodyHash["errMsg"] = "Not connected to a reader";
                return JsonConvert.SerializeObject(responseBodyHash);
			}

			byte[] receiveBuffer = new byte[256];
			int receiveLength = receiveBuffer.Length;

			int result = SCardTransmit(hCard, IntPtr.Zero, apdu, apdu.Length, IntPtr.Zero, receiveBuffer, ref receiveLength);
			if (result != SCARD_S_SUCCESS)
			{
				Console.WriteLine(String.Format("Error transmitting data: {0}", result));
				responseBodyHash["errCode"] = 3036;
				responseBodyHash["errMsg"] = "Error transmitting data";
				return JsonConvert.SerializeObject(responseBodyHash);
			}

			return (BitConverter.ToString(receiveBuffer).Replace("-", "").ToLower());
		}

		/// <summary>
		/// Disconnects the card, then releases the context, logging each result. isConnected is
		/// cleared even when either call fails, so TransmitData refuses to send until
		/// ConnectToReader succeeds again.
		/// </summary>
		public void DisconnectFromReader()
		{
			if (isConnected)
			{
				int result = SCardDisconnect(hCard, SCARD_LEAVE_CARD);
				if (result != SCARD_S_SUCCESS)
				{
					Console.WriteLine(String.Format("Error disconnecting from reader: {0}", result));
				}
				else
				{
					Console.WriteLine("Disconnected from reader.");
				}

				result = SCardReleaseContext(hContext);
				if (result != SCARD_S_SUCCESS)
				{
					Console.WriteLine(String.Format("Error releasing context: {0}", result));
				}
				else
				{
					Console.WriteLine("Context released.");
				}

				isConnected = false;
			}
			else
			{
				Console.WriteLine("Not connected to a reader.");
			}
		}

		//获得日期
		public string Cudti()
		{
			// Builds local time as "yyyy-MM-dd HH:mm:ss", with every field after the year padded
			// to two digits. Callers strip '-' and ':' to get "yyyyMMdd HHmmss". Substring(2, 7)
			// of that yields "yyMMdd " with a trailing space, and the part from the space on
			// yields " HHmmss"; EncodeDGI later removes those spaces.
			DateTime now = DateTime.Now;
			int year = now.Year;
			int month = now.Month;
			int day = now.Day;
			int hour = now.Hour;
			int minute = now.Minute;
			int second = now.Second;

			string monthStr = month > 9 ? month.ToString() : "0" + month.ToString();
			string dayStr = day > 9 ? day.ToString() : "0" + day.ToString();
			string hourStr = hour > 9 ? hour.ToString() : "0" + hour.ToString();
			string minuteStr = minute > 9 ? minute.ToString() : "0" + minute.ToString();
			string secondStr = second > 9 ? second.ToString() : "0" + second.ToString();

			string td = $"{year}-{monthStr}-{dayStr} {hourStr}:{minuteStr}:{secondStr}";
			return td;
		}
		//金额格式化
		public string Deam(string money)
		{
			// Formats an amount as twelve digits: the whole part left-padded with zeros to ten
			// digits, then exactly two decimal digits. "12.5" gives "0000000012" + "50" =
			// "000000001250", "100" gives "000000010000", and "1.999" keeps "99" without rounding,
			// giving "000000000199". A whole part longer than ten digits is neither padded nor
			// cut. "12." yields only ten digits, and input with two or more decimal points returns
			// an empty string.
			string extracted_string = "";
			string[] parts = money.Split('.');
			int lenpa = parts.Length;

			StringBuilder sb = new StringBuilder();
			if (lenpa == 1)
			{
				//没有小数点
				int j = 10 - money.Length;
				for (int i = 0; i < j; i++)
				{
					sb.Append('0');
				}
				sb.Append(parts[0]);
				if (sb.Length < 12)
				{
					sb.Append("00");
				}
				extracted_string = sb.ToString();
			}
			else if (lenpa == 2)
			{
				//有小数点
				int J, i;
				for (J = 10 - parts[0].Length, i = 0; i < J; i++)
				{
					sb.Append('0');
				}
				sb.Append(parts[0]);

				int lenNext = parts[1].Length;
				String sw = "";
				if (lenNext > 2)
				{
					sw = parts[1].Substring(0, 2);
				}
				else if (lenNext == 1)
				{
					sw = parts[1] + "0";
				}
				else if (lenNext == 2)
				{
					sw = parts[1];
				}
				sb.Append(sw);
				extracted_string = sb.ToString();
			}

			return extracted_string;
		}

		public String removeWhiteSpaces(String str)
		{
			// Only the space character is removed; tabs and other white space stay in the string.
			return str.Replace(" ", "");
		}
		/// <summary>
		/// Encodes one tag-length-value element as upper-case hex after dropping spaces from the
		/// tag and the value. The length is val.Length / 2 written in hex and padded to an even
		/// number of digits. A 10-byte value gives "0A", and an empty value gives "00", producing
		/// just the tag followed by "00". A null value throws when its spaces are stripped.
		/// </summary>
		public String EncodeDGI(String tag, String val)
		{
			tag = removeWhiteSpaces(tag);
			val = removeWhiteSpaces(val);

			TLVObject tlvo = new TLVObject(tag, null , val);

			// The division rounds an odd number of hex characters down, so "ABC" is counted as one
			// byte.
			string sLen = (val.Length / 2).ToString("X");
			if (sLen.Length % 2 != 0)
			{
				sLen = "0" + sLen;
			}
			String StrLen = "";
			int length = val.Length;
			// From 256 bytes up, the length is prefixed with "82". For example, 300 bytes gives
			// "82012C".
			if (int.Parse(sLen,System.Globalization.NumberStyles.HexNumber) > 255)
			{
				StrLen = StrLen + ("82");
				StrLen = StrLen + (sLen);
			}
			else if (256 <= length && length <= 510)
			{
				// Values of 128 to 255 bytes (256 to 510 hex characters) put "81" before the
				// single length byte, so 200 bytes gives "81C8". Anything shorter keeps the bare
				// length byte, such as "64" for 100 bytes.
				StrLen = StrLen + ("81");
				StrLen = StrLen + (sLen);
			}
			else
			{
				StrLen = StrLen + (sLen);
			}
			tlvo.Len = StrLen;
			return (tlvo.Tag + tlvo.Len + tlvo.Val).ToUpper();

		}

		/// <summary>
		/// Sends F101 with no data. On success it returns sn, firmwareVersion and ksn decoded from
		/// hex to ASCII, plus devRandom as raw hex; any other status returns the TransmitData JSON
		/// unchanged. The reply hex is lower case, so tags are compared in lower case, as in "0c".
		/// </summary>
		public String afGetDevicesInfo()
		{
			String DevCmdCode = "F101";
			String cmdData = "";
			String cmdp = formatCmdPackage(afGetPacket(DevCmdCode, cmdData));
			string transmitDataInfo = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transmitDataInfo);
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();
			// Success here needs a 3030 reply with a body. F101 is not in
			// ResponseUnpackingMethod's empty-body list, so a 3030 with no body arrives as 1020
			// and is returned as-is.
			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				responseBodyHash["errCode"] = rsp.ErrCode;
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						responseBodyHash["sn"] = HexToString(ux.Val);
					}
					if (ux.Tag == "0c")
					{
						responseBodyHash["firmwareVersion"] = HexToString(ux.Val);
					}

					if (ux.Tag == "06")
					{
						responseBodyHash["ksn"] = HexToString(ux.Val);
					}
					if (ux.Tag == "09")
					{
						responseBodyHash["devRandom"] = ux.Val;
					}
				}
				//返回处理结果
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else
			{
				return transmitDataInfo;
			}

		}


		//根据 tag 写入后台TLV
		public String afSetEMVTlvData(String emvTLVData)
		{
			// Wraps the caller's whole TLV string as the value of tag 01 under command 1C02.
			// afGetEMVTlvDataList does the same for a tag list under 1C01.
			String cmdcode = "1C02";
			String cmdData = EncodeDGI("01",emvTLVData);
			String cmdp = formatCmdPackage(afGetPacket(cmdcode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}
		//读取后台TLV列表
		public String afGetEMVTlvDataList(String emvTAGDataList)
		{
			String cmdCode = "1C01";
			String cmdData = EncodeDGI("01", emvTAGDataList);
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		//保密数据加密
		public String afGetEncTrack(String plaintextData, int keyIndex, String iv, String mode)
		{
			// Encrypts data on the device with command 1E02. Tag 01 carries the data, tag 02 the
			// key index as two hex digits (12 becomes "0C"), tag 03 the IV and tag 04 the mode.
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>(){};
			
			// Modes 11, 10, 81 and 80 must come with a 16-hex-character (8-byte) IV. Otherwise the
			// call returns errCode "0000" with errMsg "-9000" without sending. Any other mode gets
			// an IV of sixteen zeros.
			if ((mode == "11") || (mode == "10") || (mode == "81") || (mode == "80"))
			{
				if (String.IsNullOrEmpty(iv) || iv.Length != 16)
				{
					responseBodyHash["errCode"] = "0000";
					responseBodyHash["errMsg"] = "-9000";
					return JsonConvert.SerializeObject(responseBodyHash);
				}
			}
			else
			{
				iv = "0000000000000000";
			}

			String cmdCode = "1E02";
			String cmdData1 = EncodeDGI("01", plaintextData);
			String cmdData2 = EncodeDGI("02", addZeroForNum(keyIndex.ToString("X"),2,0));
			String cmdData3 = EncodeDGI("03", iv);
			String cmdData4 = EncodeDGI("04", mode);
			String cmdData = cmdData1 + cmdData2 + cmdData3 + cmdData4;
			String cmdData_package = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdData_package)));
		}

		//获取MAC
		public String afGetMac(String macData, int algorithmType, int keyIndex)
		{
			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>() { };
			if (macData != null && macData != "" && macData.Length / 2 == 0)
			{
				responseBodyHash["errCode"] = 1007;
				responseBodyHash["errMsg"] = "Wrong parameter passed in";
				return JsonConvert.SerializeObject(responseBodyHash);
			}

			// Requests a MAC with command 1E05. Tag 01 carries the data, tag 02 a fixed "5A" and
			// tag 03 the key index as decimal digits through afPackageLenFormat.
			String cmdCode = "1E05";
            String cmdData1 = EncodeDGI("01", macData);
            String cmdData2 = EncodeDGI("02", "5A");
            String cmdData3 = EncodeDGI("03", afPackageLenFormat(keyIndex,2));
            String cmdData = cmdData1 + cmdData2 + cmdData3;

            String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
            return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		//联机交易结果输入
		public String afSendOnlineTransResult(int transType, String authData)
		{
			// Passes the host's authorisation result to the device under command 1C06 and reads
			// back the outcome. transType 1, or a null authData, sends an empty tag 01 ("0100").
			// Otherwise authData must be non-empty hex, or the call returns 1007 without sending.
			String cmdCode = "1C06";
			String authDataCopy = "";

			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>() { };
			if (transType == 1 || authData == null)
			{
				authDataCopy = "";
			}
			else
			{
				if (authData != null && !Regex.IsMatch(authData, @"(^[0-9a-fA-F]+$)"))
				{
					responseBodyHash["errCode"] = 1007;
					responseBodyHash["errMsg"] = "Wrong parameter passed in";
					return JsonConvert.SerializeObject(responseBodyHash);
				}
				authDataCopy = authData;
			}

			String cmdData1 = EncodeDGI("01", authDataCopy);
			String cmdData = formatCmdPackage(afGetPacket(cmdCode, cmdData1));
			string responseBody = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdData)));
			Response rsp = JsonConvert.DeserializeObject<Response>(responseBody);
			Dictionary<string, string> responseBodyHash2 = new Dictionary<string, string>();

			String authResponse = "";

			// On 3030 the body is walked for tag 02 (authResponse) and tag 01, whose value is
			// itself TLV holding df75. A df75 of "01" allows the transaction (trans_result 1),
			// "00" is a data exception (0) and "02" a rejection (2). "04" and "05" are refusals
			// without a trans_result, and anything else gives trans_result 3. Without df75 the
			// result holds only errCode.
			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				responseBodyHash2["errCode"] = rsp.ErrCode;
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "02")
					{
						// authResponse holds whatever tag 02 gave before tag 01 is processed, so
						// the copies below are empty if tag 02 comes later in the reply.
						authResponse = ux.Val;
					}
					if (ux.Tag == "01")
					{
						

						List<TLVObject> cardInfo = TLVParser.ParseTLV(ux.Val);
						foreach (TLVObject tci in cardInfo)
						{
							if ((tci.Tag) == "df75")
							{
								if ((tci.Val).Equals("01"))
								{
									responseBodyHash2["trans_result"] = "1";
									responseBodyHash2["result"] = "true";
									responseBodyHash2["errMsg"] = "Allow transaction";
									responseBodyHash2["authResponse"] = authResponse;
								}
								else if ((tci.Val).Equals("00"))
								{
									responseBodyHash2["trans_result"] = "0";
									responseBodyHash2["result"] = "false";
									responseBodyHash2["errMsg"] = "Data response exception";
								}
								else if ((tci.Val).Equals("02"))
								{
									responseBodyHash2["trans_result"] = "2";
									responseBodyHash2["result"] = "false";
									responseBodyHash2["errMsg"] = "Rejection of the transaction";
									responseBodyHash2["authResponse"] = authResponse;
								}
								else if ((tci.Val).Equals("04"))
								{
									responseBodyHash2["result"] = "false";
									responseBodyHash2["errMsg"] = "Transaction refused";
									responseBodyHash2["authResponse"] = authResponse;
								}
								else if ((tci.Val).Equals("05"))
								{
									responseBodyHash2["result"] = "false";
									responseBodyHash2["errMsg"] = "Service not allowed";
								}
								else
								{
									responseBodyHash2["trans_result"] = "3";
									responseBodyHash2["result"] = "false";
									responseBodyHash2["errMsg"] = "Transaction exception";
								}
							}
						}
					}
				}
				return JsonConvert.SerializeObject(responseBodyHash2);
			}
			else
			{
				return responseBody;
			}
		}

		//更新MK
		public String afUpdateMasterKey(String strMasterKey, int checkValueLen, int keyIndex)
		{
			String cmdCode = "1E03";
			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>() { };
			if (strMasterKey != null && strMasterKey != "" && strMasterKey.Length / 2 == 0)
			{
				responseBodyHash["errCode"] = 1007;
				responseBodyHash["errMsg"] = "Wrong parameter passed in";
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			// Command 1E03 carries the key under tag 01, the check value length under tag 02 and
			// the key index under tag 03, the last two as decimal digits. A 3036 reply for this
			// command is reported as 1021 "Failed to import key".
			String cmdData1 = EncodeDGI("01", strMasterKey);
            String cmdData2 = EncodeDGI("02", afPackageLenFormat(checkValueLen, 2));
			String cmdData3 = EncodeDGI("03", afPackageLenFormat(keyIndex, 2));
			String cmdData = cmdData1 + cmdData2 + cmdData3;
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));

			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}


        //导入保护密钥
        public String afImportProtectKey(String strProtectKey, int checkValueLen)
		{
			String cmdCode = "1C11";
			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>() { };
			if (strProtectKey != null && strProtectKey != "" && strProtectKey.Length / 2 == 0)
			{
				responseBodyHash["errCode"] = 1007;
				responseBodyHash["errMsg"] = "Wrong parameter passed in";
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			// Command 1C11 carries the protect key and the check value length as decimal digits.
			// It shares the 3036 to 1021 mapping with the other key commands.
			String cmdData1 = EncodeDGI("01", strProtectKey);
			String cmdData2 = EncodeDGI("02", afPackageLenFormat(checkValueLen, 2));
			String cmdData = cmdData1 + cmdData2;
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));

			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		// 还原交易密钥
		public String afRestoreTransKey(String strCheckValue)
		{
			String cmdCode = "1C10";

			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>() { };
			if (strCheckValue != null && strCheckValue != "" && strCheckValue.Length / 2 == 0)
			{
				responseBodyHash["errCode"] = 1007;
				responseBodyHash["errMsg"] = "Wrong parameter passed in";
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			// Command 1C10 sends only the check value under tag 01.
			String cmdData1 = EncodeDGI("01", strCheckValue);
			String cmdData = formatCmdPackage(afGetPacket(cmdCode, cmdData1));

			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdData)));
		}

		public String afUpdateWorkingKey(String strPin, String strMac, String strTrack, int checkValueLen, int keyIndex)
		{
			String cmdCode = "1E04";
			Dictionary<string, object> responseBodyHash = new Dictionary<string, object>() { };
			if (strPin != null && strPin != "" && strPin.Length / 2 == 0)
			{
				responseBodyHash["errCode"] = 1007;
				responseBodyHash["errMsg"] = "Wrong parameter passed in";
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			if (strMac != null && strMac != "" && strMac.Length / 2 == 0)
			{
				responseBodyHash["errCode"] = 1007;
				responseBodyHash["errMsg"] = "Wrong parameter passed in";
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			if (strTrack != null && strTrack != "" && strTrack.Length / 2 == 0)
			{
				responseBodyHash["errCode"] = 1007;
				responseBodyHash["errMsg"] = "Wrong parameter passed in";
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			

			// Command 1E04 sends the three keys under tags 01 to 03, then the check length and key
			// index as decimal digits under tags 04 and 05.
			String cmdData1 = EncodeDGI("01", strPin);
			String cmdData2 = EncodeDGI("02", strMac);
			String cmdData3 = EncodeDGI("03", strTrack);
			String cmdData4 = EncodeDGI("04", afPackageLenFormat(checkValueLen, 2));
			String cmdData5 = EncodeDGI("05", afPackageLenFormat(keyIndex,2));
			String cmdData = cmdData1 + cmdData2 + cmdData3 + cmdData4 + cmdData5;
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));

			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		// 金融交易
		public String afTransPay(int transType, String amount, String cashBackAmount, int timeout, 
			String cardReaderTypeArr, int confirmCardNumberOption, int[] enterPwdConfiguration, string tag, 
			int keyindex, string iv, string mode, out string cardInfo, out string pinblock)
		{
			// Starts a card transaction with command D121 and follows up according to the card
			// type in the reply. cardReaderTypeArr picks the reader combination. A single
			// character is parsed as a number, and a non-digit throws. Two or more characters have
			// their commas removed: "1,4" or "4,1" gives 5, "2,4" or "4,2" gives 6, and "1,2" or
			// "2,1" gives 7. Anything else, including an empty string or "1,2,4", gives 3. The
			// value goes out as two decimal digits, so 5 becomes "05".
			int cardReaderTypeArr_Copy = 0b11;
			if (cardReaderTypeArr.Length == 1)
			{
				cardReaderTypeArr_Copy = int.Parse(cardReaderTypeArr);
			}
			else if (cardReaderTypeArr.Length >= 2)
			{
				String value = cardReaderTypeArr.Replace(",", "");
				if ("14" == value || "41" == value)
				{
					cardReaderTypeArr_Copy = 0x05;
				}
				else if ("24" == value || "42" == value)
				{
					cardReaderTypeArr_Copy = 0x06;
				}
				else if ("12" == value || "21" == value)
				{
					cardReaderTypeArr_Copy = 0x07;
				}
				else
				{
					cardReaderTypeArr_Copy = 0b11;
				}
			}
			else if (cardReaderTypeArr.Length >= 3)
			{
				cardReaderTypeArr_Copy = 0b11;
			}
			else
			{
				cardReaderTypeArr_Copy = 0b11;
			}


			String cmdCode = "D121";
			String strCrdT = Cudti();
			strCrdT = strCrdT.Replace("-", "").Replace(":", "");
			int l = strCrdT.Length;
			int il = strCrdT.IndexOf(" ");
			// From the stripped "yyyyMMdd HHmmss", s1 is "yyMMdd " and s2 is " HHmmss". EncodeDGI
			// drops the spaces, so both go out as 3-byte values under EMV tags 9A (date) and 9F21
			// (time).
			String s1 = strCrdT.Substring(2, 7);
			String s2 = strCrdT.Substring(il, l - il);
			String cashAmount = "";
			String interactSelect = "000000000000";
			String transType0 = "";

			// Trade type 4 sets transaction type "31", and trade types 2 and 3 set "01". Any other
			// value leaves transType0 empty, so no 9C element is sent.
			if (4 == transType)
			{
				cashAmount = "000000000000";
				transType0 = "31";
			}
			else if (2 == transType)
			{
				cashAmount = amount;
				transType0 = "01";
			}
			else if (3 == transType)
			{
				cashAmount = amount;
				transType0 = "01";
			}

			if (s1 == null || "" == s1)
			{
				s1 = "";
			}
			else
			{
				s1 = EncodeDGI("9A", s1);
			}

			if (s2 == null || "" == s2)
			{
				s2 = "";
			}
			else
			{
				s2 = EncodeDGI("9F21", s2);
			}

			if (transType0 == null || "" == transType0)
			{
				transType0 = "";
			}
			else
			{
				transType0 = EncodeDGI("9C", transType0);
			}

			//转换以便加强健壮性
			String cmdData1 = EncodeDGI("01", afPackageLenFormat(cardReaderTypeArr_Copy, 2)); //选择读卡器组合
			// The timeout goes out as hex, padded to two digits when shorter: 30 becomes "1E" and
			// 5 becomes "05". A value of 256 or more gives three digits.
			String timeoutCopy = Convert.ToString(timeout, 16).ToUpper();
			if (timeoutCopy.Length < 2)
			{
				timeoutCopy = "0" + timeoutCopy;
			}
			String cmdData2 = EncodeDGI("02",timeoutCopy);

			// A null or empty amount becomes Deam("00"), which is twelve zeros; otherwise "12.5"
			// becomes "000000001250". The same value feeds tag 03 and the nested 9F02 element.
			if ("" == amount || null == amount)
			{
				mFormatAmount = Deam("00");
			}
			else
			{
				mFormatAmount = Deam(amount);
			}
			

			String cmdData3 = EncodeDGI("03", mFormatAmount);
			cashAmount = EncodeDGI("9F02", mFormatAmount);
			String cmdData4 = Cudti().Replace("-", "").Replace(":", "").Substring(2, 7);
			String cmdData5 = EncodeDGI("04", cmdData4);
			String cmdData6 = EncodeDGI("05", "00"); //交易类型
			// currentTransType, mFormatAmount and currentCardType are kept so afGetPinBlock can
			// resume the chip or contactless flow after PIN entry.
			currentTransType = transType;
			// An empty cash-back amount is sent as twelve zeros directly; otherwise Deam formats
			// it. The value feeds both tag 06 and the nested 9F03 element.
			if ("" == cashBackAmount || null == cashBackAmount)
			{
				cashBackAmount = "000000000000";
			}
			else
			{
				cashBackAmount = Deam(cashBackAmount);
			}
			String cmdData7 = EncodeDGI("06", cashBackAmount);
			interactSelect = EncodeDGI("9F03", cashBackAmount);
			String cmdData8 = EncodeDGI("07", (0 == confirmCardNumberOption) ? "00" : "01");

			// Tag 08 nests the date, time, 9F02, 9F03 and 9C elements, followed by the caller's
			// tag string verbatim, so tag must already be encoded TLV hex.
			String account_part_of_command = s1 + s2 + cashAmount + interactSelect + transType0 + tag;
			String cmdData9 = EncodeDGI("08", account_part_of_command);

			// Tags go out in the order 01, 02, 03, 04 (the date, from cmdData5), 05, 06, 07 and
			// 08. The unwrapped cmdData4 itself is not sent.
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData1 + cmdData2 + cmdData3 + cmdData5 + cmdData6 + cmdData7 + cmdData8 + cmdData9));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));

            cardInfo = "";
            pinblock = "";
            Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);
			// A non-3030 reply ends the call here with both out values empty.
			if (rsp.ErrCode != "3030")
			{
				return transMitHex;
			}

			String cardType = "";
			Dictionary<string, string> responseBodyHash2 = new Dictionary<string, string>();

			int pinType = 0;
			int retriesNumber = 0;
			
			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				responseBodyHash2["errCode"] = rsp.ErrCode;
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01") // 卡类型
					{

						// Tag 01 holds the card type as decimal text, so "02" parses to 2.
						// afTransParam stores it with the trade type and formatted amount so that
						// afGetPinBlock can build its request later.
						cardType = ux.Val;
						currentCardType = int.Parse(cardType);
						afTransParam(cardType, transType.ToString(), mFormatAmount);
						
						switch (currentCardType)
						{
							// A magnetic stripe card has no PIN step here. The call returns at
							// once with cardInfo filled by afgetCardNumber and pinblock left
							// empty.
							case 0x01: // 磁条卡
								responseBodyHash2["needPinResult"] = "false";
								responseBodyHash2["pinType"] = pinType.ToString();
								responseBodyHash2["retriesNumber"] = retriesNumber.ToString();
								cardInfo = afgetCardNumber();
								return JsonConvert.SerializeObject(responseBodyHash2);

							// For a contact chip card the same element list is searched again for
							// tag 02, whose decimal status chooses the PIN handling. 9000 means no
							// PIN (pinType 9000), 9099 a PIN with pinType 0, and 9080 to 9083 a
							// PIN with pinType 1 and 0 to 3 retries. Without a PIN, the chip flow
							// runs here through afdealPBOCStandTransCard and pinblock stays empty.
							// With a PIN, the switch breaks and afGetPinBlock runs below.
							case 0x02: //接触式IC卡
										//转换以便加强健壮性
								foreach (TLVObject jx in tagMapData)
								{
									if (jx.Tag == "02")
									{
										switch (int.Parse(jx.Val))
										{
											case 9000:
												pinType = 9000;
												needPinResult = false;
												break;
											case 9099:
												pinType = 0;
												needPinResult = true;
												break;
											case 9080:
												pinType = 1;
												retriesNumber = 0;
												needPinResult = true;
												break;
											case 9081:
												pinType = 1;
												retriesNumber = 1;
												needPinResult = true;
												break;
											case 9082:
												pinType = 1;
												retriesNumber = 2;
												needPinResult = true;
												break;
											case 9083:
												pinType = 1;
												retriesNumber = 3;
												needPinResult = true;
												break;
										}
										responseBodyHash2["needPinResult"] = needPinResult.ToString();
										responseBodyHash2["pinType"] = pinType.ToString();
										responseBodyHash2["retriesNumber"] = retriesNumber.ToString();
										if (!needPinResult) // PBOC标准交易
										{
											cardInfo = afdealPBOCStandTransCard(transType, mFormatAmount);
											return JsonConvert.SerializeObject(responseBodyHash2);
										}
									}
								}
								break;
							// A contactless card always reports needPinResult "true" and goes on
							// to afGetPinBlock, which then runs afdealPBOCStandTrans_RFCard.
							case 0x03: // 非接触式IC卡
								responseBodyHash2["needPinResult"] = "true";
								responseBodyHash2["pinType"] = pinType.ToString();
								responseBodyHash2["retriesNumber"] = retriesNumber.ToString();
								break;
							default:
								break;
						}
					}
				}
				// Reached for contact cards that need a PIN, for contactless cards, and for
				// replies whose card type is missing or unknown. afGetPinBlock is called with a
				// timeout of 30, sent as "1E". Its out parameter replaces cardInfo with the card
				// data JSON, and its return value, the PIN block JSON, becomes pinblock.
				pinblock = afGetPinBlock(30, enterPwdConfiguration, true, keyindex, iv, mode, out cardInfo);
				return JsonConvert.SerializeObject(responseBodyHash2);
			}
			else
			{
				return transMitHex;
			}
		}

		//获取卡号
		public String afgetCardNumber()
		{
			// Reads card data with command D122, sending tag 01 "06" and a fixed tag 02 pattern.
			// On 3030 the reply tags fill the result: 01 must be "00" or the call returns 1007 at
			// once. Tag 02 gives needInsertIcc, 04 random (cut to 8 characters), 05 cardNumber
			// with commas removed, 06 expired, 0a track2Data and 0b track3Data. A successful
			// result carries no errCode key.
			String cmdCode = "D122";
			String tagData1 = "06";
			String tagData = EncodeDGI("01", tagData1);
			String cmdData1 = "00000000FFFFFF000000";
			String cmdData = EncodeDGI("02", cmdData1);
			String cmdData_ = tagData + cmdData;
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData_));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);
			Dictionary<string, string> responseBodyHash2 = new Dictionary<string, string>();

			if (rsp.ErrCode == "3030") 
			{
				List<TLVObject> tagMapData = ParseTLV(rsp.Data);
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						// This check returns the map as built so far, so tags after this one are
						// not read.
						if (ux.Val == null || ux.Val != "00")
						{
							responseBodyHash2["errCode"] = "1007";
                            responseBodyHash2["errMsg"] = "Wrong parameter passed in";
                            return JsonConvert.SerializeObject(responseBodyHash2);
						}
					}
					if (ux.Tag == "02")
					{
						if(ux.Val != null)
						{
							if ("00" == ux.Val)
							{
								responseBodyHash2["needInsertIcc"] = "0";
							}
							else if ("01" == ux.Val)
							{
								responseBodyHash2["needInsertIcc"] = "1";
							}
						}
					}
					if (ux.Tag == "04")
					{
						if (ux.Val != null)
						{
							if (ux.Val.Length > 8)
							{
								ux.Val = ux.Val.Substring(0, 8);
							}
							responseBodyHash2["random"] = ux.Val;
						}
						else
						{
                            responseBodyHash2["errCode"] = "1007";
                            responseBodyHash2["errMsg"] = "Wrong parameter passed in";
                        }
					}
					if (ux.Tag == "05")
					{
						if (ux.Val != null)
						{
							
							responseBodyHash2["cardNumber"] = ux.Val.Replace(",", "");
						}
						else
						{
                            responseBodyHash2["errCode"] = "1007";
                            responseBodyHash2["errMsg"] = "Wrong parameter passed in";
                        }
					}
					if (ux.Tag == "06")
					{
						if (ux.Val != null)
						{
							responseBodyHash2["expired"] = ux.Val;
						}
						else
						{
                            responseBodyHash2["errCode"] = "1007";
                            responseBodyHash2["errMsg"] = "Wrong parameter passed in";
                        }
					}
					if (ux.Tag == "08")
					{
						// An empty, "0" or "FF" value in tag 08 sets error 2002, but the loop
						// continues, so later tags still add their fields next to the error.
						if (ux.Val == null || ux.Val.Length == 0 || ux.Val == "0" || ux.Val == "FF")
						{
							responseBodyHash2["errCode"] = "2002";
                            responseBodyHash2["errMsg"] = "Track 2 Equivalent Data Error";
                        }
					}
					if (ux.Tag == "0a")
					{
						if (ux.Val != null && ux.Val.Length > 0)
						{
							responseBodyHash2["track2Data"] = ux.Val;
						}
					}
					if (ux.Tag == "0b")
					{
						if (ux.Val != null)
						{
							responseBodyHash2["track3Data"] = ux.Val;
						}
						else
						{
							responseBodyHash2["track3Data"] = "";
						}
					}
				}
				return JsonConvert.SerializeObject(responseBodyHash2);
			}
			else
			{
				return transMitHex;
			}
		}


		/// <summary>
		/// ToDictionary throws ArgumentException if the same tag appears twice in the list, so a
		/// reply with a repeated tag aborts the caller.
		/// </summary>
		public Dictionary<string,string> ConvertListToDict(List<TLVObject> tlvObjects)
		{
			return tlvObjects.ToDictionary(t=>t.Tag, v=>v.Val);
		}

		/// <summary>
		/// Looks up a tag and, when length is positive and the value is at least that long, keeps
		/// only the first length characters: GetValue(map, "5A", 6) on "ABCDEF12" gives "ABCDEF". A
		/// null or empty tag, or a missing key, returns an empty string.
		/// </summary>
		public string GetValue(Dictionary<string, string> list, string tag, int length = -1)
		{
			if (string.IsNullOrEmpty(tag))
			{
				return "";
			}
			if (list.TryGetValue(tag, out string tempValue))
			{
				if (length > 0 && tempValue.Length >= length)
				{
					tempValue = tempValue.Substring(0, length);
				}
				return tempValue;
			}
			return "";
		}

		public Dictionary<string, string> ConvertToUpperDictWithLinq(Dictionary<string, string> inputDict)
		{
			// Upper-cases keys and values. A null value throws, and two keys that differ only in
			// case make ToDictionary throw.
			return inputDict.ToDictionary(pair => pair.Key.ToUpper(), pair => pair.Value.ToUpper());
		}
		//金融交易
		//卡片类型：接触式IC卡
		public String afdealPBOCStandTransCard(int tradeType, String money)
		{

			// Runs the contact chip transaction with command 1C05. It builds EMV data elements,
			// nests them under tag 01, parses the reply and rebuilds field 55 for
			// dealPBOCTransTLV. Date and time come from Cudti as "yyMMdd " and " HHmmss", and
			// EncodeDGI removes the spaces.
			String cmdCode = "1C05";
			String string_time = Cudti().Replace("-", "").Replace(":", "");
			int iSplit = string_time.IndexOf(" ");
			String string_time_first = string_time.Substring(2, 7);
			String time_ = string_time.Substring(iSplit, 7);
			String sumMoneyPrice = "";
			String interactSelect = "000000000000";
			String currencyTrade = "";
			String isShouMoney = "01";
			String ke = "00";
			String pinEnter = "06";
			String shopIDEntryMode = "01";
			String ifEntryGM = "00";
			String tagABCCopy = "";
			String objValue = "";
			// Trade type 4 sends a zero amount with transaction type "31"; trade types 2 and 3
			// send money with "01". All three request the same DF35 tag list, written as
			// concatenated tag numbers. For any other trade type, 9F02, 9C and DF35 are left out,
			// since empty strings are skipped below.
			if (4 == tradeType)
			{
				sumMoneyPrice = "000000000000";
				currencyTrade = "31";
				objValue = "9F33959F1A9A9F37829F369F269F109C9F025F2A9F039F349F27849F74DF75DF785A575F245F349F359F419F069F07429F089F09";
			}
			else if (2 == tradeType)
			{
				sumMoneyPrice = money;
				currencyTrade = "01";
				objValue = "9F33959F1A9A9F37829F369F269F109C9F025F2A9F039F349F27849F74DF75DF785A575F245F349F359F419F069F07429F089F09";
			}else if (3 == tradeType)
			{
				sumMoneyPrice = money;
				currencyTrade = "01";
				objValue = "9F33959F1A9A9F37829F369F269F109C9F025F2A9F039F349F27849F74DF75DF785A575F245F349F359F419F069F07429F089F09";
			}
			if (time_ == null || "" == time_)
			{
				time_ = "";
			}
			else
			{
				time_ = EncodeDGI("9F21", time_);
			}

			if (string_time_first == null || "" == string_time_first)
			{
				string_time_first = "";
			}
			else
			{
				string_time_first = EncodeDGI("9A", string_time_first);
			}

			if (sumMoneyPrice == null || "" == sumMoneyPrice)
			{
				sumMoneyPrice = "";
			}
			else
			{
				sumMoneyPrice = EncodeDGI("9F02", sumMoneyPrice);
			}

			if (interactSelect == null || "" == interactSelect)
			{
				interactSelect = "";
			}
			else
			{
				interactSelect = EncodeDGI("9F03", interactSelect);
			}

			if (currencyTrade == null || "" == currencyTrade)
			{
				currencyTrade = "";
			}
			else
			{
				currencyTrade = EncodeDGI("9C", currencyTrade);
			}

			// The DF7C through DF73 fields are fixed values. DF74 starts empty and is therefore
			// always omitted.
			if (isShouMoney == null || "" == isShouMoney)
			{
				isShouMoney = "";
			}
			else
			{
				isShouMoney = EncodeDGI("DF7C", isShouMoney);
			}

			if (ke == null || "" == ke)
			{
				ke = "";
			}
			else
			{
				ke = EncodeDGI("DF70", ke);
			}

			if (pinEnter == null || "" == pinEnter)
			{
				pinEnter = "";
			}
			else
			{
				pinEnter = EncodeDGI("DF71", pinEnter);
			}

			if (shopIDEntryMode == null || "" == shopIDEntryMode)
			{
				shopIDEntryMode = "";
			}
			else
			{
				shopIDEntryMode = EncodeDGI("DF72", shopIDEntryMode);
			}

			if (ifEntryGM == null || "" == ifEntryGM)
			{
				ifEntryGM = "";
			}
			else
			{
				ifEntryGM = EncodeDGI("DF73", ifEntryGM);
			}

			if (tagABCCopy == null || "" == tagABCCopy)
			{
				tagABCCopy = "";
			}
			else
			{
				tagABCCopy = EncodeDGI("DF74", tagABCCopy);
			}

			if (objValue == null || "" == objValue)
			{
				objValue = "";
			}
			else
			{
				objValue = EncodeDGI("DF35", objValue);
			}
			// Elements are concatenated in the order listed, and the whole run becomes the value
			// of tag 01. Its length may take the "81" or "82" form in EncodeDGI.
			String cmdData =
				string_time_first + time_ + sumMoneyPrice + interactSelect +
				currencyTrade + isShouMoney + ke + pinEnter + shopIDEntryMode +
				ifEntryGM + tagABCCopy + objValue;
			cmdData = EncodeDGI("01", cmdData);
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);
			Dictionary<string, string> returnMap = new Dictionary<string, string>();

			Dictionary<string, string> errMap = new Dictionary<string, string>();
			errMap["errCode"] = rsp.ErrCode;
			// On 3030, tag 01 holds nested TLV. It becomes returnMap with keys and values
			// upper-cased, while the loop below compares tags in lower case ("df57").
			if (rsp.ErrCode == "3030"){
				List<TLVObject> tagMapData = ParseTLV(rsp.Data);
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						List<TLVObject> cardInfo = ParseTLV(ux.Val);
						returnMap = ConvertToUpperDictWithLinq(ConvertListToDict(cardInfo));
						foreach (TLVObject item in cardInfo)
						{
							// Whenever df57 is present, the method returns here. A value other
							// than 9000, 9099 or 0000 is returned as errCode with "EMV
							// communication abnormal", and any of those three returns 1024. Only a
							// reply without df57 goes on to field 55.
							if ((item.Tag) == "df57")
							{
								string val=item.Val;
								if(!((val).Equals("9000")||(val).Equals("9099")||(val).Equals("0000")))
								{
									errMap["errCode"] = val;
									errMap["errMsg"] = "EMV communication abnormal";
									return JsonConvert.SerializeObject(errMap);
								}
								else
								{
                                    errMap["errCode"] = "1024";
                                    errMap["errMsg"] = "Received data abnormal";
                                    return JsonConvert.SerializeObject(errMap);
                                }
							}
						}
					}
				}
				String sTag5F24 = "";
				String clientInfo = "";
				String cardNumber = GetValue(returnMap, "5A", 6);
				// For trade types 2, 3 and 4, field 55 is rebuilt from the returned elements in a
				// fixed order. A missing tag yields an element with length 00, and a fixed 9F1E
				// element closes the run. Other trade types leave clientInfo empty.
				if (4 == tradeType)
				{
					String sTag82 = GetValue(returnMap, "82");
					String sTag84 = GetValue(returnMap, "84");
					String sTag95 = GetValue(returnMap, "95");
					String sTag9A = GetValue(returnMap, "9A");
					String sTag9C = GetValue(returnMap, "9C");
					String sTag5f2A = GetValue(returnMap, "5F2A");
					String sTag9F02 = GetValue(returnMap, "9F02");
					String sTag9F03 = GetValue(returnMap, "9F03");
					String sTag9F10 = GetValue(returnMap, "9F10");
					String sTag9F1A = GetValue(returnMap, "9F1A");
					String sTag9F26 = GetValue(returnMap, "9F26");
					String sTag9F27 = GetValue(returnMap, "9F27");
					String sTag9F33 = GetValue(returnMap, "9F33");
					String sTag9F34 = GetValue(returnMap, "9F34");
					String sTag9F36 = GetValue(returnMap, "9F36");
					String sTag9F37 = GetValue(returnMap, "9F37");
					String sTag9F35 = GetValue(returnMap, "9F35");
					String sTag9F41 = GetValue(returnMap, "9F41");
					String sTag9F06 = GetValue(returnMap, "9F06");
					String sTag9F07 = GetValue(returnMap, "9F07");
					String sTag42 = GetValue(returnMap, "42");
					String sTag9F08 = GetValue(returnMap, "9F08");
					String sTag9F09 = GetValue(returnMap, "9F09");
					sTag5F24 = GetValue(returnMap, "5F24");
					clientInfo = EncodeDGI("9F33", sTag9F33)
							 + EncodeDGI("95", sTag95)
							 + EncodeDGI("9F1A", sTag9F1A)
							 + EncodeDGI("9A", sTag9A)
							 + EncodeDGI("9F37", sTag9F37)
							 + EncodeDGI("82", sTag82)
							 + EncodeDGI("9F36", sTag9F36)
							 + EncodeDGI("9F26", sTag9F26)
							 + EncodeDGI("9F10", sTag9F10)
							 + EncodeDGI("9C", sTag9C)
							 + EncodeDGI("9F02", sTag9F02)
							 + EncodeDGI("5F2A", sTag5f2A)
							 + EncodeDGI("9F03", sTag9F03)
							 + EncodeDGI("9F34", sTag9F34)
							 + EncodeDGI("9F27", sTag9F27)
							 + EncodeDGI("84", sTag84)
							 + EncodeDGI("9F35", sTag9F35)
							 + EncodeDGI("9F41", sTag9F41)
							 + EncodeDGI("9F06", sTag9F06)
							 + EncodeDGI("9F07", sTag9F07)
							 + EncodeDGI("42", sTag42)
							 + EncodeDGI("9F08", sTag9F08)
							 + EncodeDGI("9F09", sTag9F09)
							 + "9F1E083132333435363738";
				}
				else if (2 == tradeType)
				{
					String sTag82 = GetValue(returnMap, "82");
					String sTag84 = GetValue(returnMap, "84");
					String sTag95 = GetValue(returnMap, "95");
					String sTag9A = GetValue(returnMap, "9A");
					String sTag9C = GetValue(returnMap, "9C");
					String sTag5f2A = GetValue(returnMap, "5F2A");
					String sTag9F02 = GetValue(returnMap, "9F02");
					String sTag9F03 = GetValue(returnMap, "9F03");
					String sTag9F10 = GetValue(returnMap, "9F10");
					String sTag9F1A = GetValue(returnMap, "9F1A");
					String sTag9F26 = GetValue(returnMap, "9F26");
					String sTag9F27 = GetValue(returnMap, "9F27");
					String sTag9F33 = GetValue(returnMap, "9F33");
					String sTag9F34 = GetValue(returnMap, "9F34");
					String sTag9F36 = GetValue(returnMap, "9F36");
					String sTag9F37 = GetValue(returnMap, "9F37");
					String sTag9F35 = GetValue(returnMap, "9F35");
					String sTag9F41 = GetValue(returnMap, "9F41");
					String sTag9F06 = GetValue(returnMap, "9F06");
					String sTag9F07 = GetValue(returnMap, "9F07");
					String sTag42 = GetValue(returnMap, "42");
					String sTag9F08 = GetValue(returnMap, "9F08");
					String sTag9F09 = GetValue(returnMap, "9F09");
					sTag5F24 = GetValue(returnMap, "5F24");
					clientInfo = EncodeDGI("9F33", sTag9F33)
							 + EncodeDGI("95", sTag95)
							 + EncodeDGI("9F1A", sTag9F1A)
							 + EncodeDGI("9A", sTag9A)
							 + EncodeDGI("9F37", sTag9F37)
							 + EncodeDGI("82", sTag82)
							 + EncodeDGI("9F36", sTag9F36)
							 + EncodeDGI("9F26", sTag9F26)
							 + EncodeDGI("9F10", sTag9F10)
							 + EncodeDGI("9C", sTag9C)
							 + EncodeDGI("9F02", sTag9F02)
							 + EncodeDGI("5F2A", sTag5f2A)
							 + EncodeDGI("9F03", sTag9F03)
							 + EncodeDGI("9F34", sTag9F34)
							 + EncodeDGI("9F27", sTag9F27)
							 + EncodeDGI("84", sTag84)
							 + EncodeDGI("9F35", sTag9F35)
							 + EncodeDGI("9F41", sTag9F41)
							 + EncodeDGI("9F06", sTag9F06)
							 + EncodeDGI("9F07", sTag9F07)
							 + EncodeDGI("42", sTag42)
							 + EncodeDGI("9F08", sTag9F08)
							 + EncodeDGI("9F09", sTag9F09)
							 + "9F1E083132333435363738";

				}else if (3 == tradeType)
				{
					String sTag82 = GetValue(returnMap, "82");
					String sTag84 = GetValue(returnMap, "84");
					String sTag95 = GetValue(returnMap, "95");
					String sTag9A = GetValue(returnMap, "9A");
					String sTag9C = GetValue(returnMap, "9C");
					String sTag5f2A = GetValue(returnMap, "5F2A");
					String sTag9F02 = GetValue(returnMap, "9F02");
					String sTag9F03 = GetValue(returnMap, "9F03");
					String sTag9F10 = GetValue(returnMap, "9F10");
					String sTag9F1A = GetValue(returnMap, "9F1A");
					String sTag9F26 = GetValue(returnMap, "9F26");
					String sTag9F27 = GetValue(returnMap, "9F27");
					String sTag9F33 = GetValue(returnMap, "9F33");
					String sTag9F34 = GetValue(returnMap, "9F34");
					String sTag9F36 = GetValue(returnMap, "9F36");
					String sTag9F37 = GetValue(returnMap, "9F37");
					String sTag9F35 = GetValue(returnMap, "9F35");
					String sTag9F41 = GetValue(returnMap, "9F41");
					String sTag9F06 = GetValue(returnMap, "9F06");
					String sTag9F07 = GetValue(returnMap, "9F07");
					String sTag42 = GetValue(returnMap, "42");
					String sTag9F08 = GetValue(returnMap, "9F08");
					String sTag9F09 = GetValue(returnMap, "9F09");
					sTag5F24 = GetValue(returnMap, "5F24");
					clientInfo = EncodeDGI("9F33", sTag9F33)
							 + EncodeDGI("95", sTag95)
							 + EncodeDGI("9F1A", sTag9F1A)
							 + EncodeDGI("9A", sTag9A)
							 + EncodeDGI("9F37", sTag9F37)
							 + EncodeDGI("82", sTag82)
							 + EncodeDGI("9F36", sTag9F36)
							 + EncodeDGI("9F26", sTag9F26)
							 + EncodeDGI("9F10", sTag9F10)
							 + EncodeDGI("9C", sTag9C)
							 + EncodeDGI("9F02", sTag9F02)
							 + EncodeDGI("5F2A", sTag5f2A)
							 + EncodeDGI("9F03", sTag9F03)
							 + EncodeDGI("9F34", sTag9F34)
							 + EncodeDGI("9F27", sTag9F27)
							 + EncodeDGI("84", sTag84)
							 + EncodeDGI("9F35", sTag9F35)
							 + EncodeDGI("9F41", sTag9F41)
							 + EncodeDGI("9F06", sTag9F06)
							 + EncodeDGI("9F07", sTag9F07)
							 + EncodeDGI("42", sTag42)
							 + EncodeDGI("9F08", sTag9F08)
							 + EncodeDGI("9F09", sTag9F09)
							 + "9F1E083132333435363738";
				}
				// Field 55 and 5F24 are written back into returnMap before dealPBOCTransTLV turns
				// it into the result. 5F24 is "" when missing, which dealPBOCTransTLV reports as
				// "00".
				returnMap["55"]	= clientInfo;
				returnMap["5F24"] = sTag5F24;
				return dealPBOCTransTLV(returnMap);
			}
			else
			{
                return transMitHex;
            }


		}



        //金融交易
        //卡片类型：非接触式IC卡
        public String afdealPBOCStandTrans_RFCard(int tradeType, String money)
		{

			// Same flow as afdealPBOCStandTransCard, but with command 1C08 for a contactless card.
			// The data elements, df57 handling and field 55 layout are identical.
			String cmdCode = "1C08";
			String string_time = Cudti().Replace("-", "").Replace(":", "");
			int iSplit = string_time.IndexOf(" ");
			String string_time_first = string_time.Substring(2, 7);
			String time_ = string_time.Substring(iSplit, 7);
			String sumMoneyPrice = "";
			String interactSelect = "000000000000";
			String currencyTrade = "";
			String isShouMoney = "01";
			String ke = "00";
			String pinEnter = "06";
			String shopIDEntryMode = "01";
			String ifEntryGM = "00";
			String tagABCCopy = "";
			String objValue = "";
			if (4 == tradeType)
			{
				sumMoneyPrice = "000000000000";
				currencyTrade = "31";
				objValue = "9F33959F1A9A9F37829F369F269F109C9F025F2A9F039F349F27849F74DF75DF785A575F245F349F359F419F069F07429F089F09";
			}
			else if (2 == tradeType)
			{
				sumMoneyPrice = money;
				currencyTrade = "01";
				objValue = "9F33959F1A9A9F37829F369F269F109C9F025F2A9F039F349F27849F74DF75DF785A575F245F349F359F419F069F07429F089F09";
			}
			else if (3 == tradeType)
			{
				sumMoneyPrice = money;
				currencyTrade = "01";
				objValue = "9F33959F1A9A9F37829F369F269F109C9F025F2A9F039F349F27849F74DF75DF785A575F245F349F359F419F069F07429F089F09";
			}
			if (time_ == null || "" == time_)
			{
				time_ = "";
			}
			else
			{
				time_ = EncodeDGI("9F21", time_);
			}

			if (string_time_first == null || "" == string_time_first)
			{
				string_time_first = "";
			}
			else
			{
				string_time_first = EncodeDGI("9A", string_time_first);
			}

			if (sumMoneyPrice == null || "" == sumMoneyPrice)
			{
				sumMoneyPrice = "";
			}
			else
			{
				sumMoneyPrice = EncodeDGI("9F02", sumMoneyPrice);
			}

			if (interactSelect == null || "" == interactSelect)
			{
				interactSelect = "";
			}
			else
			{
				interactSelect = EncodeDGI("9F03", interactSelect);
			}

			if (currencyTrade == null || "" == currencyTrade)
			{
				currencyTrade = "";
			}
			else
			{
				currencyTrade = EncodeDGI("9C", currencyTrade);
			}

			if (isShouMoney == null || "" == isShouMoney)
			{
				isShouMoney = "";
			}
			else
			{
				isShouMoney = EncodeDGI("DF7C", isShouMoney);
			}

			if (ke == null || "" == ke)
			{
				ke = "";
			}
			else
			{
				ke = EncodeDGI("DF70", ke);
			}

			if (pinEnter == null || "" == pinEnter)
			{
				pinEnter = "";
			}
			else
			{
				pinEnter = EncodeDGI("DF71", pinEnter);
			}

			if (shopIDEntryMode == null || "" == shopIDEntryMode)
			{
				shopIDEntryMode = "";
			}
			else
			{
				shopIDEntryMode = EncodeDGI("DF72", shopIDEntryMode);
			}

			if (ifEntryGM == null || "" == ifEntryGM)
			{
				ifEntryGM = "";
			}
			else
			{
				ifEntryGM = EncodeDGI("DF73", ifEntryGM);
			}

			if (tagABCCopy == null || "" == tagABCCopy)
			{
				tagABCCopy = "";
			}
			else
			{
				tagABCCopy = EncodeDGI("DF74", tagABCCopy);
			}

			if (objValue == null || "" == objValue)
			{
				objValue = "";
			}
			else
			{
				objValue = EncodeDGI("DF35", objValue);
			}
			String cmdData =
				string_time_first + time_ + sumMoneyPrice + interactSelect +
				currencyTrade + isShouMoney + ke + pinEnter + shopIDEntryMode +
				ifEntryGM + tagABCCopy + objValue;
			cmdData = EncodeDGI("01", cmdData);
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);
			Dictionary<string, string> returnMap = new Dictionary<string, string>();

			Dictionary<string, string> errMap = new Dictionary<string, string>();
			errMap["errCode"] = rsp.ErrCode;
			// As in the contact flow, any reply containing df57 returns from the loop below. The
			// card data reaches dealPBOCTransTLV only when df57 is absent.
			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = ParseTLV(rsp.Data);

				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						List<TLVObject> cardInfo = ParseTLV(ux.Val);
						returnMap = ConvertToUpperDictWithLinq(ConvertListToDict(cardInfo));
						foreach (TLVObject item in cardInfo)
						{
							if ((item.Tag) == "df57")
							{
								string val=item.Val;
								if(!((val).Equals("9000")||(val).Equals("9099")||(val).Equals("0000")))
								{
									errMap["errCode"] = val;
									errMap["errMsg"] = "EMV communication abnormal";
									return JsonConvert.SerializeObject(errMap);
								}
								else
								{
                                    errMap["errCode"] = "1024";
                                    errMap["errMsg"] = "Received data abnormal";
                                    return JsonConvert.SerializeObject(errMap);
                                }
							}
						}
					}
				}
				String sTag5F24 = "";
				String clientInfo = "";
				String cardNumber = GetValue(returnMap, "5A", 6);

				// Only trade types 2, 3 and 4 fill field 55, and the three blocks build the same
				// element order.
				if(4 == tradeType)
				{
					String sTag82 = GetValue(returnMap, "82");
					String sTag84 = GetValue(returnMap, "84");
					String sTag95 = GetValue(returnMap, "95");
					String sTag9A = GetValue(returnMap, "9A");
					String sTag9C = GetValue(returnMap, "9C");
					String sTag5f2A = GetValue(returnMap, "5F2A");
					String sTag9F02 = GetValue(returnMap, "9F02");
					String sTag9F03 = GetValue(returnMap, "9F03");
					String sTag9F10 = GetValue(returnMap, "9F10");
					String sTag9F1A = GetValue(returnMap, "9F1A");
					String sTag9F26 = GetValue(returnMap, "9F26");
					String sTag9F27 = GetValue(returnMap, "9F27");
					String sTag9F33 = GetValue(returnMap, "9F33");
					String sTag9F34 = GetValue(returnMap, "9F34");
					String sTag9F36 = GetValue(returnMap, "9F36");
					String sTag9F37 = GetValue(returnMap, "9F37");
					String sTag9F35 = GetValue(returnMap, "9F35");
					String sTag9F41 = GetValue(returnMap, "9F41");
					String sTag9F06 = GetValue(returnMap, "9F06");
					String sTag9F07 = GetValue(returnMap, "9F07");
					String sTag42 = GetValue(returnMap, "42");
					String sTag9F08 = GetValue(returnMap, "9F08");
					String sTag9F09 = GetValue(returnMap, "9F09");
					sTag5F24 = GetValue(returnMap, "5F24");
					clientInfo = EncodeDGI("9F33", sTag9F33)
							 + EncodeDGI("95", sTag95)
							 + EncodeDGI("9F1A", sTag9F1A)
							 + EncodeDGI("9A", sTag9A)
							 + EncodeDGI("9F37", sTag9F37)
							 + EncodeDGI("82", sTag82)
							 + EncodeDGI("9F36", sTag9F36)
							 + EncodeDGI("9F26", sTag9F26)
							 + EncodeDGI("9F10", sTag9F10)
							 + EncodeDGI("9C", sTag9C)
							 + EncodeDGI("9F02", sTag9F02)
							 + EncodeDGI("5F2A", sTag5f2A)
							 + EncodeDGI("9F03", sTag9F03)
							 + EncodeDGI("9F34", sTag9F34)
							 + EncodeDGI("9F27", sTag9F27)
							 + EncodeDGI("84", sTag84)
							 + EncodeDGI("9F35", sTag9F35)
							 + EncodeDGI("9F41", sTag9F41)
							 + EncodeDGI("9F06", sTag9F06)
							 + EncodeDGI("9F07", sTag9F07)
							 + EncodeDGI("42", sTag42)
							 + EncodeDGI("9F08", sTag9F08)
							 + EncodeDGI("9F09", sTag9F09)
							 + "9F1E083132333435363738";
				}
				else if(2 == tradeType)
				{
					String sTag82 = GetValue(returnMap, "82");
					String sTag84 = GetValue(returnMap, "84");
					String sTag95 = GetValue(returnMap, "95");
					String sTag9A = GetValue(returnMap, "9A");
					String sTag9C = GetValue(returnMap, "9C");
					String sTag5f2A = GetValue(returnMap, "5F2A");
					String sTag9F02 = GetValue(returnMap, "9F02");
					String sTag9F03 = GetValue(returnMap, "9F03");
					String sTag9F10 = GetValue(returnMap, "9F10");
					String sTag9F1A = GetValue(returnMap, "9F1A");
					String sTag9F26 = GetValue(returnMap, "9F26");
					String sTag9F27 = GetValue(returnMap, "9F27");
					String sTag9F33 = GetValue(returnMap, "9F33");
					String sTag9F34 = GetValue(returnMap, "9F34");
					String sTag9F36 = GetValue(returnMap, "9F36");
					String sTag9F37 = GetValue(returnMap, "9F37");
					String sTag9F35 = GetValue(returnMap, "9F35");
					String sTag9F41 = GetValue(returnMap, "9F41");
					String sTag9F06 = GetValue(returnMap, "9F06");
					String sTag9F07 = GetValue(returnMap, "9F07");
					String sTag42 = GetValue(returnMap, "42");
					String sTag9F08 = GetValue(returnMap, "9F08");
					String sTag9F09 = GetValue(returnMap, "9F09");
					sTag5F24 = GetValue(returnMap, "5F24");
					clientInfo = EncodeDGI("9F33", sTag9F33)
							 + EncodeDGI("95", sTag95)
							 + EncodeDGI("9F1A", sTag9F1A)
							 + EncodeDGI("9A", sTag9A)
							 + EncodeDGI("9F37", sTag9F37)
							 + EncodeDGI("82", sTag82)
							 + EncodeDGI("9F36", sTag9F36)
							 + EncodeDGI("9F26", sTag9F26)
							 + EncodeDGI("9F10", sTag9F10)
							 + EncodeDGI("9C", sTag9C)
							 + EncodeDGI("9F02", sTag9F02)
							 + EncodeDGI("5F2A", sTag5f2A)
							 + EncodeDGI("9F03", sTag9F03)
							 + EncodeDGI("9F34", sTag9F34)
							 + EncodeDGI("9F27", sTag9F27)
							 + EncodeDGI("84", sTag84)
							 + EncodeDGI("9F35", sTag9F35)
							 + EncodeDGI("9F41", sTag9F41)
							 + EncodeDGI("9F06", sTag9F06)
							 + EncodeDGI("9F07", sTag9F07)
							 + EncodeDGI("42", sTag42)
							 + EncodeDGI("9F08", sTag9F08)
							 + EncodeDGI("9F09", sTag9F09)
							 + "9F1E083132333435363738";

				}else if(3 == tradeType)
				{
					String sTag82 = GetValue(returnMap, "82");
					String sTag84 = GetValue(returnMap, "84");
					String sTag95 = GetValue(returnMap, "95");
					String sTag9A = GetValue(returnMap, "9A");
					String sTag9C = GetValue(returnMap, "9C");
					String sTag5f2A = GetValue(returnMap, "5F2A");
					String sTag9F02 = GetValue(returnMap, "9F02");
					String sTag9F03 = GetValue(returnMap, "9F03");
					String sTag9F10 = GetValue(returnMap, "9F10");
					String sTag9F1A = GetValue(returnMap, "9F1A");
					String sTag9F26 = GetValue(returnMap, "9F26");
					String sTag9F27 = GetValue(returnMap, "9F27");
					String sTag9F33 = GetValue(returnMap, "9F33");
					String sTag9F34 = GetValue(returnMap, "9F34");
					String sTag9F36 = GetValue(returnMap, "9F36");
					String sTag9F37 = GetValue(returnMap, "9F37");
					String sTag9F35 = GetValue(returnMap, "9F35");
					String sTag9F41 = GetValue(returnMap, "9F41");
					String sTag9F06 = GetValue(returnMap, "9F06");
					String sTag9F07 = GetValue(returnMap, "9F07");
					String sTag42 = GetValue(returnMap, "42");
					String sTag9F08 = GetValue(returnMap, "9F08");
					String sTag9F09 = GetValue(returnMap, "9F09");
					sTag5F24 = GetValue(returnMap, "5F24");
					clientInfo = EncodeDGI("9F33", sTag9F33)
							 + EncodeDGI("95", sTag95)
							 + EncodeDGI("9F1A", sTag9F1A)
							 + EncodeDGI("9A", sTag9A)
							 + EncodeDGI("9F37", sTag9F37)
							 + EncodeDGI("82", sTag82)
							 + EncodeDGI("9F36", sTag9F36)
							 + EncodeDGI("9F26", sTag9F26)
							 + EncodeDGI("9F10", sTag9F10)
							 + EncodeDGI("9C", sTag9C)
							 + EncodeDGI("9F02", sTag9F02)
							 + EncodeDGI("5F2A", sTag5f2A)
							 + EncodeDGI("9F03", sTag9F03)
							 + EncodeDGI("9F34", sTag9F34)
							 + EncodeDGI("9F27", sTag9F27)
							 + EncodeDGI("84", sTag84)
							 + EncodeDGI("9F35", sTag9F35)
							 + EncodeDGI("9F41", sTag9F41)
							 + EncodeDGI("9F06", sTag9F06)
							 + EncodeDGI("9F07", sTag9F07)
							 + EncodeDGI("42", sTag42)
							 + EncodeDGI("9F08", sTag9F08)
							 + EncodeDGI("9F09", sTag9F09)
							 + "9F1E083132333435363738";
				}
				// When the reply had no tag 01, returnMap holds only these two entries.
				// dealPBOCTransTLV then finds no 57 and answers 2002.
				returnMap["55"] = clientInfo;
				returnMap["5F24"] = sTag5F24;
				return dealPBOCTransTLV(returnMap);
			}
			else
			{
                return transMitHex;
            }
		}
		private static Dictionary<string, string> tlvArrToMap(String tlvDataArr)
		{
			// Returns null for empty, non-hex or odd-length input, and when parsing yields no
			// elements. Otherwise it maps each tag to its value, and a repeated tag keeps its last
			// value. afLoadDeviceParam and afLoadCAData treat null as bad data.
			Console.WriteLine("******【tlvArrToMap】******");
			if (!isHexString(tlvDataArr)) {
                return null;
            }
            if (tlvDataArr.Length % 2 != 0)
			{
				return null;
			}
			List<TLVObject> tlvObjList = (TLVParser.ParseTLV(tlvDataArr));

			if (tlvObjList.Count == 0)
			{
				return null;
            }
            Dictionary<string, string> tlvMap = new Dictionary<string, string> { };
            foreach (TLVObject tlvObj in tlvObjList) 
			{
                tlvMap[tlvObj.Tag] = tlvObj.Val;
            }
            return tlvMap;
		}
		private static bool isHexString(String s)
		{
			// The pattern accepts an empty string, so the IsNullOrEmpty test is what rejects it.
			Regex check = new Regex("^[0-9A-Fa-f]*$");
			return !String.IsNullOrEmpty(s) && check.IsMatch(s);
		}

		//IC PBOC金融交易处理
		public String dealPBOCTransTLV(Dictionary<string, string> cardMapData)
		{
			// Turns the upper-cased card map into the result, with checks in this order. 57 is
			// required, or the result is 2002. 5A, if present, has every F removed and must leave
			// something, or the result is 1007. 5F34 and 5F24 default to "00" when missing or
			// empty. DF75, if present, must parse to 0, 9000 or 9099 for icData to be copied from
			// 55; any other value gives 1010.
			Console.WriteLine("*****\t【dealPBOCTransTLV】\t*****");
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();
			Dictionary<string, string> errMap = new Dictionary<string, string>() { };
			// 磁道数据
			String str = cardMapData.ContainsKey("57")? cardMapData["57"] : null;
			if (str != null)
			{
				responseBodyHash["track2Data"] = str;
			}
			else
			{
				errMap["errCode"] = "2002";
				errMap["errMsg"] = "Track 2 Equivalent Data Error";
				return JsonConvert.SerializeObject(errMap);
			}

			// 主账号
			String panTag = cardMapData.ContainsKey("5A") ? cardMapData["5A"] : null;
			// An absent 5A is not an error; the result then has no cardNumber.
			if (panTag != null)
			{
				String no = panTag.Replace("F", "");
				if (!String.IsNullOrEmpty(no))
				{
					responseBodyHash["cardNumber"] = no;
				}
				else
				{
					errMap["errCode"] = "1007";
					errMap["errMsg"] = "Wrong parameter passed in " ;
					return JsonConvert.SerializeObject(errMap);
				}
			}

			// 序列号
			String crdsqnTag = cardMapData.ContainsKey("5F34") ? cardMapData["5F34"] : null;
			if (crdsqnTag != null && !String.IsNullOrEmpty(crdsqnTag))
			{
				responseBodyHash["crdsqn"] = crdsqnTag;
			}
			else
			{
				responseBodyHash["crdsqn"] = "00";
			}
			// 卡有效日期
			String expireTag = cardMapData.ContainsKey("5F24") ? cardMapData["5F24"] : null;
			if (expireTag != null && !String.IsNullOrEmpty(expireTag))
			{
				responseBodyHash["expired"] = expireTag;
			}
			else
			{
				responseBodyHash["expired"] = "00";
			}
			// IC卡信息或交易失败信息
			String transResult = cardMapData.ContainsKey("DF75") ? cardMapData["DF75"] : null;
			// Without DF75, the result is returned with no icData and no errCode key.
			if (transResult != null)
			{
				if (int.TryParse(transResult, out int icErrCode))
				{
					switch (icErrCode)
					{
						case 0: // 成功
						case 9000:
						case 9099:
							// EMV数据
							String tlvTag = cardMapData.ContainsKey("55") ? cardMapData["55"] : null;
							if (tlvTag != null)
							{
								responseBodyHash["icData"] = tlvTag;
							}
							break;
						default: // 交易失败
							errMap["errCode"] = "1010";
							errMap["errMsg"] = "Transaction exception";
							return JsonConvert.SerializeObject(errMap);
					}
				}
				else {
					errMap["errCode"] = "1010";
					errMap["errMsg"] = "Transaction exception";
					return JsonConvert.SerializeObject(errMap);
				}
			}
			return JsonConvert.SerializeObject(responseBodyHash);
		}

		//金融交易需要把交易类型和交易金额传给底层以便获取密码键盘
		private static void afTransParam(String m_cardType, String m_tradeType, String m_money)
		{
			// Records the card type, the trade type (transType as decimal text) and the formatted
			// amount as a JSON string in the static transParamData, replacing any earlier value.
			// In this class only afGetPinBlock reads it.
			Console.WriteLine("*****\t【afTransParam】\t*****");
			Dictionary<string, string> msg = new Dictionary<string, string>();
			msg.Add("cardType", m_cardType);
			msg.Add("tradeType", m_tradeType);
			msg.Add("money", m_money);
			transParamData = JsonConvert.SerializeObject(msg);
		}
		//获取PIN BLOCK 密码密文数据
		public String afGetPinBlock(int timeout, int[] enterPwdConfiguration, bool displayCardNumberOption, int keyIndex, string iv, string mode, out string cardinfo)
		{
			// Collects a PIN block with command 1E21 from what afTransPay stored, then resumes the
			// card flow. Without stored parameters it returns 2007 "Please swipe your card first"
			// and sends nothing.
			Dictionary<string, string> errMap = new Dictionary<string, string>() { };
			cardinfo = "";
			if (transParamData == null)
			{

				errMap["errCode"] = "2007";
				errMap["errMsg"] = "Please swipe your card first";
				return JsonConvert.SerializeObject(errMap);
			}

			TransParam transParam = JsonConvert.DeserializeObject<TransParam>(transParamData.ToString());
			errMap.Clear();
			if (transParam == null)
			{
				errMap["errCode"] = "2007";
				errMap["errMsg"] = "Please swipe your card first";
				return JsonConvert.SerializeObject(errMap);
			}
			
			// enterPwdConfiguration[0] becomes the value for tag 05. The remaining entries, each
			// as two hex digits, are joined for tag 06, so {6, 4, 12} gives "06" and "040C". An
			// empty array throws IndexOutOfRangeException.
			String pinLenHexStr = addZeroForNum(enterPwdConfiguration[0].ToString("X"), 2, 0);
			List<String> configArray = new List<String> { };

			for (int i = 1; i < enterPwdConfiguration.Length; i++)
			{
				configArray.Add(addZeroForNum(enterPwdConfiguration[i].ToString("X"), 2, 0));
			}

			String pwdConfigHex = string.Join("", configArray).ToUpper();
			String cmdCode = "1E21";

			// Card type "01" sends 01 and anything else 00. Only trade type 2 sends the stored
			// amount, others send zeros.
			string cardTypeTag_1 = transParam.cardType == "01" ? "01" : "00";
			// Trade type "2" also sends "00" under tag 03; every other trade type sends "01".
			string tradeTypeTag_2 = transParam.tradeType == "2" ? "00" : "01";
			string moneyTag_9F02_03 = transParam.tradeType == "2" ? transParam.money : "000000000000";

			// The timeout is written with "X2", so 30 gives "1E". The key index goes through
			// addZeroForNum, so 12 gives "0C".
			String timeoutTagData1 = EncodeDGI("01", timeout.ToString("X2"));
			String cardTypeTag_02 = EncodeDGI("02", cardTypeTag_1);
			String tradeTypeTag_03 = EncodeDGI("03", tradeTypeTag_2);
			String moneyTag_04 = EncodeDGI("04", moneyTag_9F02_03);
			String pinLenHexStr_05 = EncodeDGI("05", pinLenHexStr);
			String pwdConfigHex_06 = EncodeDGI("06", pwdConfigHex);
			String isD_Number_07 = EncodeDGI("07", (displayCardNumberOption) ? "01" : "00");
			String key_Index_08 = EncodeDGI("08", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String iv_09 = EncodeDGI("09", iv);
			String key_mode_10 = EncodeDGI("0a", mode);
			String cmdData =
				timeoutTagData1 +
				cardTypeTag_02 +
				tradeTypeTag_03 +
				moneyTag_04 +
				pinLenHexStr_05 +
				pwdConfigHex_06 +
				isD_Number_07 +
				key_Index_08 +
				iv_09 +
				key_mode_10;

			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);
			Dictionary<string, string> returnMap = new Dictionary<string, string>() { };
			// On 3030, errCode and pinBlock are set only when tag 01 is in the reply. Then a
			// contact card that needed a PIN runs afdealPBOCStandTransCard, and a contactless card
			// runs afdealPBOCStandTrans_RFCard. Both use the stored trade type and amount, and
			// their JSON goes to cardinfo.
			if (rsp.ErrCode == "3030")
			{

				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						returnMap["errCode"] = rsp.ErrCode;
						returnMap["pinBlock"] = ux.Val;
					}
				}

				switch (currentCardType)
				{
					case 0x02: //接触式IC卡
						if (needPinResult)
						{
							cardinfo = afdealPBOCStandTransCard(currentTransType, mFormatAmount);
						}
						break;
					case 0x03: // 非接触式IC卡
						cardinfo = afdealPBOCStandTrans_RFCard(currentTransType, mFormatAmount);
						break;
				}
				return JsonConvert.SerializeObject(returnMap);
			}
			else
			{
                return transMitHex;
            }
		}

		//changePin
		public String afChangePin(int timeout, int pintype, int[] enterPwdConfiguration, int keyIndex, String iv, String mode)
		{
			// Sends command D206 with the timeout and PIN type as two hex digits, the joined
			// configuration entries after the first under tag 03, then the key index, IV and mode.
			// On 3030, tag 01 of the reply is returned as pinBlock.
			List<String> configArray = new List<String> { };
			String pinLenHexStr = addZeroForNum(enterPwdConfiguration[0].ToString("X"), 2, 0);
			for (int i = 1; i < enterPwdConfiguration.Length; i++)
			{
				configArray.Add(addZeroForNum(enterPwdConfiguration[i].ToString("X"), 2, 0));
			}

			String pwdConfigHex = string.Join("", configArray).ToUpper();
			String cmdCode = "D206";
			String cmdData1 = EncodeDGI("01", timeout.ToString("X2"));
			String cmdData2 = EncodeDGI("02", pintype.ToString("X2"));
			String cmdData3 = EncodeDGI("03", pwdConfigHex);
			String cmdData4 = EncodeDGI("04", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String cmdData5 = EncodeDGI("05", iv);
			String cmdData6 = EncodeDGI("06", mode);
			String cmdData = cmdData1 + cmdData2 + cmdData3 + cmdData4 + cmdData5 + cmdData6;
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);
			Dictionary<string, string> returnMap = new Dictionary<string, string>();

			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						returnMap["errCode"] = rsp.ErrCode;
						returnMap["pinBlock"] = ux.Val;
					}
				}
				return JsonConvert.SerializeObject(returnMap);
			}
			else
			{
                return transMitHex;
            }
			
		}

		//获取PIN Block
		public String afGetPinBlock_Ex(int timeout, int[] enterPwdConfiguration, Boolean displayCardNumberOption,
			String Pan, int keyIndex, string iv, string mode)
		{
			// Requests a PIN block with command 1E29 for a PAN the caller supplies, without
			// needing a prior afTransPay. The first configuration entry goes under tag 03 and the
			// rest under tag 04.
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>(){	};

			String pinLenHexStr = addZeroForNum(enterPwdConfiguration[0].ToString("X"), 2, 0);
			List<String> configArray = new List<String> { };
			for (int i = 1; i < enterPwdConfiguration.Length; i++)
			{
				configArray.Add(addZeroForNum(enterPwdConfiguration[i].ToString("X"), 2, 0));
			}
			String pwdConfigHex = string.Join("", configArray).ToUpper();
			String cmdCode = "1E29";
			String cmdData1 = EncodeDGI("01", timeout.ToString("X2"));
			String cmdData2 = EncodeDGI("02", Pan);
			String cmdData3 = EncodeDGI("03", pinLenHexStr);
			String cmdData4 = EncodeDGI("04", pwdConfigHex);
			String cmdData5 = EncodeDGI("05", displayCardNumberOption ? "01" : "00");
			String cmdData6 = EncodeDGI("06", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String cmdData9 = EncodeDGI("09", iv);
			String cmdData8 = EncodeDGI("08", mode);
			// Tag 09 (IV) is placed before tag 08 (mode) in the packet.
			String cmdData = cmdData1 + cmdData2 + cmdData3 + cmdData4 + cmdData5 + cmdData6 + cmdData9 + cmdData8;
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);

			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						responseBodyHash["errCode"] = rsp.ErrCode;
						responseBodyHash["pinBlock"] = ux.Val;
					}
				}
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else
			{
                return transMitHex;
            }
		}



		//ASCII码转16进制字符串
		private static string stringToHex(string str)
		{
			// 如果字符串为空，返回空字符串
			if (string.IsNullOrEmpty(str))
			{
				// Each character becomes its UTF-16 code in hex, at least two digits: "AB" gives
				// "4142", and a character above 0xFF gives four digits. Null or empty input gives
				// an empty string.
				return "";
			}

			// 创建一个StringBuilder来构建结果
			StringBuilder result = new StringBuilder();

			// 遍历字符串中的每个字符
			foreach (char c in str)
			{
				// 将字符转换为其对应的ASCII码的16进制表示，并添加到结果中
				result.Append(((int)c).ToString("X2"));
			}

			// 返回结果
			return result.ToString();
		}


		//设置设备蓝牙名称
		public String afSetDeviceBluetoothName(String devBluetoothName)
		{
			// The name is hex-encoded by stringToHex and sent under tag 01 of command F102, so
			// "AB" goes out as "01024142". afSetDeviceTitleName (F103) and afSetDeviceKsn (F104)
			// follow the same pattern, and all three count as empty-body successes in
			// ResponseUnpackingMethod.
			String cmdCode = "F102";
			String cmdData = EncodeDGI("01", stringToHex(devBluetoothName));
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}


		//设置设备抬头名称
		public String afSetDeviceTitleName(String devTitleName)
		{
			String cmdCode = "F103";
			String cmdData = EncodeDGI("01", stringToHex(devTitleName));
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		//设置写入设备ksn
		public String afSetDeviceKsn(String ksn)
		{
			String cmdCode = "F104";
			String cmdData = EncodeDGI("01", stringToHex(ksn));
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}


		//获取设备电池信息
		public String afGetBatteryInfo()
		{
			// Sends the same F101 command as afGetDevicesInfo but keeps only tags 04 and 05, as
			// raw hex.
			String DevCmdCode = "F101";
			String cmdData = "";
			String cmdp = formatCmdPackage(afGetPacket(DevCmdCode, cmdData));
			string transmitDataInfo = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transmitDataInfo);
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();
			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				responseBodyHash["errCode"] = rsp.ErrCode;
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "04")
					{
						responseBodyHash["batteryPower"] = ux.Val;
					}
					if (ux.Tag == "05")
					{
						responseBodyHash["batteryChargetatus"] = ux.Val;
					}
				}
				//返回处理结果
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else
			{
				return transmitDataInfo;
			}

		}

		//设置系统时间
		public String afSetDateTime(String dateTime)
		{
			String cmdCode = "F105";
			// The date-time string is sent as given, with spaces removed, so it must already be
			// hex.
			String cmdData = EncodeDGI("01", dateTime);
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		//获取系统时间
		public String afGetDateTime()
		{
			// Command F106 with no data. On success, the reply body comes back as data in the
			// TransmitData JSON.
			String cmdCode = "F106";
			String cmdData = "";
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		//获取KVC值
		public String afPosGetKcv(int KeyIndex, int KeyType)
		{
			String cmdCode = "1E27";
			// The key index and key type each go out as two hex digits, so 12 becomes "0C".
			String cmdData1 = EncodeDGI("01", addZeroForNum(KeyIndex.ToString("X"), 2, 0));
			String cmdData2 = EncodeDGI("02", addZeroForNum(KeyType.ToString("X"), 2, 0));
			String cmdData = cmdData1 + cmdData2;
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));

			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		//设置设备支持的EMV参数 补充
		public String afUpdateAID(String aidData)
		{
			String cmdCode = "1E25";
			// The AID data is wrapped unchecked under tag 01 of command 1E25.
			String cmdData = EncodeDGI("01", aidData);
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));

			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}
		/**
         * 发送指令
         * 
         * @param afCmd
         *            指令
         * @return
         */
		public string SendAFCommand(string afCmd)
		{
			// Sends an afGetPacket frame in pieces of at most 255 bytes. Each piece is prefixed
			// with "8088FF", then a piece counter starting at 01 and the piece length, both as two
			// hex digits. A 600-byte frame goes out as pieces 01 and 02 of 255 bytes ("FF") and
			// piece 03 of 90 bytes ("5A"). A frame under 255 bytes goes out once with "8088FFFF"
			// and its length.
			int cmdLen = afCmd.Length / 2;
			string strRet = "{\"errCode\":3030,\"responseCode\":1000}";

			int PARAMS_LENGTH = 255;

			// 如果是整百
			int zhengbai = cmdLen / PARAMS_LENGTH;
			int shengyu = cmdLen % PARAMS_LENGTH;
			int i = 1;
			if (zhengbai > 0)
			{
				//第一次循环只发送指令头，获取上级回复后开始
				for (int p = 0; p < zhengbai; p++)
				{
					// 8088FFFF1FFF800C48fC些数据
					string allData = String.Format("8088FF{0:X2}{1:X2}{2}", i, PARAMS_LENGTH, afCmd.Substring(p * PARAMS_LENGTH * 2, PARAMS_LENGTH * 2));
					strRet = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(allData)));
					i++;
					// Each piece must produce exactly the empty-body success JSON from
					// ResponseUnpackingMethod. Any other reply stops the loop; the remainder check
					// compares the same text, so that reply is returned as the result.
					if (strRet != "{\"errCode\":3030,\"responseCode\":1000}")
					{
						//第一次不返回1000，则发生错误，退出发送
						break;
					}
				}
			}
			// The remainder is sent only after every full piece has succeeded. An empty afCmd
			// sends nothing and returns the initial success string.
			if (shengyu > 0 && strRet == "{\"errCode\":3030,\"responseCode\":1000}")
			{
				if (zhengbai > 0)
				{
					// 8088FFFF1FFF800C48fC些数据
					string allData = String.Format("8088FF{0:X2}{1:X2}{2}", i, shengyu, afCmd.Substring(afCmd.Length - shengyu * 2));

					strRet = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(allData)));
				}
				else
				{
					// 8088FFFF1FFF800C48fC些数据
					string allData = String.Format("8088FFFF{0:X2}{1}", shengyu, afCmd.Substring(afCmd.Length - shengyu * 2));

					strRet = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(allData)));
				}
			}
			return strRet;
		}
		/// <summary>
		/// Sends one AID entry (type 1) or CA key entry (type 2) with command 1E28. Tag 01 carries
		/// the type as two decimal digits, tag 02 the entry, tag 03 the local time as
		/// yyyyMMddHHmmss digits, and tag 04 a position flag.
		/// </summary>
		public String loadParam(int type, int index, string aidData, int dataSize)
		{
			//加载AID、CA公钥请求
			//type:加载参数类型：0x01：AID 0x02：CA公钥
			//index:当前数据索引
			//dataSize:当前组数数据大小
			String cmdData1 = EncodeDGI("01", afPackageLenFormat(type, 2));
			String cmdData2 = EncodeDGI("02", aidData);
			String time = DateTime.Now.ToString("yyyyMMddHHmmss");
			String cmdData3 = EncodeDGI("03", time);
			String cmdData4 = "";
			// For types 1 and 2, the flag marks the first of several entries "00", a middle one
			// "01" and the last or only one "02". With dataSize 3, indices 0, 1 and 2 give "00",
			// "01" and "02"; with dataSize 1, index 0 gives "02". Other types always send "02".
			if (type == 1 || type == 2)
			{
				String setp;
				if (index == 0)
				{
					//第一条数据
					if (index + 1 == dataSize)
					{
						setp = "02";
					}
					else
					{
						setp = "00";
					}
				}
				else
				{
					//最后一条数据
					if (index + 1 == dataSize)
					{
						setp = "02";
					}
					else
					{
						setp = "01";
					}
				}
				cmdData4 = EncodeDGI("04", setp);
			}
			else
			{
				cmdData4 = EncodeDGI("04", "02");
			}

			String cmdCode = "1E28";

			String cmdData = cmdData1 + cmdData2 + cmdData3 + cmdData4;

			String cmd_package = afGetPacket(cmdCode, cmdData);
			// The limit counts hex characters, so any frame longer than 127 bytes goes through
			// SendAFCommand in pieces. Shorter frames are framed once by formatCmdPackage.
			if (cmd_package.Length > 255)
			{
				return SendAFCommand(cmd_package);
			}
			else
			{
				String cmdp = formatCmdPackage(cmd_package);
				return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			}
		}



		//加载支持的AID参数
		public String afLoadDeviceParam(List<String> aidList)
		{
			//***********************AID TLV格式转换为字符串***************
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();

			// First validates every entry: it drops the first two characters (one byte) and parses
			// the rest as TLV, and one bad entry returns 2007 "Aid Data Error" before anything is
			// sent. It then sends each full entry through loadParam type 1, in list order. The
			// first reply that is not exactly the empty-body success JSON returns 2007 "Download
			// Error", with earlier entries already loaded.
			List<string> spis = new List<string>();
			for (int i = 0; i < aidList.Count; i++)
			{
				Dictionary<string, string> tlvm = tlvArrToMap(aidList[i].Substring(2));
				if (tlvm == null)
				{
					responseBodyHash["errCode"] = "2007";
					responseBodyHash["errMsg"] = "Aid Data Error";
					return JsonConvert.SerializeObject(responseBodyHash);
				}
				spis.Add(JsonConvert.SerializeObject(tlvm));
			}

			//***********************AID TLV格式转换为字符串***************
			//***********************加载AID参数***************
			for (int i = 0; i < aidList.Count; i++)
			{
				String d = aidList[i];
				Dictionary<string, string> mtlv = tlvArrToMap(d.Substring(2));
				if (mtlv != null)
				{
					foreach (KeyValuePair<string, string> entry in mtlv)
					{
						if (entry.Key == "9F06")
						{
							String aid = EncodeDGI("9F06", entry.Value);
							String aidTlv = aid.Substring(0, 4) + "00" + aid.Substring(4);
							spis.Add(aidTlv);
							break;
						}
					}
				}

				// Passing i and aidList.Count lets loadParam mark the first, middle and last
				// entries. An empty list sends nothing and returns success.
				if (loadParam(1, i, d, aidList.Count) != "{\"errCode\":3030,\"responseCode\":1000}")
				{
					responseBodyHash["errCode"] = "2007";
					responseBodyHash["errMsg"] = "Download Error";
					return JsonConvert.SerializeObject(responseBodyHash);
				}
			}
			//***********************加载AID参数***************
			responseBodyHash["errCode"] = "3030";
			responseBodyHash["responseCode"] = "1000";
			return JsonConvert.SerializeObject(responseBodyHash);
		}
		//***********************************************************
		//加载支持的CAData
		public String afLoadCAData(List<String> caDataList)
		{
			//***********************AID TLV格式转换为字符串***************

			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();
			List<string> spis = new List<string>();
			// Same two passes as afLoadDeviceParam, except that validation skips the first four
			// characters (two bytes) of each entry and loadParam is called with type 2. A failed
			// parse still reports "Aid Data Error".
			for (int i = 0; i < caDataList.Count; i++)
			{
				Dictionary<string, string> tlvm = tlvArrToMap(caDataList[i].Substring(4));
				if (tlvm == null)
				{
					responseBodyHash["errCode"] = "2007";
					responseBodyHash["errMsg"] = "Aid Data Error";
					return JsonConvert.SerializeObject(responseBodyHash);
				}
				spis.Add(JsonConvert.SerializeObject(tlvm));
			}

			//***********************AID TLV格式转换为字符串***************
			//***********************加载CAData***************
			for (int i = 0; i < caDataList.Count; i++)
			{
				String d = caDataList[i];
				Dictionary<string, string> mtlv = tlvArrToMap(d.Substring(4));
				if (mtlv != null)
				{
					foreach (KeyValuePair<string, string> entry in mtlv)
					{
						if (entry.Key == "9F06")
						{
							String aid = EncodeDGI("9F06", entry.Value);
							String aidTlv = aid.Substring(0, 4) + "00" + aid.Substring(4);
							spis.Add(aidTlv);
							break;
						}
					}
				}

				if (loadParam(2, i, d, caDataList.Count) != "{\"errCode\":3030,\"responseCode\":1000}")
				{
					responseBodyHash["errCode"] = "2007";
					responseBodyHash["errMsg"] = "Download Error";
					return JsonConvert.SerializeObject(responseBodyHash);
				}
			}
			//***********************加载CAData***************
			responseBodyHash["errCode"] = "3030";
			responseBodyHash["responseCode"] = "1000";
			return JsonConvert.SerializeObject(responseBodyHash);
		}


		//删除所有AID数据
		public String afDeleteAllAID()
		{
			String cmdCode = "1E26";
			// Command 1E26 with tag 01 set to "00".
			String cmdData = EncodeDGI("01", "00");

			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
		}

		//设置BDK密钥

		public String setBDKey(int keyIndex, String kbdk, String ksn)
		{
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();
			// The index must be 11 to 15, the key 32 hex characters (16 bytes) and the KSN 20 hex
			// characters (10 bytes). An index failure gives errMsg "-9000" and a key or KSN
			// failure "-9001", all with errCode "0000". Valid input goes out as command D200 with
			// the index as two hex digits, so 11 becomes "0B".
			if (keyIndex < MIN_KEY_INDEX || keyIndex > MAX_KEY_INDEX)// 限制写入密钥索引大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else if (String.IsNullOrEmpty(kbdk) || (kbdk.Length != 32) || (!Regex.IsMatch(kbdk, "^[0-9A-Fa-f]+$")))// 限制KIPEK大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9001");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else if (String.IsNullOrEmpty(ksn) || (ksn.Length != 20) || (!Regex.IsMatch(ksn, "^[0-9A-Fa-f]+$")))// 限制KSN大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9001");
				return JsonConvert.SerializeObject(responseBodyHash);
			}

			String t1 = EncodeDGI("01", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String t2 = EncodeDGI("02", kbdk);
			String t3 = EncodeDGI("03", ksn);
			String cmdCode = "D200";

			String data = t1 + t2 + t3;
			String cmdData_package = formatCmdPackage(afGetPacket(cmdCode, data));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdData_package)));
		}

		//获取当前密钥的KSN
		public String getCurrentKSN(int keyIndex)
		{
			// Command D201 with the index as two hex digits. On 3030, tag 01 of the reply is
			// returned unparsed as data.
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();

			if (keyIndex < MIN_KEY_INDEX || keyIndex > MAX_KEY_INDEX)// 限制写入密钥索引大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			String cmdCode = "D201";
			String t1 = EncodeDGI("01", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String data = formatCmdPackage(afGetPacket(cmdCode, t1));

			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(data)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);
			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				responseBodyHash["errCode"] = rsp.ErrCode;
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						//result 数据不需要 ParseTLV 解析
						responseBodyHash["data"] = ux.Val;
					}
				}
				//返回处理结果
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else
			{
				return transMitHex;
			}
		}

		//检查DUKPT密钥是否合法
		public String dukptKeyExist(int keyIndex)
		{
			// Same pattern as getCurrentKSN with command D202: an index range check, then tag 01
			// of a 3030 reply returned as data.
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();
			if (keyIndex < MIN_KEY_INDEX || keyIndex > MAX_KEY_INDEX)// 限制写入密钥索引大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			String cmdCode = "D202";
			String t1 = EncodeDGI("01", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String data = formatCmdPackage(afGetPacket(cmdCode, t1));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(data)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);

			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				responseBodyHash["errCode"] = rsp.ErrCode;
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						responseBodyHash["data"] = ux.Val;
					}
				}
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else
			{
				return transMitHex;
			}
		}
		
		//DUKPT密钥加密解密
		//ktInData = 原始数据|offset(Int)|0x06位8字节数据
		//ktIv = Iv向量|0x07位8字节数据
		//ktMode = mode类型|0x08位1字节数据
		public String dukptEncDec(int keyIndex, int keyType, String inData, String iv, String mode, int keyOffset)
		{
			// Checks the index range and a keyOffset of 0 to 8, then applies the same mode and IV
			// rule as afGetEncTrack before sending command D203. keyType and keyOffset go out as
			// two decimal digits, unlike the index, which is hex.
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();

			if (keyIndex < MIN_KEY_INDEX || keyIndex > MAX_KEY_INDEX)// 限制写入密钥索引大小
			{
 				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else if (keyOffset < 0 || keyOffset > 8)// 限制keyOffset大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			
			if ((mode == "11") || (mode == "10") || (mode == "81") || (mode == "80"))
			{
				if (String.IsNullOrEmpty(iv) || (iv.Length != 16))
				{
					responseBodyHash.Add("errCode", "0000");// 参数错误
					responseBodyHash.Add("errMsg", "-9000");
					return JsonConvert.SerializeObject(responseBodyHash);
				}
			}
			else 
			{
				iv = "0000000000000000";
			}


			String cmdCode = "D203";
			String tagData1 = EncodeDGI("01", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String tagData2 = EncodeDGI("02", afPackageLenFormat(keyType, 2));
			String tagData3 = EncodeDGI("03", inData);
			String tagData4 = EncodeDGI("04", iv);
			String tagData5 = EncodeDGI("05", mode);
			String tagData6 = EncodeDGI("06", afPackageLenFormat(keyOffset, 2));
			String cmdData = tagData1 + tagData2 + tagData3 + tagData4 + tagData5 + tagData6;
			String cmdp = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdp)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);

			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				responseBodyHash["errCode"] = rsp.ErrCode;
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						responseBodyHash["data"] = ux.Val;
					}
				}
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else
			{
				return transMitHex;
			}
		}

		//DUKPT密钥递增
		public String dukptIncreasesKSN(int keyIndex)
		{
			// Same pattern as getCurrentKSN with command D204. Tag 01 of a 3030 reply is returned
			// as data.
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();

			if (keyIndex < MIN_KEY_INDEX || keyIndex > MAX_KEY_INDEX)// 限制写入密钥索引大小
			{
				responseBodyHash.Add("errCode", "0000");// Param Error
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}

			String cmdCode = "D204";
			String t1 = EncodeDGI("01", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String data = formatCmdPackage(afGetPacket(cmdCode, t1));

			String transMitHex = JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(data)));
			Response rsp = JsonConvert.DeserializeObject<Response>(transMitHex);

			if (rsp.ErrCode == "3030")
			{
				List<TLVObject> tagMapData = TLVParser.ParseTLV(rsp.Data);
				responseBodyHash["errCode"] = rsp.ErrCode;
				foreach (TLVObject ux in tagMapData)
				{
					if (ux.Tag == "01")
					{
						responseBodyHash["data"] = ux.Val;
					}
				}
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else
			{
				return transMitHex;
			}
		}

        //DUKPT密钥Set KSN
        public String dukptSetKSN(int keyIndex, String plainKSN)
		{
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();
			if (keyIndex < MIN_KEY_INDEX || keyIndex > MAX_KEY_INDEX)// 限制写入密钥索引大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			// The KSN must be 20 characters but, unlike in setBDKey and setIpekey, is not checked
			// for hex digits. A failure here also gives "-9000".
			if (plainKSN == null || plainKSN.Length != 20)
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}

			String cmdCode = "D205";
			String d1 = EncodeDGI("01", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String d2 = EncodeDGI("02", plainKSN);
			String cmdData = d1 + d2;
			String cmdData_package = formatCmdPackage(afGetPacket(cmdCode, cmdData));

			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdData_package)));
		}

		//通过Ipek灌入DUKPT密钥
		public String setIpekey(int keyIndex, String kipek, String ksn)
		{
			// Same checks and error codes as setBDKey. The packet for command D207 adds a fixed
			// tag 04 "02" after the index, key and KSN.
			Dictionary<string, string> responseBodyHash = new Dictionary<string, string>();
			if (keyIndex < MIN_KEY_INDEX || keyIndex > MAX_KEY_INDEX)// 限制写入密钥索引大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9000");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else if (String.IsNullOrEmpty(kipek) || (kipek.Length != 32) || (!Regex.IsMatch(kipek, "^[0-9A-Fa-f]+$")))// 限制KIPEK大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9001");
				return JsonConvert.SerializeObject(responseBodyHash);
			}
			else if (String.IsNullOrEmpty(ksn) || (ksn.Length != 20) || (!Regex.IsMatch(ksn, "^[0-9A-Fa-f]+$")))// 限制KSN大小
			{
				responseBodyHash.Add("errCode", "0000");// 参数错误
				responseBodyHash.Add("errMsg", "-9001");
				return JsonConvert.SerializeObject(responseBodyHash);
			}

			String cmdCode = "D207";
			String t1 = EncodeDGI("01", addZeroForNum(keyIndex.ToString("X"), 2, 0));
			String t2 = EncodeDGI("02", kipek);
			String t3 = EncodeDGI("03", ksn);
			String t4 = EncodeDGI("04", "02");
			String cmdData = t1 + t2 + t3 + t4;
			String cmdData_package = formatCmdPackage(afGetPacket(cmdCode, cmdData));
			return JsonConvert.SerializeObject(TransmitData(HexStringToByteArray(cmdData_package)));
		}
	}
}
