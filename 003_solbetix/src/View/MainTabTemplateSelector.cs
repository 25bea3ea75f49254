/*
 * Chooses the data template for a main tab from its view model's runtime type, returning null for
 * any type not listed.
 */
using solbetix.ViewModel;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace solbetix.View {
    public class MainTabTemplateSelector : DataTemplateSelector {
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            // Type patterns also match subclasses, and the first matching arm wins.
            return item switch {
                PatientTabViewModel _ => PatientTemplate,
                ErweiterteSucheViewModel _ => SucheTemplate,
                WelcomeTabViewModel _ => WelcomeTabTemplate,
                TageslisteViewModel _ => TageslisteTemplate,
                ToDoListeViewModel _ => TodoTemplate,
                _ => null
            };
        }
        /// <summary>
        /// Each template stays null until assigned, so the selector then returns null for its view
        /// model as well.
        /// </summary>
        public DataTemplate PatientTemplate { get; set; }
        public DataTemplate SucheTemplate { get; set; }
        public DataTemplate WelcomeTabTemplate { get; set; }
        public DataTemplate TageslisteTemplate { get; set; }
        public DataTemplate TodoTemplate { get; set; }
    }
}
