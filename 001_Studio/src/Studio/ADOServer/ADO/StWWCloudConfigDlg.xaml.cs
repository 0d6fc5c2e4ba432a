/*
 * Lets the user manage named cloud historian connection files. The list shows the names from
 * StWWCloudConfigFile. Add checks the name typed into the bound text box and runs an external
 * configurator from the assembly's folder. It then waits for DataSourceReg.txt to be written in
 * the user's Documents folder and copies that file into the connection folder under the chosen
 * name. Remove deletes the selected file from whichever of the two connection folders holds it and
 * drops it from the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace Studio.ADOServer.ADO
{
    /// <summary>
    /// Interaction logic for StWWCloudConfigDlg.xaml
    /// </summary>
    public partial class StWWCloudConfigDlg : Window, INotifyPropertyChanged
    {
        #region// Attributes

        private string _config_name;
        private string _config_extension;
        private int _timeout;
        private ObservableCollection<string> _config_name_list;

        #endregion

        #region// Constructor

        public StWWCloudConfigDlg()
        {
            InitializeComponent();

            // Binding the grid to the window lets the text box read and write config_name; setting
            // config_name raises PropertyChanged so the box shows the new value.
            my_grid.DataContext = this;

            config_name = "";
            _config_extension = ".woconn";
            _timeout = 5;
            // The list is loaded once here; Add and Remove keep it in step with the files
            // afterwards.
            _config_name_list = new ObservableCollection<string>(StWWCloudConfigFile.GetConfigFileNames());

            // Remove stays disabled until the list has a selection, as set in
            // connections_SelectionChanged.
            remove_button.IsEnabled = false;

            connections.ItemsSource = _config_name_list;
        }

        #endregion

        #region// Methods

        private void add_button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Names are checked before anything is launched: an empty name, one with
                // characters invalid in file names, or one already listed is rejected.
                if (config_name.Length <= 0)
                {
                    MessageBox.Show("Please enter a connection name.", "Add Connection", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                else if (config_name.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                {
                    MessageBox.Show("A connection name can't contain any of the following characters: \\/:*?\"<>|", "Add Connection", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // The comparison is exact and case-sensitive, so "Plant" and "plant" can both
                // exist; a match also clears the text box.
                foreach (String name in connections.Items)
                {
                    if (name == config_name)
                    {
                        MessageBox.Show("Connection name already existent, please choose a different name.", "Add Connection", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        config_name = "";
                        return;
                    }
                }

                // The launch time lets the poll ignore a DataSourceReg.txt left from an earlier
                // run; the deadline is _timeout minutes later, 5 by default.
                DateTime time_connection_was_launched = DateTime.UtcNow;
                DateTime time_to_timeout = time_connection_was_launched.AddMinutes(this._timeout);

                String cmd_dir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                Process p = Process.Start(cmd_dir + "\\aahCloudConfigurator.exe", "-c -s");

                String file_directory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                String file_to_check = file_directory + "\\DataSourceReg.txt";
                FileInfo file_info = new FileInfo(file_to_check);

                while (true)
                {
                    // Polls every 10 ms on the UI thread, so the dialog handles no input until a
                    // file appears, the configurator exits or the deadline passes.
                    Thread.Sleep(10);
                    file_info = new FileInfo(file_to_check);
                    // The file must be newer than the launch and non-empty, which skips both stale
                    // files and a file that exists but has no content yet.
                    if (file_info.Exists && file_info.LastWriteTimeUtc > time_connection_was_launched && file_info.Length > 0)
                    {
                        String new_file_name = StWWCloudConfigFile.GetConfigPath() + config_name + this._config_extension;

                        // File.Copy does not overwrite, so an existing file of the same name
                        // throws and is reported by the catch below.
                        File.Copy(file_to_check, new_file_name);

                        config_name_list.Add(config_name);
                        config_name = "";
                        p.CloseMainWindow();
                        p.Close();
                        break;
                    }

                    // The file is checked before HasExited, so a file written just before the
                    // configurator quits is still taken; an exit without a file ends the loop with
                    // no message.
                    p.Refresh();

                    if (p.HasExited)
                        break;

                    if (DateTime.UtcNow > time_to_timeout)
                    {
                        MessageBox.Show("Failed to add connection. Error: Timeout.", "Add Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    }

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to add connection. Error: " + ex.Message, "Add Connection", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void remove_button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SelectedValue is the name string; the path is tried in the current folder first
                // and, if missing there, in the folder from GetWonderareOnlineConfigPath, since
                // the list merges both.
                String config_path = StWWCloudConfigFile.GetConfigPath() + connections.SelectedValue + this._config_extension;

                MessageBoxResult mb_result = MessageBox.Show(string.Format("Are you sure you want to remove the connection \"{0}\"?", connections.SelectedValue), "Remove Connection", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (mb_result == MessageBoxResult.No)
                    return;

                if (!File.Exists(config_path))
                    config_path = StWWCloudConfigFile.GetWonderareOnlineConfigPath() + connections.SelectedValue + this._config_extension;

                File.Delete(config_path);
                // The entry leaves the list only after File.Delete succeeds; on failure it stays
                // listed and the error is shown.
                _config_name_list.Remove((string)connections.SelectedItem);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to remove connection. Error: " + ex.Message, "Remove Connection", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        #endregion

        #region// Properties

        public ObservableCollection<String> config_name_list
        {
            get { return _config_name_list; }
        }

        private void connections_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (connections.SelectedItems.Count > 0)
                remove_button.IsEnabled = true;
            else
                remove_button.IsEnabled = false;
        }

        public String config_name
        {
            get { return _config_name; }
            set
            {
                _config_name = value;
                // Raising PropertyChanged lets code such as Add clear the text box by assigning an
                // empty string.
                OnPropertyChanged("config_name");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        private void close_button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
