/*
 * Holds the booking rules for the contract with code "E", offering StandardLeistungen from the
 * base class. LeistungMöglich selects a Verify chain by service code and returns the result of
 * IsValid along with its error text. No case here runs NichtInRuhezeit. Also, 99600 and 99601 have
 * no two-year checks: they are held only to once per calendar year, no substitute booking and the
 * same-day exclusions.
 */
namespace solbetix.Regelwerk {
	public class RegelwerkE : IvHomRegelwerk {
		protected override string GetVertragsKürzel() => "E";

		public override IEnumerable<VertragsLeistung> Leistungen => StandardLeistungen;


		/// <summary>
		/// Throws ArgumentNullException for a null service. Otherwise it returns false with the
		/// error text from IsValid when a chain fails.
		/// </summary>
		public override bool LeistungMöglich(Model.Leistung? leistung, string bsnr, IRegelwerksKontext kontext, IEnumerable<Model.Leistung> andereNeueLeistungen, out string fehlerText) {
			if (leistung == null) {
				throw new ArgumentNullException(nameof(leistung));
			}

			switch (leistung.Code) {
				case "99600":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.NichtAlsVertretung()
						.MaxNProKalenderJahr(1)
						.NichtMitXAmTag("99604")
						.NichtMitXAmTag("99605")
						.NichtMitXAmTag("99606")
						.IsValid(out fehlerText))
						return false;
					break;
				case "99601":
					// The same-day exclusions among 99600, 99601, 99604, 99605 and 99606 are
					// listed in both partners' cases, so a change must be made on both sides.
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
					.NichtAlsVertretung()
					.MaxNProKalenderJahr(1)
					.NichtMitXAmTag("99604")
					.NichtMitXAmTag("99605")
					.NichtMitXAmTag("99606")
					.IsValid(out fehlerText))
						return false;
					break;
				case "99602":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.ErstanamneseVorhanden()
						.VorausgegangeneGesprächsleistung()
						.MaxNProTag(1)
						.MaxNProKalenderJahr(2)
						.IsValid(out fehlerText))
						return false;
					break;
				case "99603":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
						.ErstanamneseVorhanden()
						.VorausgegangeneGesprächsleistung()
						.MaxNProTag(1)
						.MaxNProKalenderJahr(2)
						.IsValid(out fehlerText))
						return false;
					break;
				case "99604":
					if (!Verify(leistung, bsnr, kontext, andereNeueLeistungen)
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

			// Any code not matched by a case, for example "12345", ends here and is allowed
			// without checks.
			fehlerText = string.Empty;
			return true;
		}
	}
}
