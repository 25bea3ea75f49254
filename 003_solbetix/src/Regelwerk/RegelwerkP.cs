namespace solbetix.Regelwerk {
	/// <summary>
	/// Contract "P". It has no rest period (only DE and DEQ have one) and takes the limits and
	/// same-day exclusions of RegelwerkE.
	/// </summary>
	public class RegelwerkP : RegelwerkE {
		protected override string GetVertragsKürzel() => Model.SelektivVertrag.P.Kürzel;
	}
}
