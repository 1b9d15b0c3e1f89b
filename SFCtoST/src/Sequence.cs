/*
 * An ordered list of element id pairs from one sequence, with access to its first and last
 * entries.
 */
using System.Collections.Generic;

namespace SFCtoST
{
    public class Sequence
    {
        public List<KeyValuePair<string, string>> lstContenu { get; set; }

        public Sequence()
        {
            lstContenu = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException on an empty list; sequences built by Grafcet always
        /// hold at least one element.
        /// </summary>
        public KeyValuePair<string, string> LastElement()
        {
            return lstContenu[lstContenu.Count -1];
        }
    
         public KeyValuePair<string, string> FirstElement()
        {
            return lstContenu[0];
        }
    }
}
