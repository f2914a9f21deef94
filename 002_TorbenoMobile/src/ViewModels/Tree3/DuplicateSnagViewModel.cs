/*
 * Exposes two commands that run owner-supplied async callbacks, one for duplicating the current
 * snag entry and one for its duplicate settings, plus localized button and description texts. Each
 * command passes this view model as sender with empty event args.
 */
using Cirrious.MvvmCross.ViewModels;
using System;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Torbeno.Mobile.ViewModels.Tree3
{
    public class DuplicateSnagViewModel : EditViewModelBase<string>
    {
        public bool IsEnabled { get; protected set; }
        /// <summary>
        /// Both callbacks are stored once in the constructor and invoked on every command
        /// execution.
        /// </summary>
        private readonly Func<object, EventArgs, Task> duplicateRecord;
        private readonly Func<object, EventArgs, Task> duplicateRecordSettings;

        public String settingsText { get; private set; }
        public String buttonText { get; private set; }
        public String descriptionText { get; private set; }


        public DuplicateSnagViewModel(AppContext context, Tree3Value<string> treeValue, 
                                      Func<object, EventArgs, Task> duplicateRecord, Func<object, EventArgs, Task> duplicateRecordSettings)
            : base(treeValue) {

            this.duplicateRecord = duplicateRecord;
            this.duplicateRecordSettings = duplicateRecordSettings;
            this.settingsText = context.Tr("Settings","Einstellungen","Paramètres");
            this.buttonText = context.Tr("Duplicate","Duplizieren","Dupliquer");
            this.descriptionText = context.Tr("Duplicates the current entry",
                "Dupliziert den aktuellen Eintrag",
                "Duplique l'entrée actuelle");
        }

        public ICommand DuplicateSettingsCommand
        {
            get { return new MvxCommand(ShowDuplicateRecordSettingsDialog); }
        }
        
        /// <summary>
        /// Declared async void, so the command does not wait for the callback; its completion is
        /// only observed inside this method.
        /// </summary>
        private async void ShowDuplicateRecordSettingsDialog()
        {
            await duplicateRecordSettings(this, new EventArgs());
        }


        /// <summary>
        /// Each read of the command properties creates a new MvxCommand.
        /// </summary>
        public ICommand DuplicateCommand
        {
            get { return new MvxCommand(DuplicateRecord); }
        }
        
        private async void DuplicateRecord()
        {
            await duplicateRecord(this, new EventArgs());
        }
    }
}
