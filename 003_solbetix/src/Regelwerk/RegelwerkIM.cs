namespace solbetix.Regelwerk {
	/// <summary>
	/// Contract "IM" (Integrative Medizin). Every standard code is offered to children and adults
	/// alike, and no code has rules of its own, so every service is accepted.
	/// </summary>
	public class RegelwerkIM : IvHomRegelwerk {
		protected override string GetVertragsKürzel() => Model.SelektivVertrag.IM.Kürzel;

		public override IEnumerable<VertragsLeistung> Leistungen => StandardLeistungen;

		public override bool LeistungMöglich(Model.Leistung? leistung, string bsnr, IRegelwerksKontext kontext, IEnumerable<Model.Leistung> andereNeueLeistungen, out string fehlerText) {
			if (leistung == null) {
				throw new ArgumentNullException(nameof(leistung));
			}

			fehlerText = string.Empty;
			return true;
		}
	}
}
