/*
 * Holds the booking rules for the contract with code "DEQ", offering StandardLeistungen from the
 * base class. LeistungMöglich picks a check chain by service code, feeds it the service, practice
 * number, context and other new services through Verify, and lets IsValid decide. IsValid also
 * fills the error text that goes back to the caller.
 */
namespace solbetix.Regelwerk {
	public class RegelwerkDEQ : IvHomRegelwerk {
		protected override string GetVertragsKürzel() => "DEQ";

		public override IEnumerable<VertragsLeistung> Leistungen => StandardLeistungen;

		/// <summary>
		/// A null service raises ArgumentNullException before any check runs. The fehlerText out
		/// value comes from IsValid on failure and is empty on success.
		/// </summary>
		public override bool LeistungMöglich(Model.Leistung? leistung, string bsnr, IRegelwerksKontext kontext, IEnumerable<Model.Leistung> andereNeueLeistungen, out string fehlerText) {
			if (leistung == null) {
				throw new ArgumentNullException(nameof(leistung));
			}

			switch (leistung.Code) {
				case "99600":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.NichtInRuhezeit()
						.NichtAlsVertretung()
						.Max1MalIn2Jahren()
						.NichtMitXIn2Jahren("99601")
						.MaxNProKalenderJahr(1)
						.NichtMitXAmTag("99604")
						.NichtMitXAmTag("99605")
						.NichtMitXAmTag("99606")
						.IsValid(out fehlerText))
						return false;
					break;
				case "99601":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.NichtInRuhezeit()
						.NichtAlsVertretung()
						.Max1MalIn2Jahren()
						.NichtMitXIn2Jahren("99600")
						.MaxNProKalenderJahr(1)
						.NichtMitXAmTag("99604")
						.NichtMitXAmTag("99605")
						.NichtMitXAmTag("99606")
						.IsValid(out fehlerText))
						return false;
					break;
				case "99602":
					// 99602 and 99603 carry identical chains and have no same-day exclusions, so
					// both may appear on one day. Each is limited to once per day and twice per
					// calendar year.
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.NichtInRuhezeit()
						.ErstanamneseVorhanden()
						.VorausgegangeneGesprächsleistung()
						.MaxNProTag(1)
						.MaxNProKalenderJahr(2)
						.IsValid(out fehlerText))
						return false;
					break;
				case "99603":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.NichtInRuhezeit()
						.ErstanamneseVorhanden()
						.VorausgegangeneGesprächsleistung()
						.MaxNProTag(1)
						.MaxNProKalenderJahr(2)
						.IsValid(out fehlerText))
						return false;
					break;
				case "99604":
					// The quarterly caps differ by code: 99604 allows 2, 99605 allows 1 and 99606
					// allows 5. 99605 alone has no MaxNProTag(1) limit.
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.NichtInRuhezeit()
						.ErstanamneseVorhanden()
						.MaxNProTag(1)
						.MaxNProQuartal(2)
						.NichtMitXAmTag("99600")
						.NichtMitXAmTag("99601")
						.NichtMitXAmTag("99605")
						.NichtMitXAmTag("99606")
						.IsValid(out fehlerText))
						return false;
					break;
				case "99605":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.NichtInRuhezeit()
						.ErstanamneseVorhanden()
						.MaxNProQuartal(1)
						.NichtMitXAmTag("99600")
						.NichtMitXAmTag("99601")
						.NichtMitXAmTag("99604")
						.NichtMitXAmTag("99606")
						.IsValid(out fehlerText))
						return false;
					break;

				case "99606":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.NichtInRuhezeit()
						.ErstanamneseVorhanden()
						.MaxNProTag(1)
						.MaxNProQuartal(5)
						.NichtMitXAmTag("99600")
						.NichtMitXAmTag("99601")
						.NichtMitXAmTag("99604")
						.NichtMitXAmTag("99605")
						.IsValid(out fehlerText))
						return false;
					break;
			}

			// Codes outside the switch fall through here and count as allowed with an empty error
			// text.
			fehlerText = string.Empty;
			return true;
		}
	}
}
