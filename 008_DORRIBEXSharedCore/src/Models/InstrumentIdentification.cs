/*
 * Identifies an instrument by type, bare serial and nickname, and builds the strings shown for it.
 * SerialNumber joins type and serial, SerialAndNickName joins that with the nickname through " :
 * ", and SerialFromSerialAndNickName splits such a string back to its serial part.
 */
using System;
using System.Linq;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models
{
	public class InstrumentIdentification
    {
        private const string separator = " : ";

        public string SerialNumber // serialnumber includes a variable length prefix that is separated by a - from the actual serial
        {
	        get
	        {
		        // The type is prefixed only when both parts are set and the serial holds no dash.
		        // Type "2245" with serial "000123" gives "2245-000123", while a stored
		        // "2245-000123" is returned as is.
		        return string.IsNullOrEmpty(Type) == false &&
		               string.IsNullOrEmpty(NoTypeSerialNumber) == false &&
		               NoTypeSerialNumber.Contains("-") == false
			        ? Type + "-" + NoTypeSerialNumber
			        : NoTypeSerialNumber;
	        }
        }
		

        public string NickName { get; }

        public string Type { get; }

        public string NoTypeSerialNumber { get; }

        public InstrumentIdentification()
        {
            Type = null;
			NoTypeSerialNumber = null;
			NickName = null;
        }

        public InstrumentIdentification(string type, string serialNumber, string nickName)
        {
            Type = type;
            NoTypeSerialNumber = serialNumber;
            NickName = nickName;
        }

        public string SerialAndNickName
        {
            get
            {
                return SerialNumber + separator + NickName;
            }
        }

        public static string SerialFromSerialAndNickName(string serialAndNickName)
        {
            if (string.IsNullOrWhiteSpace(serialAndNickName))
            {
                return null;
            }

            // Takes the piece before " : ", after empty pieces are dropped; "2245-000123 : Lab"
            // gives "2245-000123".
            return serialAndNickName.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        public override string ToString()
        {
	        if(string.IsNullOrEmpty(this.NickName) == false)
		        return GeneralHelper.CutToLength(this.NickName, 4);

			// With no nickname, the last four characters of the serial are used, so "2245-000123"
			// gives "0123". Serials of four or fewer characters, or null, come back unchanged.
			return !string.IsNullOrEmpty(SerialNumber) && SerialNumber.Length > 4
				? SerialNumber.Substring(SerialNumber.Length - 4)
				: SerialNumber;
		}
	}
}
