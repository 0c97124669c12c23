/*
 * Edits the server settings held in the AdminProperties resource on tabMain: the domain operator
 * list, the mail password, and an identity account with its password. Routed command handlers add
 * operators through an ADPicker dialog and remove them again. Each edit handler sets m_Changed,
 * which decides whether Save commits anything and whether closing asks first. If loading finds
 * that the machine is not a server, an error is shown and the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrareRia.Controls;

namespace DrareRia.V8AccountManagement.Setup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Dirty flag: set by every edit handler and cleared only after Commit succeeds, so a
        /// failed save keeps it set.
        /// </summary>
        bool m_Changed;
        public MainWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            m_Changed = false;
            AdminProperties admin = tabMain.Resources
                ["AdminPropSource"]
                as AdminProperties;
            // Close is called from inside Loaded, so the window shuts straight after the error
            // box.
            if (!admin.IsServer)
            {
                MessageBox.Show(this, Properties.Resources.msgNoInstall, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
            chkThrowErrors.IsEnabled = false;
        }
        public void AddUser_CanExecute(Object sender, CanExecuteRoutedEventArgs args)
        {
            // Adding operators is only offered when the machine is a server.
            args.CanExecute = (tabMain.Resources
                ["AdminPropSource"]
                as AdminProperties).IsServer;
            args.Handled = true;
        }
        public void RemoveUser_CanExecute(Object sender, CanExecuteRoutedEventArgs args)
        {
            // Removal also needs an item selected in lstOperators; the null check keeps the query
            // from failing while lstOperators is not yet set.
            args.CanExecute = (tabMain.Resources
                ["AdminPropSource"]
                as AdminProperties).IsServer &&
                lstOperators != null &&
                lstOperators.SelectedIndex > -1;
            args.Handled = true;
        }
        public void AddUser_Execute(Object sender, ExecutedRoutedEventArgs args)
        {
            if (menuAdd.IsChecked) menuAdd.IsChecked = false;
            DrareRia.Controls.ADPicker p = new ADPicker()
            {
                DownlevelFilter = adPickerDownlevelFilter.adPickerDownlevelFilterUsers
                | adPickerDownlevelFilter.adPickerDownlevelFilterGroups,
                Options = adPickerOptions.adPickerOptionsMultiSelect,
                ReturnFormat = adPickerReturnFormat.adPickerReturnFormatWinNT,
                ScopeFormat = adPickerScopeFormat.adPickerScopeFormatName,
                ScopeType = adPickerScopeType.adPickerScopeTypeDow,
                UplevelFilter = adPickerUplevelFilter.adPickerUplevelFilterUsers
                | adPickerUplevelFilter.adPickerUplevelFilterWellKnownPrincipals
                | adPickerUplevelFilter.adPickerUplevelFilterUniversalGroups
            };
            if (p.ShowDialog(this) == true)
            {
                AdminProperties admin = tabMain.Resources
                    ["AdminPropSource"]
                    as AdminProperties;
                // Each returned value is a WinNT path, turned into DOMAIN\name form before it is
                // added.
                foreach (object o in p.ReturnValues as Array)
                {
                    admin.DomainOperators.Add(WinNTName(o));
                }
                m_Changed = true;
            }
            args.Handled = true;
        }
        public void RemoveUser_Execute(Object sender, ExecutedRoutedEventArgs args)
        {
            if (menuRemove.IsChecked) menuRemove.IsChecked = false;
            AdminProperties admin = tabMain.Resources
                ["AdminPropSource"]
                as AdminProperties;
            // The entry to remove comes from the command parameter, not from the list's selected
            // index.
            admin.DomainOperators.Remove((string)args.Parameter);
            m_Changed = true;
            args.Handled = true;
        }
        private string WinNTName(object WinNTPath)
        {
            string oName = WinNTPath as string;
            int i = oName.LastIndexOf('/');
            string WinName = oName.Substring(i + 1);
            oName = oName.Remove(i);
            i = oName.LastIndexOf('/');
            if (i >= 0)
            {
                WinName = oName.Substring(i + 1) + '\\' + WinName;
            }
            return WinName;
        }
        private void SaveChanges()
        {
            AdminProperties admin = tabMain.Resources
                ["AdminPropSource"]
                as AdminProperties;
            // PasswordBox.Password is not a dependency property and can't be bound, so both
            // passwords are copied over by hand before committing.
            admin.ServerSettings.MailSettings.Password = txtPassword.Password;
            admin.Password = txtPassIdentity.Password;
            try
            {
                // The mismatch is thrown so it shows in the same error box as a failed Commit;
                // Commit is skipped and m_Changed stays true.
                if (txtPassIdentity.Password != txtPassIdentity2.Password)
                {
                    throw new Exception(Properties.Resources.msgPassNotSame);
                }
                admin.Commit();
                m_Changed = false;
            }
            catch (Exception e)
            {
                // Joins the outer message with every inner exception's message, one per line.
                string s = e.Message;
                for (Exception i = e.InnerException; i != null; i = i.InnerException)
                {
                    s += '\n' + i.Message;
                }
                MessageBox.Show(this, s, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Save does nothing when no change has been recorded.
            if(m_Changed) SaveChanges();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_Changed)
            {
                // The dialog only appears when there are unsaved changes; choosing No lets the
                // window close without saving.
                switch (MessageBox.Show(this, Properties.Resources.msgSave, Title,
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes))
                {
                    case MessageBoxResult.Yes:
                        SaveChanges();
                        // If the save failed, m_Changed is still true, so the close is cancelled
                        // and the user can correct the input.
                        e.Cancel = m_Changed;
                        break;
                    case MessageBoxResult.Cancel:
                        e.Cancel = true;
                        break;
                }
            }
        }

        /// <summary>
        /// The check box and text handlers below only mark the settings as changed; the values
        /// themselves reach AdminProperties through bindings.
        /// </summary>
        private void chkMail_Checked(object sender, RoutedEventArgs e)
        {
            m_Changed = true;
        }

        private void chkMail_Unchecked(object sender, RoutedEventArgs e)
        {
            m_Changed = true;
        }

        private void txtMail_Changed(object sender, RoutedEventArgs e)
        {
            m_Changed = true;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            m_Changed = true;
        }

        private void btnSelectIdentity_Click(object sender, RoutedEventArgs e)
        {
            ADPicker p = new ADPicker()
            {
                DownlevelFilter = adPickerDownlevelFilter.adPickerDownlevelFilterUsers,
                ReturnFormat = adPickerReturnFormat.adPickerReturnFormatWinNT,
                ScopeFormat = adPickerScopeFormat.adPickerScopeFormatName,
                ScopeType = adPickerScopeType.adPickerScopeTypeDow,
                UplevelFilter = adPickerUplevelFilter.adPickerUplevelFilterUsers
            };
            if (p.ShowDialog(this) != true) return;
            m_Changed = true;
            // This picker is not set for multi-select, so only the first returned value is used.
            txtIdentity.Text = WinNTName((p.ReturnValues as Array).GetValue(0));
            // Setting Text in code does not push the value to a TwoWay source on its own, so the
            // binding is made to write the new name to AdminProperties now.
            txtIdentity.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
    }
}
