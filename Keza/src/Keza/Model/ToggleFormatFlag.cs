/*
 * A sortable marker for a format turning on or off at a text position, optionally carrying link
 * and resource text, with identity given by creation order.
 */
using System;
using System.Collections.Generic;

namespace Keza.Model
{
    public struct ToggleFormatFlag : IComparable
    {
        /// <summary>
        /// Incremented by each constructor run, so each constructed flag gets a new id; a default
        /// struct has id 0.
        /// </summary>
        private static int counter = 0;

        public readonly ToggleFormatFlagType flag;
        public readonly int position;
        public readonly bool isTurningOn;
        public readonly string linkText;
        public readonly string resourceText;
        private readonly int id;

        /// <summary>
        /// Maps the position through the removed ranges before storing it.
        /// </summary>
        public ToggleFormatFlag(ToggleFormatFlagType flag, int position, List<Tuple<int, int>> removedRanges, bool isTurningOn, string linkText = null, string resourceText = null)
            : this(flag, TranslateIndex(position, removedRanges), isTurningOn, linkText, resourceText)
        {
        }

        public ToggleFormatFlag(ToggleFormatFlagType flag, int position, bool isTurningOn, string linkText = null, string resourceText = null)
        {
            this.flag = flag;
            this.position = position;
            this.isTurningOn = isTurningOn;
            this.linkText = linkText;
            this.resourceText = resourceText;
            counter++;
            id = counter;
        }

        public static readonly ToggleFormatFlag Empty = new ToggleFormatFlag(ToggleFormatFlagType.Undefined, 0, false);

        /// <summary>
        /// Orders by position, then by flag value, then by creation order, so flags sharing both
        /// keep the order they were made in.
        /// </summary>
        public int CompareTo(object obj)
        {
            var result = position - ((ToggleFormatFlag)obj).position;
            if (result != 0)
                return result;
            result = (int)flag - (int)((ToggleFormatFlag)obj).flag;
            if (result != 0)
                return result;
            return id - ((ToggleFormatFlag)obj).id;
        }

        /// <summary>
        /// Each pair is a start and a length; every pair starting before the running index adds its
        /// length. For example, pair (2, 3) turns index 5 into 8, and later pairs compare against
        /// the shifted index.
        /// </summary>
        private static int TranslateIndex(int index, List<Tuple<int, int>> removedRanges)
        {
            foreach (var pair in removedRanges)
            {
                if (pair.Item1 < index)
                    index += pair.Item2;
            }

            return index;
        }

        /// <summary>
        /// Compares ids only, so two flags built separately with identical fields are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is ToggleFormatFlag))
                return false;
            return ((ToggleFormatFlag)obj).id == id;
        }
    }
}
