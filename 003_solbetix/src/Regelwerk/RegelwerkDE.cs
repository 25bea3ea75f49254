/*
 * Holds the booking rules for the contract with code "DE". The rule set offers StandardLeistungen
 * from the base class and decides, per service code, whether a new service may be booked.
 * LeistungMöglich starts a check chain with Verify, passing the service, practice number, context
 * and the other new services. IsValid ends the chain and yields both the verdict and the error
 * text.
 */
namespace solbetix.Regelwerk {
	public class RegelwerkDE : IvHomRegelwerk {
		protected override string GetVertragsKürzel() => "DE";

		public override IEnumerable<VertragsLeistung> Leistungen => StandardLeistungen;

		/// <summary>
		/// Throws ArgumentNullException for a null service. When a chain fails, it returns false
		/// with the error text from IsValid; otherwise it returns true with an empty text.
		/// </summary>
		public override bool LeistungMöglich(Model.Leistung? leistung, string bsnr, IRegelwerksKontext kontext, IEnumerable<Model.Leistung> andereNeueLeistungen, out string fehlerText) {
			if (leistung == null) {
				throw new ArgumentNullException(nameof(leistung));
			}

			switch (leistung.Code) {
				case "99600":
					// 99600 and 99601 exclude each other within two years, in both directions. The
					// same-day exclusions among 99600, 99601, 99604, 99605 and 99606 are listed in
					// each partner's case, so changing one pairing means mirroring it in the other
					// case.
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

			// Reached when a listed chain passes or when the code matches no case, so a code such
			// as "12345" is accepted without any check.
			fehlerText = string.Empty;
			return true;
		}
	}
}
