/*
 * Pairs an Ik string with an optional IGültigkeit validity range.
 */
using System;
using solbetix;

namespace solbetix.Kbv
{
	public class Institutionskennzeichen : IGültigkeit
	{
		public string Ik { get; set; }

		public DateTime? GültigVon { get; set; }
		public DateTime? GültigBis { get; set; }
	}
}
