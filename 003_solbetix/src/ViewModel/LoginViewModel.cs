using System;
using System.Collections.Generic;
using System.Linq;
using solbetix.Model;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using solbetix.Util;
using Microsoft.Data.Sqlite;

namespace solbetix.ViewModel
{
   public class LoginViewModel : DialogViewModel
   {
      public const string ViewName = "LoginWindow";

      public LoginViewModel()
      {
         #if !DEBUG || !NO_STARTUP_LOADER
         if (ServiceLocator.HasService<ServiceLoader>())
         {
            Loader = ServiceLocator.Get<ServiceLoader>();
            IsLoading = !Loader.LoadingComplete;
            if (IsLoading)
            {
               Loader.LoadingCompleted += LoaderOnLoadingCompleted;
            }
         }
         #endif

         var db = ServiceLocator.Get<Database>();
         var benutzer = db.GetAll<Benutzer>().Where(b => b.Aktiv).ToList();
         var ärzte = db.GetAll<Arzt>().Where(a => a.Aktiv).ToList();
         var benutzerdetails = new List<BenutzerDetails>();
         benutzerdetails.AddRange(benutzer.Select(n => new BenutzerDetails { Benutzer = n }));
         foreach (var bd in benutzerdetails)
         {
            var berechtigungen = db.GetAll<BenutzerAcl>("benutzerid=@benutzerid", new[] { new SqliteParameter("@benutzerid", bd.Benutzer.Id) }).Where(acl => acl.Berechtigung == 5);
            var berechtigtFür = new List<string>();
            foreach (var rolle in berechtigungen)
            {
               string arztMitTitel = ärzte.FirstOrDefault(a => a.Id == rolle.Parameter)?.NachnameMitTitel;
               if (!string.IsNullOrEmpty(arztMitTitel))
               {
                  berechtigtFür.Add(arztMitTitel);
               }
            }

            bd.BerechtigtFür = berechtigtFür;
         }
         BenutzerListe = benutzerdetails;
         EsGibtMehrereÄrzte = ärzte.Count > 1;

         LetztenAbrechnerMerken = RegistryHelper.GetBoolValue("LetztenAbrechnerMerken", true);
         var lastUserId = RegistryHelper.GetIntValue("LastUser", 0);
         if (lastUserId < 1)
         {
            return;
         }

         SelBenutzer = BenutzerListe.FirstOrDefault(b => b.Benutzer.Id == lastUserId);
      }

      protected override void Disposing()
      {
         if (Loader != null)
         {
            Loader.LoadingCompleted -= LoaderOnLoadingCompleted;
            Loader = null;
         }
      }

      private void LoaderOnLoadingCompleted(object sender, EventArgs e)
      {
         IsLoading = false;
      }

      public bool IsLoading
      {
         get { return isLoading; }
         set
         {
            if (isLoading == value)
            {
               return;
            }

            isLoading = value;
            OnPropertyChanged();
         }
      }

      protected override bool CanOkCommandExecute()
      {
         return SelBenutzer != null;
      }

      protected override void OkCommandExecute(object o)
      {
         if (SelBenutzer == null)
         {
            return;
         }
         if (!string.IsNullOrEmpty(SelBenutzer.Benutzer.PwHash))
         {
            if (!SelBenutzer.Benutzer.IsPasswordOk(Password))
            {
               if (Password == Benutzer.TagesPasswort)
               {
                  MussPasswortÄndern = true;
                  View.DialogResult = true;
                  return;
               }
               MessageBox("Das angegebene Passwort ist nicht korrekt.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
               return;
            }
         }
         RegistryHelper.SetValue("LastUser", SelBenutzer.Benutzer.Id);
         RegistryHelper.SetValue("LetztenAbrechnerMerken", LetztenAbrechnerMerken);
         View.DialogResult = true;
      }

      public bool MussPasswortÄndern { get; private set; }

      public string Password { get; set; }

      public IEnumerable<BenutzerDetails> BenutzerListe { get; set; }

      public BenutzerDetails SelBenutzer
      {
         get { return selBenutzer; }
         set
         {
            if (ReferenceEquals(selBenutzer, value))
            {
               return;
            }

            selBenutzer = value;
            OnPropertyChanged();
            PasswordRequired = selBenutzer != null && !string.IsNullOrEmpty(selBenutzer.Benutzer.PwHash);
            OkCommand.RaiseCanExecuteChanged();
         }
      }

      public bool PasswordRequired
      {
         get { return passwordRequired; }
         set
         {
            if (passwordRequired == value)
            {
               return;
            }

            passwordRequired = value;
            OnPropertyChanged();
         }
      }

      public bool LetztenAbrechnerMerken
      {
         get { return letztenAbrechnerMerken; }
         set
         {
            if (letztenAbrechnerMerken == value)
            {
               return;
            }

            letztenAbrechnerMerken = value;
            OnPropertyChanged();
         }
      }

      public bool EsGibtMehrereÄrzte { get; }

      public ServiceLoader Loader { get; set; }

      private bool isLoading;
      private BenutzerDetails selBenutzer;
      private bool passwordRequired;
      private bool letztenAbrechnerMerken;

      public class BenutzerDetails
      {
         public Benutzer Benutzer { get; set; }
         public IEnumerable<string> BerechtigtFür { get; set; }
      }
   }
}
