/*
 * Describes a link between sequences: the sequence id, the ids of the sequences it joins, its
 * grafcet, and whether it is an OR or AND divergence or convergence.
 */
using System;
using System.Collections.Generic;


namespace SFCtoST
{
    public class Hlink
    {
        public enum Type
        {
            divOr, divAnd, convOr, convAnd
        }
        public int seqid { get; set; }
        public List<int> tabseqid { get; set; }
        public Type type { get; set; }
        public int grafcet { get; set; }

        /// <summary>
        /// Maps the textual kinds, written with a space such as "div and". Any other string leaves
        /// type unchanged.
        /// </summary>
        public void SetType(string type)
        {
            switch (type)
            {
                case "div or":
                    this.type = Type.divOr;
                    break;
                case "div and":
                    this.type = Type.divAnd;
                    break;
                case "conv or":
                    this.type = Type.convOr;
                    break;
                case "conv and":
                    this.type = Type.convAnd;
                    break;
            }
        }
    }
}
