/*
 * Holds one parsed element as hex-digit strings for its tag, length field and value.
 */
namespace JALRITIX {

    public class TLVObject {

        public string Tag { get; set; }

        public string Len { get; set; }

        public string Val { get; set; }

        public TLVObject(string tag, string len, string val){
            Tag = tag;
            Len = len;
            Val = val;
        }

        /// <summary>
        /// Counts the characters this element took from the input, so the parser can cut them off.
        /// </summary>
        public int GetTotalSequence(){
            return (Tag + Len + Val).Length;
        }
    }

}
