namespace solbetix.Regelwerk {
	/// <summary>
	/// Contract "ED". It has no rest period (only DE and DEQ have one) and takes the limits and
	/// same-day exclusions of RegelwerkE.
	/// </summary>
	public class RegelwerkED : RegelwerkE {
		protected override string GetVertragsKürzel() => Model.SelektivVertrag.ED.Kürzel;
	}
}
