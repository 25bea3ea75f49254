/*
 * Installs a pasted licence block as either a time-extension licence or a feature licence in the
 * configuration folder. OK stays disabled until a matching start and end marker pair is present,
 * and every change to LizenzCode re-queries that check. The Base64 text between the markers is
 * decoded into a temp file. That file is loaded as the matching licence type and then copied over
 * the fixed target file. The temp file is deleted on every path.
 */
using System;
using VELMEDOR.Core.ViewModel;
using System.IO;
using solbetix.Lizenzierung;

namespace solbetix.ViewModel
{
	public class UpdateLizenzViewModel : DialogViewModel
    {
        public const string ViewName = "UpdateLizenzWindow";
        private string lizenzCode;

        protected override bool CanOkCommandExecute()
        {
            if (String.IsNullOrEmpty(LizenzCode)) return false;
            return LizenzCode.Contains("=====LIZENZ_START=====") && LizenzCode.Contains("=====LIZENZ_ENDE=====")
                || LizenzCode.Contains("=====LIZENZVERLAENGERUNG_START=====") && LizenzCode.Contains("=====LIZENZVERLAENGERUNG_ENDE=====");
        }

        protected override void OkCommandExecute(object o)
        {
            // If both marker kinds are present, the time-extension form wins.
            var isTimeLizenz = LizenzCode.Contains("LIZENZVERLAENGERUNG_START");

            int start = LizenzCode.IndexOf(isTimeLizenz ? "=====LIZENZVERLAENGERUNG_START=====" : "=====LIZENZ_START=====", StringComparison.Ordinal);
            int end = LizenzCode.IndexOf(isTimeLizenz ? "=====LIZENZVERLAENGERUNG_ENDE=====" : "=====LIZENZ_ENDE=====", StringComparison.Ordinal);
            // The offset equals the length of the chosen start marker: 35 characters for the
            // extension marker and 22 for the plain one. With the plain start marker at 0 and the
            // end marker at 60, the substring starts at 22 and takes 38 characters.
            var delimiter = isTimeLizenz ? 35 : 22;
            string b64Text = LizenzCode.Substring(start + delimiter, end - start - delimiter).Replace(Environment.NewLine, "");
            string tempLicenseFile = Path.GetTempFileName();
            try
            {
                byte[] licenseBytes = Convert.FromBase64String(b64Text);
                File.WriteAllBytes(tempLicenseFile, licenseBytes);
                if (isTimeLizenz)
                {
                    // If loading throws, the copy below never runs and the existing licence file
                    // is left as it was.
                    LizenzDatei<ZeitLizenz>.Load(tempLicenseFile);
                    var destination = Path.Combine(App.KonfigDir, "lizenz_time.xml");
                    File.Copy(tempLicenseFile, destination, true);
                }
                else
                {
                    LizenzDatei<FeatureLizenz>.Load(tempLicenseFile);
                    var destination = Path.Combine(App.KonfigDir, "lizenz_features.xml");
                    File.Copy(tempLicenseFile, destination, true);
                }
                MessageBox("Die Lizenz wurde erfolgreich installiert, das Programm muss jetzt neu gestartet werden.", "Information", icon: MessageBoxImage.Information);
                View.DialogResult = true;
            }
            catch (Exception ex)
            {
                // Only I/O errors show their own message. Decoding and load failures get the
                // generic invalid-code text.
                var msg = (ex as System.IO.IOException)?.Message ?? "Der eingegebene Lizenzcode ist ungültig";
                MessageBox(msg, "Fehler", icon: MessageBoxImage.Error);
            }
            finally
            {
                if (File.Exists(tempLicenseFile)) File.Delete(tempLicenseFile);
            }
        }

        public string LizenzCode
        {
            get => this.lizenzCode;
            set
            {
                if (this.lizenzCode == value) return;
                this.lizenzCode = value;
                OnPropertyChanged(nameof(LizenzCode));
                OkCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
