/*
 * Splits a hex-digit string into a flat list of top-level tag-length-value elements. ParseTLV
 * strips spaces, then has GetTLV read a tag, a length field and the value bytes, and removes those
 * characters from the front until nothing is left. Values are not parsed further.
 */
using System;
using System.Collections.Generic;

namespace JALRITIX {

    public class TLVParser {

        public static List<TLVObject> ParseTLV(string sequence) {
            List<TLVObject> result = new List<TLVObject>();
            sequence = RemoveWhiteSpaces(sequence);
            // Non-hex digits, or a value shorter than its length field, make a conversion or
            // Substring call throw.
            while (!String.IsNullOrEmpty(sequence)) {
                TLVObject tlv = GetTLV(sequence);
                sequence = sequence.Substring(tlv.GetTotalSequence());
                result.Add(tlv);
            }
            return result;
        }

        private static TLVObject GetTLV(string sequence) {
            TLVObject result = new TLVObject(null, null, null);
            string tag = GetTag(sequence);
            sequence = sequence.Substring(tag.Length);
            string len = GetLen(sequence);
            sequence = sequence.Substring(len.Length);
            result.Tag = tag;
            result.Len = len;
            result.Val = sequence.Substring(0, GetTotalLen(len));
            return result;
        }

        private static int GetTotalLen(string len) {
            // A long-form field begins with a prefix byte, so that byte is dropped. The byte count
            // is doubled to give hex characters, e.g. "8201F4" gives 0x01F4 = 500 bytes, 1000
            // characters.
            if (len.Length > 2) {
                len = len.Substring(2);
                return (Convert.ToInt32(len, 16) * 2);
            } else {
                return (Convert.ToInt32(len, 16) * 2);
            }
        }

        private static string RemoveWhiteSpaces(string input) {
            return input.Replace(" ", String.Empty);
        }

        private static string GetTag(string sequence) {
            int mask = 0x1F;
            string result = sequence.Substring(0, 2);
            // When the low five bits are all set, one more tag byte follows.
            if ((Convert.ToInt32(result, 16) & mask) == mask) {
                result += sequence.Substring(2, 2);
            }
            return result;
        }

        private static string GetLen(string sequence) {
            string result = sequence.Substring(0, 2);
            int localLen = 1;
            int mask = 0x80;
            if ((Convert.ToInt32(result, 16) & mask) == mask) {
                // In long form, the low hex digit of the first byte counts the length bytes that
                // follow, doubled to hex characters, so "82" reads two more bytes.
                localLen = Convert.ToInt32(result.Substring(1, 1), 16) * 2;
            }
            if (localLen > 1) {
                for (int i = 2; i <= localLen; i += 2) {
                    result += sequence.Substring(i, 2);
                }                
            }
            return result;
        }
    }

}
