using System;
using JALRITIX;

// The caller's part: connect, read the device, run one purchase, disconnect.
USBSendDataUtil util = new USBSendDataUtil();
if (!util.ConnectToReader())
{
	return 1;
}
Console.WriteLine("Device: " + util.afGetDevicesInfo());

// A purchase (type 2) of 12.50 on the magnetic-stripe reader ("1"), 30 s timeout.
String reply = util.afTransPay(2, "12.50", "", 30, "1", 0, new int[] { 6 }, "", 1, "", "", out string cardInfo, out string pinblock);
Console.WriteLine("Purchase: " + reply);
Console.WriteLine("cardInfo: " + cardInfo);
Console.WriteLine("pinblock: " + pinblock);

util.DisconnectFromReader();
return 0;
