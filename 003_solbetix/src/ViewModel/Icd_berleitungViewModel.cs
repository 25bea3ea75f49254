/*
 * Maps diagnoses whose codes are outdated onto new ICD codes. The constructor groups the incoming
 * items by old code and text, so each distinct old diagnosis appears once and keeps every stored
 * record that carries it, and it takes the candidate list from the first item of each group. On
 * OK, every group with a chosen replacement has all its records rewritten and saved within one
 * transaction, which is committed before the dialog closes.
 */
using solbetix.Kbv;
using solbetix.Model;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using System.Collections.Generic;
using System.Linq;

namespace solbetix.ViewModel
{
    public class IcdÜberleitungViewModel : DbDialogViewModel
    {
        public const string ViewName = "IcdÜberleitungWindow";

        public IcdÜberleitungViewModel(List<IcdÜberleitungsInfo> items)
        {
            Items = new List<DiagnoseAuswahlInfo>();
            // The key joins code and text with a bar, so one code with two texts forms two rows;
            // two records "X|a" and one "X|b" give two rows, the first covering two records.
            foreach (var mappingGroup in items.GroupBy(x => x.AlteDiagnose.Code + "|" + x.AlteDiagnose.Bezeichnung).ToList())
            {
                DiagnoseAuswahlInfo dvm = new DiagnoseAuswahlInfo();
                IDbDiagnose first = mappingGroup.First().AlteDiagnose;
                dvm.DiagnoseCode = first.Code;
                dvm.DiagnoseText = first.Bezeichnung;
                dvm.NeueDiagnosen = mappingGroup.First().NeueDiagnosen;
                dvm.AlteDiagnosen = mappingGroup.Select(g => g.AlteDiagnose).ToList();
                // The last candidate is preselected; a group without candidates has none and is
                // left unchanged on OK.
                dvm.SelDiagnose = dvm.NeueDiagnosen.LastOrDefault();
                this.Items.Add(dvm);
            }
        }

        protected override void OkCommandExecute(object o)
        {
            using (Model.Database.Transaction dbt = Db.CreateTransaction())
            {
                foreach (DiagnoseAuswahlInfo item in Items.Where(i => i.SelDiagnose != null))
                {
                    foreach (IDbDiagnose diag in item.AlteDiagnosen)
                    {
                        // Only code and text are replaced; all other fields of the stored
                        // diagnosis stay as they were.
                        diag.Code = item.SelDiagnose.Code;
                        diag.Bezeichnung = item.SelDiagnose.Bezeichnung;
                    }
                    // OfType passes only records that are DatabaseObjects to the save; any others
                    // are changed in memory only.
                    IEnumerable<DatabaseObject> dbos = item.AlteDiagnosen.OfType<DatabaseObject>();
                    Db.SaveObjects(dbos, dbt);
                }
                // The commit follows all groups, so an exception anywhere before it skips both the
                // commit and closing the dialog.
                dbt.Commit();
                base.OkCommandExecute(o);
            }
        }

        public List<DiagnoseAuswahlInfo> Items { get; }

        public class IcdÜberleitungsInfo
        {
            public IDbDiagnose AlteDiagnose { get; set; }
            public IEnumerable<Kbv.Diagnose> NeueDiagnosen { get; set; }
        }

        public class DiagnoseAuswahlInfo
        {
            public string DiagnoseCode { get; set; }
            public string DiagnoseText { get; set; }
            public IEnumerable<IDbDiagnose> AlteDiagnosen { get; set; }
            public IEnumerable<Kbv.Diagnose> NeueDiagnosen { get; set; }
            public Kbv.Diagnose SelDiagnose { get; set; }
        }
    }
}
