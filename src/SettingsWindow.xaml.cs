/*
 * Shows the client's settings JSON as raw text for editing. The constructor resolves the path
 * through MainWindow.GetSettingsPath. When the install path is empty or the file is missing, it
 * disables editing and saving and leaves the path null. Saving parses the text, writes it back
 * indented and closes the window. On a parse or write error, it shows the message and stays open.
 */
using System;
using System.IO;
using System.Windows;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BravaNex
{
    /// <summary>
    /// Úprava settings.json klienta v dané instalaci (ten samý soubor, který zapisuje MainWindow).
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Stays null only when the save button is disabled, which SaveButton_Click relies on with
        /// its null-forgiving operator.
        /// </summary>
        private readonly string? _settingsPath;

        public SettingsWindow(string installPath, MainWindow owner)
        {
            InitializeComponent();
            Owner = owner;

            string? path = string.IsNullOrEmpty(installPath) ? null : MainWindow.GetSettingsPath(installPath);
            if (path == null || !File.Exists(path))
            {
                InfoText.Text = "❌ Nastavení zatím neexistuje. Nejprve vyber složku a dokonči instalaci klienta.";
                SettingsTextBox.IsEnabled = false;
                SaveButton.IsEnabled = false;
                return;
            }

            _settingsPath = path;
            InfoText.Text = "Nastavení klienta: " + path;
            SettingsTextBox.Text = File.ReadAllText(path);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rejects any text whose root is not a JSON object, such as an array, so the file
                // keeps an object root. Rewriting also replaces the user's original whitespace.
                var jo = JObject.Parse(SettingsTextBox.Text);
                File.WriteAllText(_settingsPath!, jo.ToString(Formatting.Indented));
                Close();
            }
            catch (Exception ex)
            {
                InfoText.Text = "❌ " + ex.Message;
            }
        }

        private void CloseDialogButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
